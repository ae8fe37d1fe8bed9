using System;
using UnityEngine;

// Something the tutorial and hint panels can point at: a UI element or an object in the world.
public interface IUITag
{
	// Whether the thing still exists.
	bool isValid { get; }

	// Whether its position changes while shown (a moving object), so it is read each frame.
	bool isDynamic { get; }

	// Whether position is relative to a UI element instead of in the world.
	bool isRelative { get; }

	// A tag without a place: the panel shows in its default spot.
	bool locationLess { get; }

	Vector3 position { get; }
}
