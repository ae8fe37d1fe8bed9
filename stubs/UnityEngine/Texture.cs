// Stand-in for the Unity engine: textures. Texture2D keeps its pixels (8 bits a channel) and encodes real PNG files;
// render textures hold their settings only, since nothing is rendered.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public enum TextureFormat
	{
		Alpha8 = 1,
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5,
		DXT1 = 10,
		DXT5 = 12
	}

	public enum RenderTextureFormat
	{
		ARGB32 = 0,
		Depth = 1,
		ARGBHalf = 2,
		Default = 7
	}

	public enum RenderTextureReadWrite
	{
		Default,
		Linear,
		sRGB
	}

	public enum FilterMode
	{
		Point,
		Bilinear,
		Trilinear
	}

	public enum TextureWrapMode
	{
		Repeat,
		Clamp
	}

	public class Texture : Object
	{
		internal int m_width;
		internal int m_height;

		public virtual int width { get { return m_width; } set { throw new UnityException("Can't set the width of this texture."); } }
		public virtual int height { get { return m_height; } set { throw new UnityException("Can't set the height of this texture."); } }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; }
		public int anisoLevel { get; set; } = 1;
	}

	public class Texture2D : Texture
	{
		private TextureFormat m_format;
		private Color32[] m_pixels;
		private bool m_readable = true;
		private bool m_mipChain;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
		{
		}
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
		{
		}
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			Init(width, height, textureFormat, mipChain);
			this.linear = linear;
		}
		// The same constructor under the parameter name of older engine versions.
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipmap, bool linear, IntPtr nativeTex = default)
			: this(width, height, textureFormat, mipmap, linear)
		{
		}

		private void Init(int width, int height, TextureFormat format, bool mipChain)
		{
			if (width < 0 || height < 0)
				throw new ArgumentException("Texture dimensions must not be negative");
			m_width = width;
			m_height = height;
			m_format = format;
			m_mipChain = mipChain;
			m_pixels = new Color32[width * height];
		}

		public TextureFormat format { get { return m_format; } }
		public bool linear { get; private set; }
		public int mipmapCount
		{
			get
			{
				if (!m_mipChain)
					return 1;
				int n = 1;
				for (int s = Math.Max(m_width, m_height); s > 1; s >>= 1)
					n++;
				return n;
			}
		}

		private void CheckReadable()
		{
			if (!m_readable)
				throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
		}

		// The colour as the format stores it.
		private Color32 Store(Color32 c)
		{
			switch (m_format)
			{
			case TextureFormat.RGB24:
			case TextureFormat.DXT1:
				c.a = 255;
				break;
			case TextureFormat.Alpha8:
				c.r = c.g = c.b = 0;
				break;
			}
			return c;
		}

		private int Index(int x, int y)
		{
			if (wrapMode == TextureWrapMode.Repeat)
			{
				x = ((x % m_width) + m_width) % m_width;
				y = ((y % m_height) + m_height) % m_height;
			}
			else
			{
				x = Mathf.Clamp(x, 0, m_width - 1);
				y = Mathf.Clamp(y, 0, m_height - 1);
			}
			return y * m_width + x;
		}

		public Color GetPixel(int x, int y)
		{
			CheckReadable();
			if (m_pixels.Length == 0)
				return Color.clear;
			return m_pixels[Index(x, y)];
		}
		public void SetPixel(int x, int y, Color color)
		{
			CheckReadable();
			if (x < 0 || y < 0 || x >= m_width || y >= m_height)
				return;
			m_pixels[y * m_width + x] = Store(color);
		}

		public Color[] GetPixels()
		{
			CheckReadable();
			Color[] colors = new Color[m_pixels.Length];
			for (int i = 0; i < colors.Length; i++)
				colors[i] = m_pixels[i];
			return colors;
		}
		public Color32[] GetPixels32()
		{
			CheckReadable();
			return (Color32[])m_pixels.Clone();
		}
		public void SetPixels32(Color32[] colors)
		{
			CheckReadable();
			if (colors.Length != m_pixels.Length)
				throw new ArgumentException("Array size must be at least width*height");
			for (int i = 0; i < colors.Length; i++)
				m_pixels[i] = Store(colors[i]);
		}

		// Uploads to the graphics device (none here); makeNoLongerReadable drops the pixels from scripts' reach.
		public void Apply() { Apply(true, false); }
		public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
		{
			CheckReadable();
			if (makeNoLongerReadable)
				m_readable = false;
		}

		public bool Resize(int width, int height)
		{
			CheckReadable();
			Init(width, height, m_format, m_mipChain);
			return true;
		}
		public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
		{
			CheckReadable();
			Init(width, height, format, hasMipMap);
			return true;
		}

		/// <summary>
		/// Only the format tag changes here, and the pixels stay exactly as they were, whereas
		/// Unity lossy-compresses them. The choice between DXT1 and DXT5 also differs: here it
		/// rests on whether any pixel's alpha is below 255, while Unity goes by whether the texture
		/// format has an alpha channel.
		/// </summary>
		public void Compress(bool highQuality)
		{
			CheckReadable();
			bool alpha = false;
			foreach (Color32 c in m_pixels)
			{
				if (c.a != 255)
				{
					alpha = true;
					break;
				}
			}
			m_format = alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
		}

		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
			ReadPixels(source, destX, destY);
		}

		// Reads from the active render texture; nothing is rendered, so the rectangle reads as cleared.
		public void ReadPixels(Rect source, int destX, int destY)
		{
			CheckReadable();
			int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
			for (int y = destY; y < destY + h && y < m_height; y++)
			{
				for (int x = destX; x < destX + w && x < m_width; x++)
				{
					if (x >= 0 && y >= 0)
						m_pixels[y * m_width + x] = Store(new Color32(0, 0, 0, 0));
				}
			}
		}

		// Packs the textures into this one (shelf packing, halving them until they fit maximumAtlasSize) and
		// returns each texture's rectangle in UV space, in the order given.
		public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
		{
			CheckReadable();
			// No textures (the game's lists give null when empty) pack into the smallest atlas.
			int n = textures == null ? 0 : textures.Length;
			int[] px = new int[n], py = new int[n], pw = new int[n], ph = new int[n];
			for (int scale = 1; ; scale *= 2)
			{
				if (scale > 1 << 16)
					throw new ArgumentException("PackTextures: the textures don't fit in " + maximumAtlasSize);
				for (int i = 0; i < n; i++)
				{
					pw[i] = Math.Max(1, textures[i].width / scale);
					ph[i] = Math.Max(1, textures[i].height / scale);
				}
				int size = 1;
				while (size < maximumAtlasSize && !Fits(size, size, pw, ph, padding, px, py))
					size *= 2;
				size = Math.Min(size, maximumAtlasSize);
				if (Fits(size, size, pw, ph, padding, px, py))
				{
					int w = size, h = size;
					while (w > 1 && Fits(w / 2, h, pw, ph, padding, px, py))
						w /= 2;
					while (h > 1 && Fits(w, h / 2, pw, ph, padding, px, py))
						h /= 2;
					Fits(w, h, pw, ph, padding, px, py);
					Init(w, h, m_format, m_mipChain);
					Rect[] rects = new Rect[n];
					for (int i = 0; i < n; i++)
					{
						Texture2D t = textures[i];
						t.CheckReadable();
						for (int y = 0; y < ph[i]; y++)
						{
							for (int x = 0; x < pw[i]; x++)
							{
								Color32 c = t.m_pixels.Length == 0 ? new Color32() : t.m_pixels[Math.Min(y * t.m_height / ph[i], t.m_height - 1) * t.m_width + Math.Min(x * t.m_width / pw[i], t.m_width - 1)];
								m_pixels[(py[i] + y) * w + px[i] + x] = Store(c);
							}
						}
						rects[i] = new Rect((float)px[i] / w, (float)py[i] / h, (float)pw[i] / w, (float)ph[i] / h);
					}
					if (makeNoLongerReadable)
						m_readable = false;
					return rects;
				}
			}
		}

		// Shelf packing, tallest first; fills px/py and tells whether everything fits in w x h.
		private static bool Fits(int w, int h, int[] pw, int[] ph, int padding, int[] px, int[] py)
		{
			int n = pw.Length;
			int[] order = new int[n];
			for (int i = 0; i < n; i++)
				order[i] = i;
			Array.Sort(order, (a, b) => ph[b] != ph[a] ? ph[b].CompareTo(ph[a]) : a.CompareTo(b));
			int x = 0, y = 0, shelf = 0;
			foreach (int i in order)
			{
				if (pw[i] > w)
					return false;
				if (x + pw[i] > w)
				{
					x = 0;
					y += shelf + padding;
					shelf = 0;
				}
				if (y + ph[i] > h)
					return false;
				px[i] = x;
				py[i] = y;
				x += pw[i] + padding;
				shelf = Math.Max(shelf, ph[i]);
			}
			return true;
		}

		// A PNG file (8-bit RGBA, top row first) of the pixels.
		public byte[] EncodeToPNG()
		{
			CheckReadable();
			MemoryStream raw = new MemoryStream();
			using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
			{
				byte[] row = new byte[1 + m_width * 4];
				for (int y = m_height - 1; y >= 0; y--)
				{
					for (int x = 0; x < m_width; x++)
					{
						Color32 c = m_pixels[y * m_width + x];
						row[1 + x * 4] = c.r;
						row[2 + x * 4] = c.g;
						row[3 + x * 4] = c.b;
						row[4 + x * 4] = c.a;
					}
					z.Write(row, 0, row.Length);
				}
			}
			MemoryStream png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			byte[] header = new byte[13];
			WriteBE(header, 0, (uint)m_width);
			WriteBE(header, 4, (uint)m_height);
			header[8] = 8;
			header[9] = 6;
			WriteChunk(png, "IHDR", header);
			WriteChunk(png, "IDAT", raw.ToArray());
			WriteChunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		private static void WriteBE(byte[] b, int at, uint v)
		{
			b[at] = (byte)(v >> 24);
			b[at + 1] = (byte)(v >> 16);
			b[at + 2] = (byte)(v >> 8);
			b[at + 3] = (byte)v;
		}

		private static uint[] s_crcTable;

		private static void WriteChunk(Stream s, string type, byte[] data)
		{
			if (s_crcTable == null)
			{
				uint[] table = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					table[n] = c;
				}
				s_crcTable = table;
			}
			byte[] len = new byte[4];
			WriteBE(len, 0, (uint)data.Length);
			s.Write(len, 0, 4);
			byte[] body = new byte[4 + data.Length];
			for (int i = 0; i < 4; i++)
				body[i] = (byte)type[i];
			Buffer.BlockCopy(data, 0, body, 4, data.Length);
			s.Write(body, 0, body.Length);
			uint crc = 0xFFFFFFFFu;
			foreach (byte b in body)
				crc = s_crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
			byte[] crcBytes = new byte[4];
			WriteBE(crcBytes, 0, crc ^ 0xFFFFFFFFu);
			s.Write(crcBytes, 0, 4);
		}

		internal override Object Clone()
		{
			Texture2D copy = (Texture2D)base.Clone();
			copy.m_pixels = (Color32[])m_pixels.Clone();
			return copy;
		}
	}

	public class Texture3D : Texture
	{
		/// <summary>
		/// The format and mipChain arguments are ignored and not kept, unlike Unity, whose
		/// Texture3D records its format and mip chain.
		/// </summary>
		public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
		{
			m_width = width;
			m_height = height;
			this.depth = depth;
			m_pixels = new Color32[width * height * depth];
		}

		private Color32[] m_pixels;

		public int depth { get; private set; }

		public void SetPixels32(Color32[] colors)
		{
			if (colors.Length != m_pixels.Length)
			{
				throw new ArgumentException("Texture3D.SetPixels32: size of data to be filled was larger than the size of the texture");
			}
			Array.Copy(colors, m_pixels, colors.Length);
		}

		public void Apply()
		{
		}
	}

	public class Cubemap : Texture
	{
	}

	// A render target: it holds its size and settings; nothing is drawn into it.
	public class RenderTexture : Texture
	{
		private bool m_created;

		public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
		{
		}
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
		{
		}
		/// <summary>
		/// The readWrite argument is dropped and no colour-space setting is kept, unlike Unity's
		/// RenderTexture, which records it.
		/// </summary>
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			m_width = width;
			m_height = height;
			this.depth = depth;
			this.format = format;
		}

		public static RenderTexture active { get; set; }

		public override int width { get { return m_width; } set { m_width = value; } }
		public override int height { get { return m_height; } set { m_height = value; } }
		public int depth { get; set; }
		public RenderTextureFormat format { get; set; }
		public bool autoGenerateMips { get; set; } = true;

		public bool Create()
		{
			m_created = true;
			return true;
		}
		public void Release() { m_created = false; }
		public bool IsCreated() { return m_created; }
	}
}
