/*
 * A tutorial tag with no location: it reports locationLess, is neither dynamic nor relative, and
 * always gives a zero position.
 */
using UnityEngine;

public class GenericTutorialTag : IUITag
{
	public bool isValid
	{
		get
		{
			return true;
		}
	}

	public bool isDynamic
	{
		get
		{
			return false;
		}
	}

	public bool isRelative
	{
		get
		{
			return false;
		}
	}

	public bool locationLess
	{
		get
		{
			return true;
		}
	}

	public Vector3 position
	{
		get
		{
			return Vector3.zero;
		}
	}
}
