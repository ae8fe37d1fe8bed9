// Replacement for the framework's UI: event parameters, delegates and enums.
using System;
using UnityEngine;

namespace ColossalFramework.UI
{
	/// <summary>
	/// Event parameters carry their source component along with mouse, key or focus data, and Use
	/// marks an event as handled; the delegates and enums describe the handler signatures and the
	/// alignment, anchor, layout and sprite options used by the controls.
	/// </summary>
	public class UIComponentEventParameter
	{
		public UIComponent source { get; private set; }

		public bool used { get; private set; }

		public UIComponentEventParameter(UIComponent source)
		{
			this.source = source;
		}

		// Marks the event handled, so it goes no further up the tree.
		public void Use()
		{
			used = true;
		}
	}

	public class UIMouseEventParameter : UIComponentEventParameter
	{
		public UIMouseButton buttons { get; private set; }
		public Ray ray { get; private set; }
		public Vector2 position { get; private set; }
		public Vector2 moveDelta { get; private set; }
		public float wheelDelta { get; private set; }

		public UIMouseEventParameter(UIComponent source, UIMouseButton button, int clicks, Ray ray, Vector2 position, Vector2 moveDelta, float wheelDelta) : base(source)
		{
			buttons = button;
			this.ray = ray;
			this.position = position;
			this.moveDelta = moveDelta;
			this.wheelDelta = wheelDelta;
		}
	}

	public class UIKeyEventParameter : UIComponentEventParameter
	{
		public KeyCode keycode { get; private set; }
		public bool control { get; private set; }
		public bool shift { get; private set; }
		public bool alt { get; private set; }

		public UIKeyEventParameter(UIComponent source, KeyCode keycode, EventModifiers modifiers) : base(source)
		{
			this.keycode = keycode;
			control = (modifiers & EventModifiers.Control) != 0;
			shift = (modifiers & EventModifiers.Shift) != 0;
			alt = (modifiers & EventModifiers.Alt) != 0;
		}
	}

	public class UIFocusEventParameter : UIComponentEventParameter
	{
		public UIComponent gotFocus { get; private set; }
		public UIComponent lostFocus { get; private set; }

		public UIFocusEventParameter(UIComponent source, UIComponent gotFocus, UIComponent lostFocus) : base(source)
		{
			this.gotFocus = gotFocus;
			this.lostFocus = lostFocus;
		}
	}

	public delegate void MouseEventHandler(UIComponent component, UIMouseEventParameter eventParam);
	public delegate void KeyPressHandler(UIComponent component, UIKeyEventParameter eventParam);
	public delegate void FocusEventHandler(UIComponent component, UIFocusEventParameter eventParam);
	public delegate void PropertyChangedEventHandler<T>(UIComponent component, T value);

	public enum UIHorizontalAlignment { Left, Center, Right }
	public enum UIVerticalAlignment { Top, Middle, Bottom }
	[Flags]
	public enum UIAnchorStyle { None = 0, Top = 1, Bottom = 2, Left = 4, Right = 8, All = 15, CenterHorizontal = 16, CenterVertical = 32, Proportional = 64 }
	public enum UIPivotPoint { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
	[Flags]
	public enum UIMouseButton { None = 0, Left = 1, Right = 2, Middle = 4, Special0 = 8, Special1 = 16, Special2 = 32, Special3 = 64 }
	public enum LayoutDirection { Horizontal, Vertical }
	[Flags]
	public enum UISpriteFlip { None = 0, FlipHorizontal = 1, FlipVertical = 2 }
	public enum UITooltipAnchor { Floating, Anchored }
	public enum UIForegroundSpriteMode { Fill, Scale, Stretch }
}
