// Replacement for the framework's UI: fonts, text measuring and laying out (a fixed advance per character), render data and the markup tokenizer's settings.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ColossalFramework.UI
{
	public class UIFont : MonoBehaviour
	{
		public Font baseFont;
		public Material material;
		public int size = 16;

		public virtual UIFontRenderer ObtainRenderer()
		{
			return new UIFontRenderer(this);
		}
	}

	// A font whose glyphs are made on request: it keeps the characters asked for, by size and style.
	public class UIDynamicFont : UIFont
	{
		public class DynamicFontRenderer : UIFontRenderer
		{
			public UITextureAtlas spriteAtlas;
			public UIRenderData spriteBuffer;

			public DynamicFontRenderer(UIFont font) : base(font)
			{
			}

			// A <sprite name> tag is drawn from the sprite atlas into the sprite buffer.
			protected override void RenderSprite(string spriteName, float x, float y, float side)
			{
				if (spriteBuffer == null || spriteAtlas == null)
				{
					return;
				}
				UITextureAtlas.SpriteInfo sprite = spriteAtlas[spriteName];
				if (sprite != null)
				{
					AddQuad(spriteBuffer, x, y, side, side, defaultColor, sprite.region);
				}
			}
		}

		private HashSet<string> m_Requested = new HashSet<string>();

		public void AddCharacterRequest(string characters, int fontSize, FontStyle style)
		{
			if (characters == null)
			{
				return;
			}
			foreach (char c in characters)
			{
				m_Requested.Add(c + "/" + fontSize + "/" + style);
			}
		}

		public override UIFontRenderer ObtainRenderer()
		{
			return new DynamicFontRenderer(this);
		}
	}

	// Dirty fonts: invalidating one asks the request callbacks for the characters they need.
	public static class UIFontManager
	{
		public delegate void CallbackRequestCharacterInfo();

		public static CallbackRequestCharacterInfo callbackRequestCharacterInfo;

		private static readonly HashSet<UIFont> s_Dirty = new HashSet<UIFont>();

		public static bool IsDirty(UIFont font)
		{
			return font != null && s_Dirty.Contains(font);
		}

		public static void Invalidate(UIFont font)
		{
			if (font == null)
			{
				return;
			}
			s_Dirty.Add(font);
			try
			{
				callbackRequestCharacterInfo?.Invoke();
			}
			finally
			{
				s_Dirty.Remove(font);
			}
		}
	}

	// Measures and lays out text: every character advances by 0.6 of the font size, a line is the font size high.
	public class UIFontRenderer : IDisposable
	{
		private const float kAdvance = 0.6f;

		private readonly UIFont m_Font;

		public float textScale = 1f;
		public float pixelRatio = 1f;
		public bool processMarkup;
		public bool multiLine = true;
		public bool wordWrap;
		public UIHorizontalAlignment textAlign;
		public Vector2 maxSize = new Vector2(float.MaxValue, float.MaxValue);
		public bool shadow;
		public Color32 shadowColor = new Color32(0, 0, 0, 255);
		public Vector2 shadowOffset = Vector2.one;
		public Color32 defaultColor = new Color32(255, 255, 255, 255);
		public Vector3 vectorOffset;

		public UIFontRenderer(UIFont font)
		{
			m_Font = font;
		}

		private float fontSize
		{
			get { return (m_Font != null ? m_Font.size : 16) * textScale * pixelRatio; }
		}

		private float advance
		{
			get { return fontSize * kAdvance; }
		}

		// A laid-out piece: a character, or a sprite when sprite is set.
		private struct Glyph
		{
			public char c;
			public string sprite;
			public float x;
			public float width;
		}

		private class Line
		{
			public List<Glyph> glyphs = new List<Glyph>();
			public float width;
		}

		public float[] GetCharacterWidths(string text)
		{
			float[] widths = new float[text != null ? text.Length : 0];
			for (int i = 0; i < widths.Length; i++)
			{
				widths[i] = advance;
			}
			return widths;
		}

		public Vector2 MeasureString(string text)
		{
			List<Line> lines = Layout(text);
			float width = 0f;
			foreach (Line line in lines)
			{
				width = Mathf.Max(width, line.width);
			}
			return new Vector2(width, lines.Count * fontSize);
		}

		// Adds a quad per visible character (and a shadow quad under it when shadow is on) to the render data.
		public void Render(string text, UIRenderData destination)
		{
			List<Line> lines = Layout(text);
			float lineHeight = fontSize;
			for (int l = 0; l < lines.Count; l++)
			{
				Line line = lines[l];
				float left = 0f;
				if (textAlign == UIHorizontalAlignment.Center)
				{
					left = (maxSize.x - line.width) * 0.5f;
				}
				else if (textAlign == UIHorizontalAlignment.Right)
				{
					left = maxSize.x - line.width;
				}
				float top = -l * lineHeight;
				foreach (Glyph g in line.glyphs)
				{
					float x = vectorOffset.x + left + g.x;
					float y = vectorOffset.y + top;
					if (g.sprite != null)
					{
						RenderSprite(g.sprite, x, y, g.width);
						continue;
					}
					if (char.IsWhiteSpace(g.c))
					{
						continue;
					}
					Rect uv = new Rect((g.c % 16) / 16f, (g.c / 16 % 16) / 16f, 1f / 16f, 1f / 16f);
					if (shadow)
					{
						AddQuad(destination, x + shadowOffset.x, y - shadowOffset.y, g.width, lineHeight, shadowColor, uv);
					}
					AddQuad(destination, x, y, g.width, lineHeight, defaultColor, uv);
				}
			}
		}

		protected virtual void RenderSprite(string spriteName, float x, float y, float side)
		{
		}

		protected void AddQuad(UIRenderData data, float x, float y, float w, float h, Color32 color, Rect uv)
		{
			int first = data.vertices.Count;
			float z = vectorOffset.z;
			data.vertices.Add(new Vector3(x, y, z));
			data.vertices.Add(new Vector3(x + w, y, z));
			data.vertices.Add(new Vector3(x + w, y - h, z));
			data.vertices.Add(new Vector3(x, y - h, z));
			for (int i = 0; i < 4; i++)
			{
				data.normals.Add(Vector3.back);
				data.colors.Add(color);
			}
			data.uvs.Add(new Vector2(uv.xMin, uv.yMax));
			data.uvs.Add(new Vector2(uv.xMax, uv.yMax));
			data.uvs.Add(new Vector2(uv.xMax, uv.yMin));
			data.uvs.Add(new Vector2(uv.xMin, uv.yMin));
			data.triangles.Add(first);
			data.triangles.Add(first + 1);
			data.triangles.Add(first + 3);
			data.triangles.Add(first + 3);
			data.triangles.Add(first + 1);
			data.triangles.Add(first + 2);
		}

		// Splits the text into lines (at '\n' when multiLine, and at spaces past maxSize.x when wordWrap); with processMarkup, tags
		// are not drawn and a <sprite name> tag takes a square of the line height.
		private List<Line> Layout(string text)
		{
			List<Line> lines = new List<Line> { new Line() };
			if (string.IsNullOrEmpty(text))
			{
				return lines;
			}
			float lineHeight = fontSize;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				Line line = lines[lines.Count - 1];
				if (c == '\n' || c == '\r')
				{
					if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
					{
						i++;
					}
					if (multiLine)
					{
						lines.Add(new Line());
					}
					continue;
				}
				Glyph g = new Glyph { c = c, x = line.width, width = advance };
				if (processMarkup && c == '<')
				{
					int end = text.IndexOf('>', i);
					if (end > i)
					{
						string tag = text.Substring(i + 1, end - i - 1).Trim();
						i = end;
						if (!tag.StartsWith("sprite", StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}
						g.sprite = tag.Substring(6).Trim();
						g.width = lineHeight;
					}
				}
				line.glyphs.Add(g);
				line.width += g.width;
				if (multiLine && wordWrap && line.width > maxSize.x && line.glyphs.Count > 1)
				{
					WrapLast(lines);
				}
			}
			return lines;
		}

		// Moves the last word of the last line onto a new line (or just its last glyph when the line has no space).
		private static void WrapLast(List<Line> lines)
		{
			Line line = lines[lines.Count - 1];
			int split = line.glyphs.FindLastIndex(g => g.sprite == null && g.c == ' ');
			int from = split > 0 ? split + 1 : line.glyphs.Count - 1;
			Line next = new Line();
			for (int i = from; i < line.glyphs.Count; i++)
			{
				Glyph g = line.glyphs[i];
				g.x = next.width;
				next.glyphs.Add(g);
				next.width += g.width;
			}
			line.glyphs.RemoveRange(split > 0 ? split : from, line.glyphs.Count - (split > 0 ? split : from));
			line.width = 0f;
			foreach (Glyph g in line.glyphs)
			{
				line.width += g.width;
			}
			lines.Add(next);
		}

		public void Dispose()
		{
		}
	}

	// Mesh data of rendered text, from a pool.
	public class UIRenderData : IDisposable
	{
		private static readonly Stack<UIRenderData> s_Pool = new Stack<UIRenderData>();

		public PoolList<Vector3> vertices = new PoolList<Vector3>();
		public PoolList<Vector3> normals = new PoolList<Vector3>();
		public PoolList<Color32> colors = new PoolList<Color32>();
		public PoolList<Vector2> uvs = new PoolList<Vector2>();
		public PoolList<int> triangles = new PoolList<int>();

		public static UIRenderData Obtain()
		{
			lock (s_Pool)
			{
				return s_Pool.Count > 0 ? s_Pool.Pop() : new UIRenderData();
			}
		}

		public void Clear()
		{
			vertices.Clear();
			normals.Clear();
			colors.Clear();
			uvs.Clear();
			triangles.Clear();
		}

		public void Release()
		{
			Clear();
			lock (s_Pool)
			{
				if (!s_Pool.Contains(this))
				{
					s_Pool.Push(this);
				}
			}
		}

		public void Dispose()
		{
			Release();
		}
	}

	// The markup tokenizer's settings: the values its tags may refer to.
	public static class UIMarkupTokenizer
	{
		public static string settingsFile;
		public static Type settingsClass;
		public static Color32 settingsColor;
		public static string settingsLocaleID;
	}
}
