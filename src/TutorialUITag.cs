/*
 * Marks a UI component for the tutorial and works out which component on screen should be pointed
 * at. The target property walks up from the tagged component. It stops at the first one that is
 * visible and not clipped. When a component is clipped by a scrolling parent, it switches to the
 * scroll control on the hidden side. A page in a tab container is swapped for its tab. In any
 * other case it moves to the parent. position keeps the last resolved point, so the bubble stays
 * put when no target is found. The tag always reports itself as dynamic, so the panel tracks it
 * every frame.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class TutorialUITag : MonoTutorialTag
{
	public UIComponent m_ParentOverride;
	UIComponent m_Target;

	Vector3 m_LastKnowPosition;

	/// <summary>
	/// Edge comparisons use this tolerance, so an x of -0.0005 does not count as clipped on the
	/// left.
	/// </summary>
	const float kEpsilon = 0.001f;

	enum ClipDirection
	{
		Top		= (1 << 0),
		Bottom	= (1 << 1),
		Right	= (1 << 2),
		Left	= (1 << 3)
	}

	public override bool isDynamic
	{
		get
		{
			return true;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		m_Target = GetComponent<UIComponent>();
	}

	public UIComponent finalTarget
	{
		get
		{
			return m_Target;
		}
	}

	private bool IsEqual(float a, float b)
	{
		return (a == b) || Mathf.Abs(a - b) < kEpsilon;
	}

	private bool IsNotEqual(float a, float b)
	{
		return (a != b) && !(Mathf.Abs(a - b) < kEpsilon);
	}

	private bool LesserThan(float a, float b)
	{
		return IsNotEqual(a, b) && a < b;
	}

	private bool GreaterThan(float a, float b)
	{
		return IsNotEqual(a, b) && a > b;
	}

	/// <summary>
	/// Reports clipping only for a visible UIScrollablePanel that clips its children, setting one
	/// bit per side overrun. Example: parent width 200 and child x 150 with width 80 give 230 &gt;
	/// 200, so Right is set.
	/// </summary>
	bool IsClipped(UIComponent next, UIComponent parent, out ClipDirection dir)
	{
		dir = 0;

		if (parent == null || parent == next)
			return false;

		UIScrollablePanel panel = parent as UIScrollablePanel;

		if (panel != null && panel.clipChildren && panel.isVisible)
		{
			if (LesserThan(next.relativePosition.x, 0))
				dir |= ClipDirection.Left;

			if (GreaterThan((next.relativePosition.x + next.size.x), parent.size.x))
				dir |= ClipDirection.Right;

			if (LesserThan(next.relativePosition.y, 0))
				dir |= ClipDirection.Top;

			if (GreaterThan((next.relativePosition.y + next.size.y), parent.size.y))
				dir |= ClipDirection.Bottom;

			return (dir != 0);
		}

		return false;
	}

	public UIComponent target
	{
		get
		{
			UIComponent result = m_Target;

			while (result != null)
			{
				var clipDir = ClipDirection.Left;
				TutorialUITag tagParent = result.GetComponent<TutorialUITag>();
				// m_ParentOverride on the current component replaces its real parent for the
				// clipping test and the next step.
				UIComponent parent = (tagParent != null && tagParent.m_ParentOverride != null) ? tagParent.m_ParentOverride : result.parent;
				bool clipped = IsClipped(result, parent, out clipDir);

				if (result.isVisible && !clipped)
				{
					return result;
				}

				UITabContainer tabContainer = parent as UITabContainer;

				if (result.isVisible && clipped)
				{
					UIScrollablePanel list = parent as UIScrollablePanel;
					bool hasHScroll = (list.horizontalScrollbar != null);
					bool hasVScroll = (list.verticalScrollbar != null);

					// Left, Right, Top and Bottom are checked in that order. The decrement button
					// serves left and top, the increment button serves right and bottom, and the
					// scrollbar itself is used when that button is absent. With no matching
					// scrollbar, the walk moves to the parent.
					if ((clipDir & ClipDirection.Left) != 0 && hasHScroll)
					{
						result = (list.horizontalScrollbar.decrementButton != null) ? list.horizontalScrollbar.decrementButton : list.horizontalScrollbar;
					}
					else if ((clipDir & ClipDirection.Right) != 0 && hasHScroll)
					{
						result = (list.horizontalScrollbar.incrementButton != null) ? list.horizontalScrollbar.incrementButton : list.horizontalScrollbar;
					}
					else if ((clipDir & ClipDirection.Top) != 0 && hasVScroll)
					{
						result = (list.verticalScrollbar.decrementButton != null) ? list.verticalScrollbar.decrementButton : list.verticalScrollbar;
					}
					else if ((clipDir & ClipDirection.Bottom) != 0 && hasVScroll)
					{
						result = (list.verticalScrollbar.incrementButton != null) ? list.verticalScrollbar.incrementButton : list.verticalScrollbar;
					}
					else
					{
						result = parent;
					}
				}
				else if (tabContainer != null)
				{
					UITabstrip tabstrip = tabContainer.owner;
					// The page's zOrder is used as the index of its tab in the owning strip.
					result = tabstrip.tabs[result.zOrder];
				}
				else
				{
					result = parent;
				}
			}
			// Reached when the walk passes the root without finding a visible component.
			return null;
		}
	}

	public override Vector3 position
	{
		get
		{
			UIComponent ui = target;
			// Updates the cache only when a target exists; otherwise it returns the previous
			// point.
			return m_LastKnowPosition = ((ui == null) ? m_LastKnowPosition : ui.transform.position);
		}
	}
}
