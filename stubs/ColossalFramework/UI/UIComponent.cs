// Replacement for the framework's UI: the component tree (each component on its own GameObject; state and events, no drawing).
using System;
using System.Collections.Generic;
using System.Linq;
using ColossalFramework.Globalization;
using UnityEngine;

namespace ColossalFramework.UI
{
	public class UIComponent : MonoBehaviour
	{
		[SerializeField]
		private Vector3 m_RelativePosition;
		[SerializeField]
		private Vector2 m_Size;
		[SerializeField]
		private Color32 m_Color = new Color32(255, 255, 255, 255);
		[SerializeField]
		private Color32 m_DisabledColor = new Color32(255, 255, 255, 255);
		[SerializeField]
		private float m_Opacity = 1f;
		[SerializeField]
		private bool m_IsVisible = true;
		[SerializeField]
		private bool m_IsEnabled = true;
		[SerializeField]
		private bool m_IsInteractive = true;
		[SerializeField]
		private int m_ZOrder = -1;
		[SerializeField]
		private string m_Tooltip;
		[SerializeField]
		private string m_TooltipLocaleID;
		[SerializeField]
		private UIPivotPoint m_Pivot;
		[SerializeField]
		private UIAnchorStyle m_Anchor = UIAnchorStyle.Top | UIAnchorStyle.Left;
		[SerializeField]
		private UIComponent m_TooltipBox;

		public object objectUserData;
		public string stringUserData;
		public Vector2 arbitraryPivotOffset;
		public UITooltipAnchor tooltipAnchor;
		public bool playAudioEvents;
		public bool clipChildren;
		public UIMouseButton buttonsMask = UIMouseButton.Left;
		public CursorInfo hoverCursor;

		public event MouseEventHandler eventClick;
		public event MouseEventHandler eventClicked;
		public event MouseEventHandler eventDoubleClick;
		public event MouseEventHandler eventMouseDown;
		public event MouseEventHandler eventMouseUp;
		public event MouseEventHandler eventMouseEnter;
		public event MouseEventHandler eventMouseLeave;
		public event MouseEventHandler eventMouseMove;
		public event MouseEventHandler eventMouseWheel;
		public event MouseEventHandler eventTooltipHover;
		public event KeyPressHandler eventKeyDown;
		public event FocusEventHandler eventGotFocus;
		public event FocusEventHandler eventEnterFocus;
		public event PropertyChangedEventHandler<bool> eventVisibilityChanged;
		public event PropertyChangedEventHandler<bool> eventIsEnabledChanged;
		public event PropertyChangedEventHandler<Vector2> eventSizeChanged;
		public event PropertyChangedEventHandler<Vector2> eventPositionChanged;
		public event PropertyChangedEventHandler<int> eventZOrderChanged;
		public event Action eventFitChildren;

		// The children: UI components on the child GameObjects, in z order.
		public IList<UIComponent> components
		{
			get
			{
				List<UIComponent> list = new List<UIComponent>();
				Transform t = transform;
				for (int i = 0; i < t.childCount; i++)
				{
					UIComponent c = t.GetChild(i).GetComponent<UIComponent>();
					if (c != null)
					{
						list.Add(c);
					}
				}
				int next = 0;
				foreach (UIComponent c in list)
				{
					next = Mathf.Max(next, c.m_ZOrder + 1);
				}
				foreach (UIComponent c in list)
				{
					if (c.m_ZOrder < 0)
					{
						c.m_ZOrder = next++;
					}
				}
				return list.OrderBy(c => c.m_ZOrder).ToList().AsReadOnly();
			}
		}

		public int childCount
		{
			get { return components.Count; }
		}

		public UIComponent parent
		{
			get
			{
				Transform p = transform.parent;
				return p != null ? p.GetComponent<UIComponent>() : null;
			}
		}

		// Visible itself and in every parent; setting it sets the component's own flag.
		public bool isVisible
		{
			get
			{
				for (UIComponent c = this; c != null; c = c.parent)
				{
					if (!c.m_IsVisible)
					{
						return false;
					}
				}
				return true;
			}
			set
			{
				if (m_IsVisible != value)
				{
					UIComponent p = parent;
					bool shownAbove = p == null || p.isVisible;
					m_IsVisible = value;
					if (!value && containsFocus)
					{
						UIView.SetFocus(null);
					}
					OnVisibilityChanged();
					if (shownAbove)
					{
						foreach (UIComponent c in components)
						{
							c.ParentVisibilityChanged();
						}
					}
				}
			}
		}

		public bool isVisibleSelf
		{
			get { return m_IsVisible; }
		}

		// A parent's change shows or hides every descendant that is visible itself.
		private void ParentVisibilityChanged()
		{
			if (!m_IsVisible)
			{
				return;
			}
			OnVisibilityChanged();
			foreach (UIComponent c in components)
			{
				c.ParentVisibilityChanged();
			}
		}

		public bool isEnabled
		{
			get { return m_IsEnabled; }
			set
			{
				if (m_IsEnabled != value)
				{
					m_IsEnabled = value;
					if (!value && hasFocus)
					{
						Unfocus();
					}
					OnIsEnabledChanged();
				}
			}
		}

		public bool isInteractive
		{
			get { return m_IsInteractive; }
			set { m_IsInteractive = value; }
		}

		// Visible and at least partly inside its parent's area.
		public bool IsVisibleInParent()
		{
			if (!isVisible)
			{
				return false;
			}
			UIComponent p = parent;
			if (p == null)
			{
				return true;
			}
			return m_RelativePosition.x < p.width && m_RelativePosition.x + width > 0f && m_RelativePosition.y < p.height && m_RelativePosition.y + height > 0f;
		}

		public void Show()
		{
			isVisible = true;
		}

		public void Show(bool bringToFront)
		{
			isVisible = true;
			if (bringToFront)
			{
				BringToFront();
			}
		}

		public void Hide()
		{
			isVisible = false;
		}

		public void Enable()
		{
			isEnabled = true;
		}

		public void Disable()
		{
			isEnabled = false;
		}

		protected virtual void OnVisibilityChanged()
		{
			eventVisibilityChanged?.Invoke(this, isVisible);
		}

		protected virtual void OnIsEnabledChanged()
		{
			eventIsEnabledChanged?.Invoke(this, m_IsEnabled);
		}

		public Vector3 relativePosition
		{
			get { return m_RelativePosition; }
			set
			{
				if (m_RelativePosition.x != value.x || m_RelativePosition.y != value.y || m_RelativePosition.z != value.z)
				{
					m_RelativePosition = value;
					transform.localPosition = new Vector3(value.x, -value.y, value.z);
					eventPositionChanged?.Invoke(this, new Vector2(value.x, value.y));
				}
			}
		}

		// Position in the parent's space with y pointing up (the relative position has y pointing down).
		public Vector3 position
		{
			get { return new Vector3(m_RelativePosition.x, -m_RelativePosition.y, m_RelativePosition.z); }
			set { relativePosition = new Vector3(value.x, -value.y, value.z); }
		}

		// The position of the component's Transform (its relative position, y up, within the parent's Transform).
		public Vector3 transformPosition
		{
			get { return transform.position; }
			set
			{
				transform.position = value;
				Vector3 local = transform.localPosition;
				relativePosition = new Vector3(local.x, -local.y, local.z);
			}
		}

		public Vector3 absolutePosition
		{
			get
			{
				UIComponent p = parent;
				if (p == null)
				{
					return m_RelativePosition;
				}
				Vector3 a = p.absolutePosition;
				return new Vector3(a.x + m_RelativePosition.x, a.y + m_RelativePosition.y, a.z + m_RelativePosition.z);
			}
			set
			{
				UIComponent p = parent;
				if (p == null)
				{
					relativePosition = value;
					return;
				}
				Vector3 a = p.absolutePosition;
				relativePosition = new Vector3(value.x - a.x, value.y - a.y, value.z - a.z);
			}
		}

		public Vector2 size
		{
			get { return m_Size; }
			set
			{
				if (m_Size.x != value.x || m_Size.y != value.y)
				{
					m_Size = value;
					OnSizeChanged();
				}
			}
		}

		public float width
		{
			get { return m_Size.x; }
			set { size = new Vector2(value, m_Size.y); }
		}

		public float height
		{
			get { return m_Size.y; }
			set { size = new Vector2(m_Size.x, value); }
		}

		protected virtual void OnSizeChanged()
		{
			eventSizeChanged?.Invoke(this, m_Size);
		}

		public UIPivotPoint pivot
		{
			get { return m_Pivot; }
			set { m_Pivot = value; }
		}

		public UIAnchorStyle anchor
		{
			get { return m_Anchor; }
			set { m_Anchor = value; }
		}

		public Color32 color
		{
			get { return m_Color; }
			set { m_Color = value; }
		}

		public Color32 disabledColor
		{
			get { return m_DisabledColor; }
			set { m_DisabledColor = value; }
		}

		public float opacity
		{
			get { return m_Opacity; }
			set { m_Opacity = Mathf.Clamp01(value); }
		}

		// A component with no tooltip box of its own uses its view's.
		public UIComponent tooltipBox
		{
			get { return m_TooltipBox != null ? m_TooltipBox : GetUIView().defaultTooltipBox; }
			set { m_TooltipBox = value; }
		}

		public string tooltip
		{
			get { return m_Tooltip; }
			set { m_Tooltip = value; }
		}

		public string tooltipLocaleID
		{
			get { return m_TooltipLocaleID; }
			set
			{
				m_TooltipLocaleID = value;
				if (!string.IsNullOrEmpty(value))
				{
					m_Tooltip = Locale.Get(value);
				}
			}
		}

		public void RefreshTooltip()
		{
			if (!string.IsNullOrEmpty(m_TooltipLocaleID))
			{
				m_Tooltip = Locale.Get(m_TooltipLocaleID);
			}
		}

		public string cachedName
		{
			get { return gameObject.name; }
			set { gameObject.name = value; }
		}

		// Position among the siblings; setting it moves this component and renumbers the others.
		public int zOrder
		{
			get
			{
				if (m_ZOrder < 0 && parent != null)
				{
					IList<UIComponent> numbered = parent.components; // gives newcomers their place at the end
				}
				return m_ZOrder;
			}
			set
			{
				UIComponent p = parent;
				if (p == null)
				{
					SetZOrder(value);
					return;
				}
				List<UIComponent> siblings = new List<UIComponent>(p.components);
				siblings.Remove(this);
				siblings.Insert(Mathf.Clamp(value, 0, siblings.Count), this);
				for (int i = 0; i < siblings.Count; i++)
				{
					siblings[i].SetZOrder(i);
				}
			}
		}

		// Set the z order outright, keeping a value the siblings also hold (as sorting code does in turns).
		public int forceZOrder
		{
			get { return m_ZOrder; }
			set { SetZOrder(value); }
		}

		private void SetZOrder(int value)
		{
			if (m_ZOrder != value)
			{
				m_ZOrder = value;
				eventZOrderChanged?.Invoke(this, value);
			}
		}

		public void BringToFront()
		{
			UIComponent p = parent;
			if (p != null)
			{
				zOrder = p.childCount - 1;
			}
		}

		public bool hasFocus
		{
			get { return UIView.activeComponent == this; }
		}

		private bool containsFocus
		{
			get
			{
				for (UIComponent c = UIView.activeComponent; c != null; c = c.parent)
				{
					if (c == this)
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool containsMouse
		{
			get
			{
				for (UIComponent c = UIInput.hoveredComponent; c != null; c = c.parent)
				{
					if (c == this)
					{
						return true;
					}
				}
				return false;
			}
		}

		public void Focus()
		{
			if (isEnabled)
			{
				UIView.SetFocus(this);
			}
		}

		public void Unfocus()
		{
			if (hasFocus)
			{
				UIView.SetFocus(null);
			}
		}

		protected internal virtual void OnGotFocus(UIFocusEventParameter p)
		{
			eventGotFocus?.Invoke(this, p);
		}

		protected internal virtual void OnLostFocus(UIFocusEventParameter p)
		{
		}

		protected internal virtual void OnEnterFocus(UIFocusEventParameter p)
		{
			eventEnterFocus?.Invoke(this, p);
		}

		// Raises a click as the user's would: on an enabled component, then up through its parents until one uses it.
		public void SimulateClick()
		{
			if (!isEnabled)
			{
				return;
			}
			UIMouseEventParameter p = new UIMouseEventParameter(this, UIMouseButton.Left, 1, default(Ray), new Vector2(absolutePosition.x, absolutePosition.y), Vector2.zero, 0f);
			OnClick(p);
			eventClicked?.Invoke(this, p);
		}

		protected virtual void OnClick(UIMouseEventParameter p)
		{
			eventClick?.Invoke(this, p);
			UIComponent up = parent;
			if (!p.used && up != null && up.isEnabled)
			{
				up.OnClick(p);
			}
		}

		protected internal virtual void OnKeyDown(UIKeyEventParameter p)
		{
			eventKeyDown?.Invoke(this, p);
		}

		// The tree

		public T AddUIComponent<T>() where T : UIComponent
		{
			return (T)AddUIComponent(typeof(T));
		}

		public UIComponent AddUIComponent(Type type)
		{
			GameObject go = new GameObject(type.Name);
			go.transform.SetParent(transform, false);
			UIComponent c = (UIComponent)go.AddComponent(type);
			c.m_ZOrder = -1;
			OnComponentAdded(c);
			return c;
		}

		public UIComponent AttachUIComponent(GameObject go)
		{
			if (go == null)
			{
				return null;
			}
			UIComponent c = go.GetComponent<UIComponent>();
			if (c == null)
			{
				return null;
			}
			if (c.parent != this)
			{
				go.transform.SetParent(transform, false);
				c.m_ZOrder = -1;
				OnComponentAdded(c);
			}
			return c;
		}

		public void RemoveUIComponent(UIComponent child)
		{
			if (child == null || child.parent != this)
			{
				return;
			}
			if (child.containsFocus)
			{
				UIView.SetFocus(null);
			}
			child.transform.parent = null;
			child.m_ZOrder = -1;
			List<UIComponent> rest = new List<UIComponent>(components);
			for (int i = 0; i < rest.Count; i++)
			{
				rest[i].SetZOrder(i);
			}
		}

		protected virtual void OnComponentAdded(UIComponent child)
		{
		}

		// Searches this component's descendants (breadth first) for a component named name.
		public UIComponent Find(string searchName)
		{
			return Find<UIComponent>(searchName);
		}

		public T Find<T>(string searchName) where T : UIComponent
		{
			Queue<UIComponent> queue = new Queue<UIComponent>(components);
			while (queue.Count > 0)
			{
				UIComponent c = queue.Dequeue();
				if (c.name == searchName)
				{
					T t = c as T;
					if (t != null)
					{
						return t;
					}
				}
				foreach (UIComponent child in c.components)
				{
					queue.Enqueue(child);
				}
			}
			return null;
		}

		public UIView GetUIView()
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				UIView view = t.GetComponent<UIView>();
				if (view != null)
				{
					return view;
				}
			}
			return UIView.GetAView();
		}

		// Layout helpers

		// Lays the component out again; a panel places its children.
		public virtual void Invalidate()
		{
		}

		public void CenterToParent()
		{
			CenterTo(parent);
		}

		// Centres the component over target (the screen when null).
		public void CenterTo(UIComponent target)
		{
			Vector2 area = target != null ? target.size : GetUIView().GetScreenResolution();
			Vector3 origin = target != null ? target.absolutePosition : Vector3.zero;
			absolutePosition = new Vector3(origin.x + Mathf.Round((area.x - width) * 0.5f), origin.y + Mathf.Round((area.y - height) * 0.5f), m_RelativePosition.z);
		}

		// Takes the size of target (the parent, or the screen when null) and moves to its origin.
		public void FitTo(UIComponent target)
		{
			if (target == null)
			{
				size = GetUIView().GetScreenResolution();
				absolutePosition = Vector3.zero;
				return;
			}
			size = target.size;
			if (target == parent)
			{
				relativePosition = Vector3.zero;
			}
			else
			{
				absolutePosition = target.absolutePosition;
			}
		}

		public void FitChildren()
		{
			size = ChildrenExtent();
			eventFitChildren?.Invoke();
		}

		public void FitChildrenVertically()
		{
			FitChildrenVertically(0f);
		}

		public void FitChildrenVertically(float padding)
		{
			height = ChildrenExtent().y + padding;
			eventFitChildren?.Invoke();
		}

		public void FitChildrenHorizontally()
		{
			FitChildrenHorizontally(0f);
		}

		public void FitChildrenHorizontally(float padding)
		{
			width = ChildrenExtent().x + padding;
			eventFitChildren?.Invoke();
		}

		// The far right and bottom edges of the visible children.
		private Vector2 ChildrenExtent()
		{
			Vector2 extent = Vector2.zero;
			foreach (UIComponent c in components)
			{
				if (c.isVisible)
				{
					extent.x = Mathf.Max(extent.x, c.relativePosition.x + c.width);
					extent.y = Mathf.Max(extent.y, c.relativePosition.y + c.height);
				}
			}
			return extent;
		}
	}

	// A component the user works: an atlas and background sprites by state.
	public class UIInteractiveComponent : UIComponent
	{
		public UITextureAtlas atlas;
		public string normalBgSprite;
		public string hoveredBgSprite;
		public string focusedBgSprite;
		public string disabledBgSprite;
	}

	public static class UIEnumExtensions
	{
		public static bool IsFlagSet(this UIMouseButton value, UIMouseButton flag)
		{
			return (value & flag) == flag;
		}

		// The offset from a component's upper left corner to its pivot (x right, y up).
		public static Vector3 UpperLeftToTransform(this UIPivotPoint pivot, Vector2 size, Vector2 arbitraryOffset)
		{
			float x = 0f;
			float y = 0f;
			switch (pivot)
			{
			case UIPivotPoint.TopCenter:
			case UIPivotPoint.MiddleCenter:
			case UIPivotPoint.BottomCenter:
				x = size.x * 0.5f;
				break;
			case UIPivotPoint.TopRight:
			case UIPivotPoint.MiddleRight:
			case UIPivotPoint.BottomRight:
				x = size.x;
				break;
			}
			switch (pivot)
			{
			case UIPivotPoint.MiddleLeft:
			case UIPivotPoint.MiddleCenter:
			case UIPivotPoint.MiddleRight:
				y = -size.y * 0.5f;
				break;
			case UIPivotPoint.BottomLeft:
			case UIPivotPoint.BottomCenter:
			case UIPivotPoint.BottomRight:
				y = -size.y;
				break;
			}
			return new Vector3(x + arbitraryOffset.x, y - arbitraryOffset.y, 0f);
		}
	}
}
