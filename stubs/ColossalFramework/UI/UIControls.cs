// Replacement for the framework's UI: text components, panels, labels, buttons, check boxes and text fields.
using System;
using System.Collections.Generic;
using ColossalFramework.Globalization;
using UnityEngine;

namespace ColossalFramework.UI
{
	public class UITextComponent : UIInteractiveComponent
	{
		[SerializeField]
		private string m_Text = string.Empty;
		[SerializeField]
		private string m_LocaleID;

		public UIFont font;
		public float textScale = 1f;
		public Color32 textColor = new Color32(255, 255, 255, 255);
		public Color32 disabledTextColor = new Color32(255, 255, 255, 255);
		public bool processMarkup;
		public bool wordWrap;
		public bool useDropShadow;
		public Color32 dropShadowColor = new Color32(0, 0, 0, 255);
		public Vector2 dropShadowOffset = new Vector2(1f, -1f);
		public bool useGradient;
		public RectOffset padding = new RectOffset();

		public event PropertyChangedEventHandler<string> eventTextChanged;

		public virtual string text
		{
			get { return m_Text; }
			set
			{
				value = value ?? string.Empty;
				if (m_Text != value)
				{
					m_Text = value;
					OnTextChanged();
				}
			}
		}

		protected virtual void OnTextChanged()
		{
			eventTextChanged?.Invoke(this, m_Text);
		}

		// Setting a locale ID makes the text that ID's localized string.
		public string localeID
		{
			get { return m_LocaleID; }
			set
			{
				m_LocaleID = value;
				if (!string.IsNullOrEmpty(value))
				{
					text = Locale.Get(value);
				}
			}
		}

		// A renderer of the font set up with this component's text settings (measuring in world units: divide by the view's PixelsToUnits for UI units).
		public UIFontRenderer ObtainRenderer()
		{
			UIFontRenderer renderer = font != null ? font.ObtainRenderer() : new UIFontRenderer(null);
			renderer.textScale = textScale;
			renderer.pixelRatio = GetUIView().PixelsToUnits();
			renderer.processMarkup = processMarkup;
			renderer.wordWrap = wordWrap;
			renderer.multiLine = wordWrap;
			renderer.defaultColor = textColor;
			renderer.maxSize = new Vector2(width - padding.horizontal, height - padding.vertical) * renderer.pixelRatio;
			return renderer;
		}
	}

	public class UIPanel : UIInteractiveComponent
	{
		[SerializeField]
		private bool m_AutoLayout;
		[SerializeField]
		private LayoutDirection m_AutoLayoutDirection;
		[SerializeField]
		private RectOffset m_AutoLayoutPadding = new RectOffset();

		public string backgroundSprite;
		public RectOffset padding = new RectOffset();

		public bool autoLayout
		{
			get { return m_AutoLayout; }
			set
			{
				m_AutoLayout = value;
				Reset();
			}
		}

		public LayoutDirection autoLayoutDirection
		{
			get { return m_AutoLayoutDirection; }
			set
			{
				m_AutoLayoutDirection = value;
				Reset();
			}
		}

		public RectOffset autoLayoutPadding
		{
			get { return m_AutoLayoutPadding; }
			set
			{
				m_AutoLayoutPadding = value ?? new RectOffset();
				Reset();
			}
		}

		public override void Invalidate()
		{
			Reset();
		}

		protected override void OnComponentAdded(UIComponent child)
		{
			Reset();
		}

		// Lays out the visible children one after another (when autoLayout is on).
		public void Reset()
		{
			if (!m_AutoLayout)
			{
				return;
			}
			float pos = m_AutoLayoutDirection == LayoutDirection.Horizontal ? padding.left : padding.top;
			foreach (UIComponent c in components)
			{
				if (!c.isVisible)
				{
					continue;
				}
				if (m_AutoLayoutDirection == LayoutDirection.Horizontal)
				{
					c.relativePosition = new Vector3(pos + m_AutoLayoutPadding.left, padding.top + m_AutoLayoutPadding.top);
					pos += m_AutoLayoutPadding.horizontal + c.width;
				}
				else
				{
					c.relativePosition = new Vector3(padding.left + m_AutoLayoutPadding.left, pos + m_AutoLayoutPadding.top);
					pos += m_AutoLayoutPadding.vertical + c.height;
				}
			}
		}
	}

	public class UIScrollablePanel : UIInteractiveComponent
	{
		[SerializeField]
		private Vector2 m_ScrollPosition;
		[SerializeField]
		private bool m_AutoLayout;
		[SerializeField]
		private LayoutDirection m_AutoLayoutDirection;
		[SerializeField]
		private RectOffset m_AutoLayoutPadding = new RectOffset();
		[SerializeField]
		private UIScrollbar m_HorizontalScrollbar;
		[SerializeField]
		private UIScrollbar m_VerticalScrollbar;

		public string backgroundSprite;
		public RectOffset scrollPadding = new RectOffset();
		public int scrollWheelAmount = 10;

		public event PropertyChangedEventHandler<Vector2> eventScrollPositionChanged;

		public bool autoLayout
		{
			get { return m_AutoLayout; }
			set
			{
				m_AutoLayout = value;
				Reset();
			}
		}

		public LayoutDirection autoLayoutDirection
		{
			get { return m_AutoLayoutDirection; }
			set
			{
				m_AutoLayoutDirection = value;
				Reset();
			}
		}

		public RectOffset autoLayoutPadding
		{
			get { return m_AutoLayoutPadding; }
			set
			{
				m_AutoLayoutPadding = value ?? new RectOffset();
				Reset();
			}
		}

		public UIScrollbar horizontalScrollbar
		{
			get { return m_HorizontalScrollbar; }
			set
			{
				m_HorizontalScrollbar = value;
				UpdateScrollbars();
			}
		}

		public UIScrollbar verticalScrollbar
		{
			get { return m_VerticalScrollbar; }
			set
			{
				m_VerticalScrollbar = value;
				UpdateScrollbars();
			}
		}

		// Not below 0; set by code it may pass the end of the content (the credits scroll their last line out at the
		// top). The children move with it.
		public Vector2 scrollPosition
		{
			get { return m_ScrollPosition; }
			set
			{
				value = Vector2.Max(value, Vector2.zero);
				if (m_ScrollPosition.x != value.x || m_ScrollPosition.y != value.y)
				{
					Vector3 delta = new Vector3(value.x - m_ScrollPosition.x, value.y - m_ScrollPosition.y);
					m_ScrollPosition = value;
					foreach (UIComponent c in components)
					{
						c.relativePosition -= delta;
					}
					UpdateScrollbars();
					eventScrollPositionChanged?.Invoke(this, value);
				}
			}
		}

		// The extent of the children: how far they reach right and down (at scroll position zero).
		public Vector2 CalculateViewSize()
		{
			Vector2 extent = Vector2.zero;
			foreach (UIComponent c in components)
			{
				if (c.isVisible)
				{
					extent.x = Mathf.Max(extent.x, c.relativePosition.x + m_ScrollPosition.x + c.width);
					extent.y = Mathf.Max(extent.y, c.relativePosition.y + m_ScrollPosition.y + c.height);
				}
			}
			return extent;
		}

		// How far the children reach past the view.
		private Vector2 maxScrollPosition
		{
			get
			{
				Vector2 view = CalculateViewSize();
				return new Vector2(Mathf.Max(0f, view.x - width + scrollPadding.horizontal), Mathf.Max(0f, view.y - height + scrollPadding.vertical));
			}
		}

		public void ScrollToBottom()
		{
			scrollPosition = new Vector2(m_ScrollPosition.x, maxScrollPosition.y);
		}

		// Lays out again after children changed, keeping the scroll position within the content.
		public override void Invalidate()
		{
			Reset();
			scrollPosition = Vector2.Min(m_ScrollPosition, maxScrollPosition);
		}

		public void Reset()
		{
			if (!m_AutoLayout)
			{
				UpdateScrollbars();
				return;
			}
			float pos = m_AutoLayoutDirection == LayoutDirection.Horizontal ? scrollPadding.left - m_ScrollPosition.x : scrollPadding.top - m_ScrollPosition.y;
			foreach (UIComponent c in components)
			{
				if (!c.isVisible)
				{
					continue;
				}
				if (m_AutoLayoutDirection == LayoutDirection.Horizontal)
				{
					c.relativePosition = new Vector3(pos + m_AutoLayoutPadding.left, scrollPadding.top - m_ScrollPosition.y + m_AutoLayoutPadding.top);
					pos += m_AutoLayoutPadding.horizontal + c.width;
				}
				else
				{
					c.relativePosition = new Vector3(scrollPadding.left - m_ScrollPosition.x + m_AutoLayoutPadding.left, pos + m_AutoLayoutPadding.top);
					pos += m_AutoLayoutPadding.vertical + c.height;
				}
			}
			UpdateScrollbars();
		}

		private void UpdateScrollbars()
		{
			Vector2 view = CalculateViewSize();
			if (m_HorizontalScrollbar != null)
			{
				m_HorizontalScrollbar.minValue = 0f;
				m_HorizontalScrollbar.maxValue = view.x;
				m_HorizontalScrollbar.value = m_ScrollPosition.x;
			}
			if (m_VerticalScrollbar != null)
			{
				m_VerticalScrollbar.minValue = 0f;
				m_VerticalScrollbar.maxValue = view.y;
				m_VerticalScrollbar.value = m_ScrollPosition.y;
			}
		}

		protected override void OnComponentAdded(UIComponent child)
		{
			Reset();
		}
	}

	public class UILabel : UITextComponent
	{
		public string backgroundSprite;
		public string prefix = string.Empty;
		public string suffix = string.Empty;
		public UIHorizontalAlignment textAlignment;
		public UIVerticalAlignment verticalAlignment;
		/// <summary>
		/// autoSize and autoHeight are plain fields in this stub, and the label is never resized to
		/// its text, whereas the framework's label resizes itself to fit its text when they are
		/// set.
		/// </summary>
		public bool autoSize = true;
		public bool autoHeight;
		public Color32 bottomColor = new Color32(255, 255, 255, 255);
	}

	public class UIButton : UITextComponent
	{
		public enum ButtonState
		{
			Normal,
			Focused,
			Hovered,
			Pressed,
			Disabled
		}

		[SerializeField]
		private ButtonState m_State;

		public string pressedBgSprite;
		public string normalFgSprite;
		public string hoveredFgSprite;
		public string focusedFgSprite;
		public string pressedFgSprite;
		public string disabledFgSprite;
		public Color32 hoveredColor = new Color32(255, 255, 255, 255);
		public Color32 focusedColor = new Color32(255, 255, 255, 255);
		public Color32 pressedColor = new Color32(255, 255, 255, 255);
		public Color32 focusedTextColor = new Color32(255, 255, 255, 255);
		public UIHorizontalAlignment horizontalAlignment = UIHorizontalAlignment.Center;
		public UIVerticalAlignment verticalAlignment = UIVerticalAlignment.Middle;
		public UIForegroundSpriteMode foregroundSpriteMode;
		public UIComponent group;
		public bool tabStrip;

		public event PropertyChangedEventHandler<ButtonState> eventButtonStateChanged;

		public ButtonState state
		{
			get { return m_State; }
			set
			{
				if (m_State != value)
				{
					m_State = value;
					eventButtonStateChanged?.Invoke(this, value);
				}
			}
		}

		protected override void OnIsEnabledChanged()
		{
			state = isEnabled ? ButtonState.Normal : ButtonState.Disabled;
			base.OnIsEnabledChanged();
		}
	}

	// A button with several states (two by default), moving to the next one on each click.
	public class UIMultiStateButton : UIButton
	{
		[Serializable]
		public class SpriteSet
		{
			public string normal;
			public string hovered;
			public string pressed;
			public string focused;
			public string disabled;
		}

		[SerializeField]
		private int m_ActiveStateIndex;
		[SerializeField]
		private List<SpriteSet> m_ForegroundSprites = new List<SpriteSet> { new SpriteSet(), new SpriteSet() };

		public event PropertyChangedEventHandler<int> eventActiveStateIndexChanged;

		public List<SpriteSet> foregroundSprites
		{
			get { return m_ForegroundSprites; }
		}

		public int activeStateIndex
		{
			get { return m_ActiveStateIndex; }
			set
			{
				int count = m_ForegroundSprites.Count;
				value = Mathf.Clamp(value, 0, Mathf.Max(0, count - 1));
				if (m_ActiveStateIndex != value)
				{
					m_ActiveStateIndex = value;
					eventActiveStateIndexChanged?.Invoke(this, value);
				}
			}
		}

		protected override void OnClick(UIMouseEventParameter p)
		{
			if (p.source == this)
			{
				int count = m_ForegroundSprites.Count;
				if (count > 0)
				{
					activeStateIndex = (m_ActiveStateIndex + 1) % count;
				}
			}
			base.OnClick(p);
		}
	}

	// A check box: a click on it (or on a child such as its label) toggles it; in a group it checks and unchecks the others.
	public class UICheckBox : UIInteractiveComponent
	{
		[SerializeField]
		private bool m_IsChecked;

		public UILabel label;
		public UIComponent group;

		public event PropertyChangedEventHandler<bool> eventCheckChanged;

		public bool isChecked
		{
			get { return m_IsChecked; }
			set
			{
				if (m_IsChecked == value)
				{
					return;
				}
				m_IsChecked = value;
				eventCheckChanged?.Invoke(this, value);
				if (value && group != null)
				{
					foreach (UICheckBox other in group.GetComponentsInChildren<UICheckBox>())
					{
						if (other != this && other.group == group)
						{
							other.isChecked = false;
						}
					}
				}
			}
		}

		protected override void OnClick(UIMouseEventParameter p)
		{
			if (group == null)
			{
				isChecked = !isChecked;
			}
			else
			{
				isChecked = true;
			}
			base.OnClick(p);
		}
	}

	// A text field: setting text raises eventTextChanged; losing focus (or Return) raises eventTextSubmitted, Cancel (or Escape) restores the text it had when focused.
	public class UITextField : UITextComponent
	{
		private string m_TextOnFocus;

		private int m_SelectionStart;
		private int m_SelectionEnd;

		public bool allowFloats;

		public event PropertyChangedEventHandler<string> eventTextSubmitted;
		public event PropertyChangedEventHandler<string> eventTextCancelled;

		public override string text
		{
			get { return base.text; }
			set
			{
				base.text = value;
				m_SelectionStart = Mathf.Min(m_SelectionStart, base.text.Length);
				m_SelectionEnd = Mathf.Min(m_SelectionEnd, base.text.Length);
			}
		}

		public void SelectAll()
		{
			m_SelectionStart = 0;
			m_SelectionEnd = text.Length;
		}

		public void MoveToEnd()
		{
			m_SelectionStart = m_SelectionEnd = text.Length;
		}

		public void Cancel()
		{
			if (m_TextOnFocus != null)
			{
				text = m_TextOnFocus;
			}
			eventTextCancelled?.Invoke(this, text);
			m_TextOnFocus = null;
			Unfocus();
		}

		/// <summary>
		/// Only Return, keypad Enter and Escape are handled here, so typed characters never reach
		/// the text in this stub, whereas the framework's text field inserts them.
		/// </summary>
		protected internal override void OnKeyDown(UIKeyEventParameter p)
		{
			base.OnKeyDown(p);
			if (p.used)
			{
				return;
			}
			if (p.keycode == KeyCode.Return || p.keycode == KeyCode.KeypadEnter)
			{
				p.Use();
				Unfocus();
			}
			else if (p.keycode == KeyCode.Escape)
			{
				p.Use();
				Cancel();
			}
		}

		protected internal override void OnGotFocus(UIFocusEventParameter p)
		{
			m_TextOnFocus = text;
			base.OnGotFocus(p);
		}

		protected internal override void OnLostFocus(UIFocusEventParameter p)
		{
			if (m_TextOnFocus != null)
			{
				m_TextOnFocus = null;
				eventTextSubmitted?.Invoke(this, text);
			}
			base.OnLostFocus(p);
		}
	}
}
