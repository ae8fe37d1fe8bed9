// Stand-in for the Unity engine: the immediate-mode GUI, input events, fonts and gizmos. Nothing is drawn and
// no event arrives (Event.current is null outside OnGUI); controls give back the value passed in.
using System;

namespace UnityEngine
{
	public enum EventType
	{
		MouseDown = 0,
		MouseUp = 1,
		MouseMove = 2,
		MouseDrag = 3,
		KeyDown = 4,
		KeyUp = 5,
		ScrollWheel = 6,
		Repaint = 7,
		Layout = 8
	}

	[Flags]
	public enum EventModifiers
	{
		None = 0,
		Shift = 1,
		Control = 2,
		Alt = 4,
		Command = 8
	}

	public enum FontStyle
	{
		Normal,
		Bold,
		Italic,
		BoldAndItalic
	}

	public sealed class Event
	{
		public static Event current { get; set; }

		public EventType type { get; set; }
		public int button { get; set; }
		public KeyCode keyCode { get; set; }
		public EventModifiers modifiers { get; set; }
		public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }
		public bool isMouse
		{
			get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag; }
		}

		// Marks the event as used: it becomes EventType.Used in the engine; here, Layout.
		public void Use() { type = EventType.Layout; }
	}

	public sealed class Font : Object
	{
		// Raised when a font's texture is rebuilt; nothing rebuilds one here.
		public static event Action<Font> textureRebuilt;
	}

	public class GUIContent
	{
		public static readonly GUIContent none = new GUIContent(string.Empty);

		public string text { get; set; }

		public GUIContent()
		{
			text = string.Empty;
		}
		public GUIContent(string text)
		{
			this.text = text;
		}
	}

	public sealed class GUIStyleState
	{
		public Texture2D background { get; set; }
		public Color textColor { get; set; } = Color.black;
	}

	public sealed class GUIStyle
	{
		public GUIStyleState normal { get; set; } = new GUIStyleState();

		public GUIStyle()
		{
		}
		public GUIStyle(GUIStyle other)
		{
			normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
		}
	}

	public sealed class GUISkin : ScriptableObject
	{
		public GUIStyle box { get; set; } = new GUIStyle();
	}

	public sealed class GUILayoutOption
	{
		internal readonly float m_value;

		internal GUILayoutOption(float value)
		{
			m_value = value;
		}
	}

	public static class GUI
	{
		private static GUISkin s_skin;

		public static Color color { get; set; } = Color.white;
		public static GUISkin skin
		{
			get
			{
				if (s_skin == null)
					s_skin = ScriptableObject.CreateInstance<GUISkin>();
				return s_skin;
			}
			set { s_skin = value; }
		}

		public static void Label(Rect position, string text)
		{
		}
		public static void Label(Rect position, string text, GUIStyle style)
		{
		}
		public static void DrawTexture(Rect position, Texture image)
		{
		}

		public static void Box(Rect position, GUIContent content, GUIStyle style)
		{
		}
	}

	public static class GUILayout
	{
		public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }

		public static void BeginArea(Rect screenRect)
		{
		}
		public static void EndArea()
		{
		}
		public static void BeginHorizontal(params GUILayoutOption[] options)
		{
		}
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
		{
		}
		public static void EndHorizontal()
		{
		}
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView()
		{
		}
		public static void FlexibleSpace()
		{
		}
		public static void Space(float pixels)
		{
		}
		public static void Label(string text, params GUILayoutOption[] options)
		{
		}
		/// <summary>
		/// Never reports a click, since no event arrives here; Unity returns true from the call
		/// made while the button is being clicked.
		/// </summary>
		public static bool Button(string text, params GUILayoutOption[] options) { return false; }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return value; }
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return value; }
		public static string TextField(string text, params GUILayoutOption[] options) { return text; }
	}

	public static class GUIUtility
	{
		// The clipboard, kept in the process.
		public static string systemCopyBuffer { get; set; } = string.Empty;
	}

	public static class Gizmos
	{
		public static Color color { get; set; } = Color.white;
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

		public static void DrawLine(Vector3 from, Vector3 to)
		{
		}
		public static void DrawCube(Vector3 center, Vector3 size)
		{
		}
		public static void DrawWireCube(Vector3 center, Vector3 size)
		{
		}
		public static void DrawSphere(Vector3 center, float radius)
		{
		}
	}
}
