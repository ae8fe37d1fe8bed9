// Replacement for the framework library: Image, a picture in memory read from and written to PNG, TGA, TIFF and RAW files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace ColossalFramework.Importers
{
	// Pixels are kept as bytes, rows from the bottom up as the engine's textures keep them; files are read and
	// written top row first. Formats: Alpha8 (1 byte), kFormatAlpha16 (2 bytes, low byte first, for heightmaps),
	// RGB24, RGBA32 and ARGB32; Compress turns RGB24/RGBA32 pictures into DXT1/DXT5 blocks.
	public class Image
	{
		[Flags]
		public enum SupportedFileFormat
		{
			JPG = 2,
			PNG = 4,
			TGA = 8,
			Raw = 32,
			Tiff = 128,
			Png = PNG,
			Any = JPG | PNG | TGA | Raw | Tiff
		}

		public enum BufferFileFormat
		{
			Unknown = -1,
			PNG = 0,
			TGA = 4,
			RAW = 5,
			TIFF = 6
		}

		public const TextureFormat kFormatNone = (TextureFormat)0;

		// 16-bit gray; above every 8-bit format the pictures use, so "format >= kFormatAlpha16" means 16-bit.
		public const TextureFormat kFormatAlpha16 = (TextureFormat)1000;

		private byte[] m_Pixels;

		private bool m_Mipmaps;

		public int width { get; private set; }

		public int height { get; private set; }

		public TextureFormat format { get; private set; }

		public Image(string path) : this(path, 0u, SupportedFileFormat.Any)
		{
		}

		// rawSize is the side of a square RAW heightmap (0: taken from the file's length).
		public Image(string path, uint rawSize, SupportedFileFormat formats)
		{
			byte[] bytes = File.ReadAllBytes(path);
			string ext = Path.GetExtension(path).ToLowerInvariant();
			if (ext == ".raw" || ext == ".r16")
			{
				if ((formats & SupportedFileFormat.Raw) == 0)
				{
					throw new NotSupportedException("RAW pictures are not accepted here: " + path);
				}
				LoadRaw(bytes, (int)rawSize);
				return;
			}
			BufferFileFormat detected = DetectFormat(bytes);
			if (detected == BufferFileFormat.Unknown && (ext == ".tga" || ext == ".targa"))
			{
				detected = BufferFileFormat.TGA;
			}
			if (!Accepts(formats, detected))
			{
				throw new NotSupportedException("Picture format of '" + path + "' is not supported here");
			}
			Load(bytes, detected);
		}

		public Image(byte[] data)
		{
			BufferFileFormat detected = DetectFormat(data);
			if (detected == BufferFileFormat.Unknown)
			{
				throw new NotSupportedException("Unknown picture format");
			}
			Load(data, detected);
		}

		public Image(int width, int height, TextureFormat format, Color32[] colors)
		{
			this.width = width;
			this.height = height;
			this.format = TextureFormat.RGBA32;
			m_Pixels = new byte[width * height * 4];
			for (int i = 0; i < width * height && i < colors.Length; i++)
			{
				m_Pixels[i * 4] = colors[i].r;
				m_Pixels[i * 4 + 1] = colors[i].g;
				m_Pixels[i * 4 + 2] = colors[i].b;
				m_Pixels[i * 4 + 3] = colors[i].a;
			}
			if (format != TextureFormat.RGBA32)
			{
				Convert(format);
			}
		}

		public Image(int width, int height, TextureFormat format, byte[] pixels)
		{
			this.width = width;
			this.height = height;
			this.format = format;
			int size = width * height * BytesPerPixel(format);
			if (pixels.Length < size)
			{
				throw new ArgumentException("Pixel data too short for " + width + "x" + height + " " + format);
			}
			m_Pixels = new byte[size];
			Buffer.BlockCopy(pixels, 0, m_Pixels, 0, size);
		}

		public Image(Texture texture)
		{
			Texture2D texture2D = texture as Texture2D;
			if (texture2D == null)
			{
				throw new NotSupportedException("Only 2D textures can be read into a picture");
			}
			Color32[] colors = texture2D.GetPixels32();
			width = texture2D.width;
			height = texture2D.height;
			format = TextureFormat.RGBA32;
			m_Pixels = new byte[width * height * 4];
			for (int i = 0; i < colors.Length; i++)
			{
				m_Pixels[i * 4] = colors[i].r;
				m_Pixels[i * 4 + 1] = colors[i].g;
				m_Pixels[i * 4 + 2] = colors[i].b;
				m_Pixels[i * 4 + 3] = colors[i].a;
			}
		}

		public static string[] GetExtensions(SupportedFileFormat formats)
		{
			List<string> list = new List<string>();
			if ((formats & SupportedFileFormat.PNG) != 0)
			{
				list.Add(".png");
			}
			if ((formats & SupportedFileFormat.JPG) != 0)
			{
				list.Add(".jpg");
				list.Add(".jpeg");
			}
			if ((formats & SupportedFileFormat.TGA) != 0)
			{
				list.Add(".tga");
			}
			if ((formats & SupportedFileFormat.Tiff) != 0)
			{
				list.Add(".tif");
				list.Add(".tiff");
			}
			if ((formats & SupportedFileFormat.Raw) != 0)
			{
				list.Add(".raw");
			}
			return list.ToArray();
		}

		private static bool Accepts(SupportedFileFormat formats, BufferFileFormat format)
		{
			switch (format)
			{
			case BufferFileFormat.PNG:
				return (formats & SupportedFileFormat.PNG) != 0;
			case BufferFileFormat.TGA:
				return (formats & SupportedFileFormat.TGA) != 0;
			case BufferFileFormat.TIFF:
				return (formats & SupportedFileFormat.Tiff) != 0;
			default:
				return false;
			}
		}

		// The file format of encoded picture bytes, from their signature (TGA from a plausible header).
		public static BufferFileFormat DetectFormat(byte[] b)
		{
			if (b == null || b.Length < 8)
			{
				return BufferFileFormat.Unknown;
			}
			if (b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
			{
				return BufferFileFormat.PNG;
			}
			if ((b[0] == (byte)'I' && b[1] == (byte)'I' && b[2] == 42 && b[3] == 0) || (b[0] == (byte)'M' && b[1] == (byte)'M' && b[2] == 0 && b[3] == 42))
			{
				return BufferFileFormat.TIFF;
			}
			if (b.Length >= 18)
			{
				int type = b[2];
				int w = b[12] | (b[13] << 8);
				int h = b[14] | (b[15] << 8);
				int bpp = b[16];
				if (b[1] == 0 && (type == 2 || type == 3 || type == 10 || type == 11) && w > 0 && h > 0 && (bpp == 8 || bpp == 24 || bpp == 32))
				{
					return BufferFileFormat.TGA;
				}
			}
			return BufferFileFormat.Unknown;
		}

		private void Load(byte[] bytes, BufferFileFormat fileFormat)
		{
			switch (fileFormat)
			{
			case BufferFileFormat.PNG:
				LoadPng(bytes);
				break;
			case BufferFileFormat.TGA:
				LoadTga(bytes);
				break;
			case BufferFileFormat.TIFF:
				LoadTiff(bytes);
				break;
			default:
				throw new NotSupportedException("Picture format " + fileFormat + " can't be read");
			}
		}

		public static int BytesPerPixel(TextureFormat format)
		{
			switch (format)
			{
			case TextureFormat.Alpha8:
				return 1;
			case kFormatAlpha16:
				return 2;
			case TextureFormat.RGB24:
				return 3;
			case TextureFormat.RGBA32:
			case TextureFormat.ARGB32:
				return 4;
			default:
				throw new NotSupportedException("Pixel format " + format + " has no byte layout here");
			}
		}

		private bool isCompressed => format == TextureFormat.DXT1 || format == TextureFormat.DXT5;

		// A copy of the pixel bytes in the current format.
		public byte[] GetPixels()
		{
			return (byte[])m_Pixels.Clone();
		}

		public Color32[] GetColors32()
		{
			return GetColors32(0, 1);
		}

		// The pixels of mip levels level .. level+count-1, one after another (each level half the one before).
		public Color32[] GetColors32(int level, int count)
		{
			Image image = this;
			if (isCompressed)
			{
				image = Copy();
				image.Uncompress();
			}
			List<Color32> result = new List<Color32>();
			for (int l = 0; l < level + count; l++)
			{
				if (l >= level)
				{
					result.AddRange(image.ToColors());
				}
				if (l + 1 < level + count)
				{
					Image next = image.Copy();
					next.Resize(System.Math.Max(1, image.width / 2), System.Math.Max(1, image.height / 2));
					image = next;
				}
			}
			return result.ToArray();
		}

		private Image Copy()
		{
			Image copy = (Image)MemberwiseClone();
			copy.m_Pixels = (byte[])m_Pixels.Clone();
			return copy;
		}

		private Color32[] ToColors()
		{
			int n = width * height;
			Color32[] colors = new Color32[n];
			for (int i = 0; i < n; i++)
			{
				colors[i] = GetColor(i);
			}
			return colors;
		}

		private Color32 GetColor(int i)
		{
			byte[] p = m_Pixels;
			switch (format)
			{
			case TextureFormat.Alpha8:
				return new Color32(p[i], p[i], p[i], p[i]);
			case kFormatAlpha16:
			{
				byte v = p[i * 2 + 1];
				return new Color32(v, v, v, 255);
			}
			case TextureFormat.RGB24:
				return new Color32(p[i * 3], p[i * 3 + 1], p[i * 3 + 2], 255);
			case TextureFormat.RGBA32:
				return new Color32(p[i * 4], p[i * 4 + 1], p[i * 4 + 2], p[i * 4 + 3]);
			case TextureFormat.ARGB32:
				return new Color32(p[i * 4 + 1], p[i * 4 + 2], p[i * 4 + 3], p[i * 4]);
			default:
				throw new NotSupportedException("Pixel format " + format);
			}
		}

		// Changes the pixel format. Gray from colour is the luminance; 8 and 16 bit gray convert by 257.
		public bool Convert(TextureFormat target)
		{
			if (target == format)
			{
				return true;
			}
			if (isCompressed)
			{
				Uncompress();
			}
			if (target == TextureFormat.DXT1 || target == TextureFormat.DXT5)
			{
				Compress(true, m_Mipmaps);
				return format == target;
			}
			int n = width * height;
			int bpp = BytesPerPixel(target);
			byte[] result = new byte[n * bpp];
			for (int i = 0; i < n; i++)
			{
				switch (target)
				{
				case TextureFormat.Alpha8:
					result[i] = (byte)(Gray16(i) >> 8);
					break;
				case kFormatAlpha16:
				{
					int g = Gray16(i);
					result[i * 2] = (byte)g;
					result[i * 2 + 1] = (byte)(g >> 8);
					break;
				}
				default:
				{
					Color32 c = GetColor(i);
					if (target == TextureFormat.RGB24)
					{
						result[i * 3] = c.r;
						result[i * 3 + 1] = c.g;
						result[i * 3 + 2] = c.b;
					}
					else if (target == TextureFormat.RGBA32)
					{
						result[i * 4] = c.r;
						result[i * 4 + 1] = c.g;
						result[i * 4 + 2] = c.b;
						result[i * 4 + 3] = c.a;
					}
					else
					{
						result[i * 4] = c.a;
						result[i * 4 + 1] = c.r;
						result[i * 4 + 2] = c.g;
						result[i * 4 + 3] = c.b;
					}
					break;
				}
				}
			}
			m_Pixels = result;
			format = target;
			return true;
		}

		// A pixel's gray value on a 16-bit scale.
		private int Gray16(int i)
		{
			switch (format)
			{
			case TextureFormat.Alpha8:
				return m_Pixels[i] * 257;
			case kFormatAlpha16:
				return m_Pixels[i * 2] | (m_Pixels[i * 2 + 1] << 8);
			default:
			{
				Color32 c = GetColor(i);
				return (int)((c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) * 257f + 0.5f);
			}
			}
		}

		// Bilinear resampling to the new size.
		public bool Resize(int newWidth, int newHeight)
		{
			if (newWidth <= 0 || newHeight <= 0)
			{
				return false;
			}
			if (newWidth == width && newHeight == height)
			{
				return true;
			}
			if (isCompressed)
			{
				Uncompress();
			}
			int channels = BytesPerPixel(format);
			bool wide = format == kFormatAlpha16;
			int samples = wide ? 1 : channels;
			byte[] result = new byte[newWidth * newHeight * channels];
			for (int y = 0; y < newHeight; y++)
			{
				float sy = (newHeight > 1) ? (float)y * (height - 1) / (newHeight - 1) : 0f;
				int y0 = (int)sy;
				int y1 = System.Math.Min(y0 + 1, height - 1);
				float fy = sy - y0;
				for (int x = 0; x < newWidth; x++)
				{
					float sx = (newWidth > 1) ? (float)x * (width - 1) / (newWidth - 1) : 0f;
					int x0 = (int)sx;
					int x1 = System.Math.Min(x0 + 1, width - 1);
					float fx = sx - x0;
					for (int c = 0; c < samples; c++)
					{
						float a = Sample(x0, y0, c, wide, channels);
						float b = Sample(x1, y0, c, wide, channels);
						float d = Sample(x0, y1, c, wide, channels);
						float e = Sample(x1, y1, c, wide, channels);
						float v = (a + (b - a) * fx) * (1f - fy) + (d + (e - d) * fx) * fy;
						int o = (y * newWidth + x) * channels;
						if (wide)
						{
							int iv = System.Math.Min(65535, System.Math.Max(0, (int)(v + 0.5f)));
							result[o] = (byte)iv;
							result[o + 1] = (byte)(iv >> 8);
						}
						else
						{
							result[o + c] = (byte)System.Math.Min(255, System.Math.Max(0, (int)(v + 0.5f)));
						}
					}
				}
			}
			m_Pixels = result;
			width = newWidth;
			height = newHeight;
			return true;
		}

		private float Sample(int x, int y, int c, bool wide, int channels)
		{
			int o = (y * width + x) * channels;
			return wide ? (m_Pixels[o] | (m_Pixels[o + 1] << 8)) : m_Pixels[o + c];
		}

		public Texture2D CreateTexture()
		{
			return CreateTexture(false);
		}

		public Texture2D CreateTexture(bool linear)
		{
			return CreateTexture(linear, m_Mipmaps);
		}

		internal Texture2D CreateTexture(bool linear, bool mipmaps)
		{
			TextureFormat textureFormat = (format == kFormatAlpha16) ? TextureFormat.RGBA32 : format;
			Texture2D texture = new Texture2D(width, height, textureFormat, mipmaps, linear);
			texture.SetPixels32(GetColors32());
			texture.Apply();
			return texture;
		}

		// Block compression: DXT1 for pictures without alpha, DXT5 for those with it.
		public void Compress(bool highQuality, bool mipmaps)
		{
			m_Mipmaps = mipmaps;
			if (isCompressed)
			{
				return;
			}
			bool alpha = format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 || format == TextureFormat.Alpha8;
			Color32[] colors = ToColors();
			m_Pixels = Dxt.Encode(colors, width, height, alpha, highQuality);
			format = alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
		}

		public void Uncompress()
		{
			if (!isCompressed)
			{
				return;
			}
			bool alpha = format == TextureFormat.DXT5;
			Color32[] colors = Dxt.Decode(m_Pixels, width, height, alpha);
			format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
			m_Pixels = new byte[width * height * BytesPerPixel(format)];
			for (int i = 0; i < colors.Length; i++)
			{
				if (alpha)
				{
					m_Pixels[i * 4] = colors[i].r;
					m_Pixels[i * 4 + 1] = colors[i].g;
					m_Pixels[i * 4 + 2] = colors[i].b;
					m_Pixels[i * 4 + 3] = colors[i].a;
				}
				else
				{
					m_Pixels[i * 3] = colors[i].r;
					m_Pixels[i * 3 + 1] = colors[i].g;
					m_Pixels[i * 3 + 2] = colors[i].b;
				}
			}
		}

		public byte[] GetFormattedImage()
		{
			return GetFormattedImage(BufferFileFormat.PNG);
		}

		public byte[] GetFormattedImage(BufferFileFormat fileFormat)
		{
			Image image = this;
			if (isCompressed)
			{
				image = Copy();
				image.Uncompress();
			}
			switch (fileFormat)
			{
			case BufferFileFormat.PNG:
				return image.EncodePng();
			case BufferFileFormat.TGA:
				return image.EncodeTga();
			case BufferFileFormat.RAW:
				return image.EncodeRaw();
			case BufferFileFormat.TIFF:
				return image.EncodeTiff();
			default:
				throw new NotSupportedException("Picture file format " + fileFormat + " can't be written");
			}
		}

		// Copies rows from top-first order (files) to bottom-up order (memory), or back.
		private static byte[] FlipRows(byte[] data, int rowBytes, int rows)
		{
			byte[] result = new byte[rowBytes * rows];
			for (int y = 0; y < rows; y++)
			{
				Buffer.BlockCopy(data, y * rowBytes, result, (rows - 1 - y) * rowBytes, rowBytes);
			}
			return result;
		}

		private void LoadRaw(byte[] bytes, int side)
		{
			if (side <= 0)
			{
				side = (int)System.Math.Sqrt(bytes.Length / 2);
			}
			if (side * side * 2 > bytes.Length)
			{
				throw new InvalidDataException("RAW heightmap is smaller than " + side + "x" + side + " 16-bit samples");
			}
			width = side;
			height = side;
			format = kFormatAlpha16;
			byte[] top = new byte[side * side * 2];
			Buffer.BlockCopy(bytes, 0, top, 0, top.Length);
			m_Pixels = FlipRows(top, side * 2, side);
		}

		private byte[] EncodeRaw()
		{
			Image image = this;
			if (format != kFormatAlpha16)
			{
				image = Copy();
				image.Convert(kFormatAlpha16);
			}
			return FlipRows(image.m_Pixels, width * 2, height);
		}

		private void LoadPng(byte[] bytes)
		{
			int pos = 8;
			int bitDepth = 0;
			int colorType = 0;
			int interlace = 0;
			byte[] palette = null;
			byte[] transparency = null;
			MemoryStream idat = new MemoryStream();
			while (pos + 8 <= bytes.Length)
			{
				int length = ReadBE32(bytes, pos);
				string type = System.Text.Encoding.ASCII.GetString(bytes, pos + 4, 4);
				int data = pos + 8;
				if (data + length > bytes.Length)
				{
					throw new InvalidDataException("PNG chunk " + type + " runs past the end");
				}
				switch (type)
				{
				case "IHDR":
					width = ReadBE32(bytes, data);
					height = ReadBE32(bytes, data + 4);
					bitDepth = bytes[data + 8];
					colorType = bytes[data + 9];
					interlace = bytes[data + 12];
					break;
				case "PLTE":
					palette = new byte[length];
					Buffer.BlockCopy(bytes, data, palette, 0, length);
					break;
				case "tRNS":
					transparency = new byte[length];
					Buffer.BlockCopy(bytes, data, transparency, 0, length);
					break;
				case "IDAT":
					idat.Write(bytes, data, length);
					break;
				}
				pos = data + length + 4;
				if (type == "IEND")
				{
					break;
				}
			}
			if (interlace != 0)
			{
				throw new NotSupportedException("Interlaced PNG pictures are not supported");
			}
			int channels;
			switch (colorType)
			{
			case 0: channels = 1; break;
			case 2: channels = 3; break;
			case 3: channels = 1; break;
			case 4: channels = 2; break;
			case 6: channels = 4; break;
			default: throw new InvalidDataException("PNG colour type " + colorType);
			}
			if (bitDepth != 8 && bitDepth != 16 && !(colorType == 3 || colorType == 0))
			{
				throw new NotSupportedException("PNG bit depth " + bitDepth + " is not supported");
			}
			int bitsPerPixel = channels * bitDepth;
			int rowBytes = (width * bitsPerPixel + 7) / 8;
			int bpp = System.Math.Max(1, bitsPerPixel / 8);
			byte[] raw;
			idat.Position = 0;
			using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
			using (MemoryStream output = new MemoryStream())
			{
				z.CopyTo(output);
				raw = output.ToArray();
			}
			byte[] rows = new byte[rowBytes * height];
			byte[] prior = new byte[rowBytes];
			for (int y = 0; y < height; y++)
			{
				int src = y * (rowBytes + 1);
				if (src + rowBytes + 1 > raw.Length)
				{
					throw new InvalidDataException("PNG picture data is short");
				}
				int filter = raw[src];
				byte[] line = new byte[rowBytes];
				Buffer.BlockCopy(raw, src + 1, line, 0, rowBytes);
				for (int i = 0; i < rowBytes; i++)
				{
					int left = (i >= bpp) ? line[i - bpp] : 0;
					int up = prior[i];
					int upLeft = (i >= bpp) ? prior[i - bpp] : 0;
					int add;
					switch (filter)
					{
					case 0: add = 0; break;
					case 1: add = left; break;
					case 2: add = up; break;
					case 3: add = (left + up) >> 1; break;
					case 4: add = Paeth(left, up, upLeft); break;
					default: throw new InvalidDataException("PNG filter " + filter);
					}
					line[i] = (byte)(line[i] + add);
				}
				Buffer.BlockCopy(line, 0, rows, y * rowBytes, rowBytes);
				prior = line;
			}
			int n = width * height;
			byte[] pixels;
			if (colorType == 0 && bitDepth == 16)
			{
				format = kFormatAlpha16;
				pixels = new byte[n * 2];
				for (int i = 0; i < n; i++)
				{
					pixels[i * 2] = rows[(i / width) * rowBytes + (i % width) * 2 + 1];
					pixels[i * 2 + 1] = rows[(i / width) * rowBytes + (i % width) * 2];
				}
				m_Pixels = FlipRows(pixels, width * 2, height);
				return;
			}
			if (colorType == 0)
			{
				format = TextureFormat.Alpha8;
				pixels = new byte[n];
				int max = (1 << bitDepth) - 1;
				for (int i = 0; i < n; i++)
				{
					int v = ReadBits(rows, (i / width) * rowBytes, (i % width), bitDepth);
					pixels[i] = (byte)(v * 255 / max);
				}
				m_Pixels = FlipRows(pixels, width, height);
				return;
			}
			format = TextureFormat.RGBA32;
			pixels = new byte[n * 4];
			int step = bitDepth / 8;
			for (int i = 0; i < n; i++)
			{
				int row = (i / width) * rowBytes;
				int x = i % width;
				byte r, g, b, a = 255;
				if (colorType == 3)
				{
					int index = ReadBits(rows, row, x, bitDepth);
					r = palette[index * 3];
					g = palette[index * 3 + 1];
					b = palette[index * 3 + 2];
					if (transparency != null && index < transparency.Length)
					{
						a = transparency[index];
					}
				}
				else
				{
					int o = row + x * channels * step;
					if (colorType == 4)
					{
						r = g = b = rows[o];
						a = rows[o + step];
					}
					else
					{
						r = rows[o];
						g = rows[o + step];
						b = rows[o + 2 * step];
						if (colorType == 6)
						{
							a = rows[o + 3 * step];
						}
					}
				}
				pixels[i * 4] = r;
				pixels[i * 4 + 1] = g;
				pixels[i * 4 + 2] = b;
				pixels[i * 4 + 3] = a;
			}
			m_Pixels = FlipRows(pixels, width * 4, height);
		}

		private static int ReadBits(byte[] data, int rowStart, int index, int bits)
		{
			if (bits == 8)
			{
				return data[rowStart + index];
			}
			if (bits == 16)
			{
				return data[rowStart + index * 2];
			}
			int bitPos = index * bits;
			int b = data[rowStart + bitPos / 8];
			int shift = 8 - bits - (bitPos % 8);
			return (b >> shift) & ((1 << bits) - 1);
		}

		private static int Paeth(int a, int b, int c)
		{
			int p = a + b - c;
			int pa = System.Math.Abs(p - a);
			int pb = System.Math.Abs(p - b);
			int pc = System.Math.Abs(p - c);
			if (pa <= pb && pa <= pc)
			{
				return a;
			}
			return (pb <= pc) ? b : c;
		}

		private byte[] EncodePng()
		{
			int colorType;
			int bitDepth = 8;
			int channels;
			switch (format)
			{
			case TextureFormat.Alpha8:
				colorType = 0;
				channels = 1;
				break;
			case kFormatAlpha16:
				colorType = 0;
				channels = 2;
				bitDepth = 16;
				break;
			case TextureFormat.RGB24:
				colorType = 2;
				channels = 3;
				break;
			default:
				colorType = 6;
				channels = 4;
				break;
			}
			int rowBytes = width * channels;
			byte[] top;
			if (format == TextureFormat.ARGB32)
			{
				Image copy = Copy();
				copy.Convert(TextureFormat.RGBA32);
				top = FlipRows(copy.m_Pixels, rowBytes, height);
			}
			else
			{
				top = FlipRows(m_Pixels, rowBytes, height);
			}
			if (bitDepth == 16)
			{
				for (int i = 0; i < top.Length; i += 2)
				{
					byte low = top[i];
					top[i] = top[i + 1];
					top[i + 1] = low;
				}
			}
			MemoryStream compressed = new MemoryStream();
			using (ZLibStream z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
			{
				for (int y = 0; y < height; y++)
				{
					z.WriteByte(0);
					z.Write(top, y * rowBytes, rowBytes);
				}
			}
			MemoryStream png = new MemoryStream();
			png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
			byte[] header = new byte[13];
			WriteBE32(header, 0, width);
			WriteBE32(header, 4, height);
			header[8] = (byte)bitDepth;
			header[9] = (byte)colorType;
			WriteChunk(png, "IHDR", header);
			WriteChunk(png, "IDAT", compressed.ToArray());
			WriteChunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		private static void WriteChunk(Stream s, string type, byte[] data)
		{
			byte[] length = new byte[4];
			WriteBE32(length, 0, data.Length);
			s.Write(length, 0, 4);
			byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
			s.Write(typeBytes, 0, 4);
			s.Write(data, 0, data.Length);
			uint crc = Crc32(typeBytes, 0xFFFFFFFFu);
			crc = Crc32(data, crc) ^ 0xFFFFFFFFu;
			byte[] crcBytes = new byte[4];
			WriteBE32(crcBytes, 0, (int)crc);
			s.Write(crcBytes, 0, 4);
		}

		private static uint[] sCrcTable;

		private static uint Crc32(byte[] data, uint crc)
		{
			if (sCrcTable == null)
			{
				uint[] table = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
					{
						c = ((c & 1) != 0) ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
					}
					table[n] = c;
				}
				sCrcTable = table;
			}
			foreach (byte b in data)
			{
				crc = sCrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
			}
			return crc;
		}

		private static int ReadBE32(byte[] b, int o)
		{
			return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
		}

		private static void WriteBE32(byte[] b, int o, int v)
		{
			b[o] = (byte)(v >> 24);
			b[o + 1] = (byte)(v >> 16);
			b[o + 2] = (byte)(v >> 8);
			b[o + 3] = (byte)v;
		}

		private void LoadTga(byte[] b)
		{
			int idLength = b[0];
			int colorMapType = b[1];
			int type = b[2];
			int colorMapLength = b[5] | (b[6] << 8);
			int colorMapEntry = b[7];
			width = b[12] | (b[13] << 8);
			height = b[14] | (b[15] << 8);
			int bpp = b[16] / 8;
			bool topFirst = (b[17] & 0x20) != 0;
			int pos = 18 + idLength + ((colorMapType != 0) ? colorMapLength * ((colorMapEntry + 7) / 8) : 0);
			int n = width * height;
			byte[] data = new byte[n * bpp];
			if (type == 2 || type == 3)
			{
				Buffer.BlockCopy(b, pos, data, 0, data.Length);
			}
			else if (type == 10 || type == 11)
			{
				int o = 0;
				while (o < data.Length)
				{
					int h = b[pos++];
					int count = (h & 0x7F) + 1;
					if ((h & 0x80) != 0)
					{
						for (int k = 0; k < count && o < data.Length; k++)
						{
							Buffer.BlockCopy(b, pos, data, o, bpp);
							o += bpp;
						}
						pos += bpp;
					}
					else
					{
						int bytes = System.Math.Min(count * bpp, data.Length - o);
						Buffer.BlockCopy(b, pos, data, o, bytes);
						o += bytes;
						pos += count * bpp;
					}
				}
			}
			else
			{
				throw new NotSupportedException("TGA picture type " + type + " is not supported");
			}
			if (topFirst)
			{
				data = FlipRows(data, width * bpp, height);
			}
			if (bpp == 1)
			{
				format = TextureFormat.Alpha8;
				m_Pixels = data;
				return;
			}
			format = (bpp == 4) ? TextureFormat.RGBA32 : TextureFormat.RGB24;
			m_Pixels = new byte[n * bpp];
			for (int i = 0; i < n; i++)
			{
				m_Pixels[i * bpp] = data[i * bpp + 2];
				m_Pixels[i * bpp + 1] = data[i * bpp + 1];
				m_Pixels[i * bpp + 2] = data[i * bpp];
				if (bpp == 4)
				{
					m_Pixels[i * 4 + 3] = data[i * 4 + 3];
				}
			}
		}

		// Uncompressed 32-bit BGRA, bottom row first.
		private byte[] EncodeTga()
		{
			Color32[] colors = ToColors();
			byte[] b = new byte[18 + colors.Length * 4];
			b[2] = 2;
			b[12] = (byte)width;
			b[13] = (byte)(width >> 8);
			b[14] = (byte)height;
			b[15] = (byte)(height >> 8);
			b[16] = 32;
			b[17] = 8;
			for (int i = 0; i < colors.Length; i++)
			{
				b[18 + i * 4] = colors[i].b;
				b[18 + i * 4 + 1] = colors[i].g;
				b[18 + i * 4 + 2] = colors[i].r;
				b[18 + i * 4 + 3] = colors[i].a;
			}
			return b;
		}

		// Uncompressed TIFF only: 8 or 16-bit gray, 8-bit RGB or RGBA, in strips.
		private void LoadTiff(byte[] b)
		{
			bool little = b[0] == (byte)'I';
			Func<int, int> u16 = o => little ? (b[o] | (b[o + 1] << 8)) : ((b[o] << 8) | b[o + 1]);
			Func<int, int> u32 = o => little ? (b[o] | (b[o + 1] << 8) | (b[o + 2] << 16) | (b[o + 3] << 24)) : ((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]);
			int ifd = u32(4);
			int entries = u16(ifd);
			int bits = 8;
			int samples = 1;
			int compression = 1;
			int[] offsets = null;
			int[] counts = null;
			for (int e = 0; e < entries; e++)
			{
				int o = ifd + 2 + e * 12;
				int tag = u16(o);
				int type = u16(o + 2);
				int count = u32(o + 4);
				Func<int, int> value = k =>
				{
					int size = (type == 3) ? 2 : 4;
					int at = (count * size <= 4) ? (o + 8) : u32(o + 8);
					return (type == 3) ? u16(at + k * 2) : u32(at + k * 4);
				};
				switch (tag)
				{
				case 256:
					width = value(0);
					break;
				case 257:
					height = value(0);
					break;
				case 258:
					bits = value(0);
					break;
				case 259:
					compression = value(0);
					break;
				case 273:
					offsets = new int[count];
					for (int k = 0; k < count; k++)
					{
						offsets[k] = value(k);
					}
					break;
				case 277:
					samples = value(0);
					break;
				case 279:
					counts = new int[count];
					for (int k = 0; k < count; k++)
					{
						counts[k] = value(k);
					}
					break;
				}
			}
			if (compression != 1 || offsets == null || counts == null)
			{
				throw new NotSupportedException("Only uncompressed TIFF pictures are supported");
			}
			MemoryStream data = new MemoryStream();
			for (int k = 0; k < offsets.Length; k++)
			{
				data.Write(b, offsets[k], counts[k]);
			}
			byte[] top = data.ToArray();
			int n = width * height;
			if (bits == 16 && samples == 1)
			{
				format = kFormatAlpha16;
				byte[] pixels = new byte[n * 2];
				for (int i = 0; i < n; i++)
				{
					pixels[i * 2] = little ? top[i * 2] : top[i * 2 + 1];
					pixels[i * 2 + 1] = little ? top[i * 2 + 1] : top[i * 2];
				}
				m_Pixels = FlipRows(pixels, width * 2, height);
				return;
			}
			if (bits != 8 || (samples != 1 && samples != 3 && samples != 4))
			{
				throw new NotSupportedException("TIFF with " + samples + " samples of " + bits + " bits is not supported");
			}
			format = (samples == 1) ? TextureFormat.Alpha8 : (samples == 3) ? TextureFormat.RGB24 : TextureFormat.RGBA32;
			byte[] trimmed = new byte[n * samples];
			Buffer.BlockCopy(top, 0, trimmed, 0, trimmed.Length);
			m_Pixels = FlipRows(trimmed, width * samples, height);
		}

		private byte[] EncodeTiff()
		{
			Image image = this;
			if (format == TextureFormat.ARGB32)
			{
				image = Copy();
				image.Convert(TextureFormat.RGBA32);
			}
			int samples = (image.format == TextureFormat.Alpha8 || image.format == kFormatAlpha16) ? 1 : BytesPerPixel(image.format);
			int bits = (image.format == kFormatAlpha16) ? 16 : 8;
			byte[] pixels = FlipRows(image.m_Pixels, width * BytesPerPixel(image.format), height);
			const int entries = 10;
			int ifd = 8;
			int bitsAt = ifd + 2 + entries * 12 + 4;
			int dataAt = bitsAt + samples * 2;
			MemoryStream s = new MemoryStream();
			BinaryWriter w = new BinaryWriter(s);
			w.Write((byte)'I');
			w.Write((byte)'I');
			w.Write((ushort)42);
			w.Write(ifd);
			w.Write((ushort)entries);
			Action<int, int, int, int> entry = (tag, type, count, value) =>
			{
				w.Write((ushort)tag);
				w.Write((ushort)type);
				w.Write(count);
				if (type == 3 && count == 1)
				{
					w.Write((ushort)value);
					w.Write((ushort)0);
				}
				else
				{
					w.Write(value);
				}
			};
			entry(256, 4, 1, width);
			entry(257, 4, 1, height);
			if (samples == 1)
			{
				entry(258, 3, 1, bits);
			}
			else
			{
				entry(258, 3, samples, bitsAt);
			}
			entry(259, 3, 1, 1);
			entry(262, 3, 1, (samples == 1) ? 1 : 2);
			entry(273, 4, 1, dataAt);
			entry(277, 3, 1, samples);
			entry(278, 4, 1, height);
			entry(279, 4, 1, pixels.Length);
			entry(338, 3, 1, (samples == 4) ? 2 : 0);
			w.Write(0);
			for (int k = 0; k < samples; k++)
			{
				w.Write((ushort)bits);
			}
			w.Write(pixels);
			w.Flush();
			return s.ToArray();
		}

		// DXT1/DXT5 block coding with end colours from each block's colour range.
		private static class Dxt
		{
			public static byte[] Encode(Color32[] colors, int width, int height, bool alpha, bool refine)
			{
				int bw = (width + 3) / 4;
				int bh = (height + 3) / 4;
				int blockSize = alpha ? 16 : 8;
				byte[] result = new byte[bw * bh * blockSize];
				Color32[] block = new Color32[16];
				for (int by = 0; by < bh; by++)
				{
					for (int bx = 0; bx < bw; bx++)
					{
						for (int i = 0; i < 16; i++)
						{
							int x = System.Math.Min(bx * 4 + (i & 3), width - 1);
							int y = System.Math.Min(by * 4 + (i >> 2), height - 1);
							block[i] = colors[y * width + x];
						}
						int o = (by * bw + bx) * blockSize;
						if (alpha)
						{
							EncodeAlpha(block, result, o);
							o += 8;
						}
						EncodeColor(block, result, o, refine);
					}
				}
				return result;
			}

			private static void EncodeAlpha(Color32[] block, byte[] result, int o)
			{
				byte min = 255, max = 0;
				foreach (Color32 c in block)
				{
					min = System.Math.Min(min, c.a);
					max = System.Math.Max(max, c.a);
				}
				result[o] = max;
				result[o + 1] = min;
				ulong bits = 0;
				for (int i = 0; i < 16; i++)
				{
					int best = 0;
					int bestError = int.MaxValue;
					for (int k = 0; k < 8; k++)
					{
						int v = AlphaValue(max, min, k);
						int error = System.Math.Abs(v - block[i].a);
						if (error < bestError)
						{
							bestError = error;
							best = k;
						}
					}
					bits |= (ulong)best << (3 * i);
				}
				for (int k = 0; k < 6; k++)
				{
					result[o + 2 + k] = (byte)(bits >> (8 * k));
				}
			}

			private static int AlphaValue(int a0, int a1, int k)
			{
				if (k == 0)
				{
					return a0;
				}
				if (k == 1)
				{
					return a1;
				}
				if (a0 > a1)
				{
					return ((8 - k) * a0 + (k - 1) * a1) / 7;
				}
				if (k == 6)
				{
					return 0;
				}
				if (k == 7)
				{
					return 255;
				}
				return ((6 - k) * a0 + (k - 1) * a1) / 5;
			}

			private static void EncodeColor(Color32[] block, byte[] result, int o, bool refine)
			{
				Color32 min = new Color32(255, 255, 255, 255);
				Color32 max = new Color32(0, 0, 0, 255);
				foreach (Color32 c in block)
				{
					min = new Color32(System.Math.Min(min.r, c.r), System.Math.Min(min.g, c.g), System.Math.Min(min.b, c.b), 255);
					max = new Color32(System.Math.Max(max.r, c.r), System.Math.Max(max.g, c.g), System.Math.Max(max.b, c.b), 255);
				}
				if (refine)
				{
					// Insetting the range by 1/16 lowers the mean error of the four-colour palette.
					int ir = (max.r - min.r) >> 4, ig = (max.g - min.g) >> 4, ib = (max.b - min.b) >> 4;
					min = new Color32((byte)(min.r + ir), (byte)(min.g + ig), (byte)(min.b + ib), 255);
					max = new Color32((byte)(max.r - ir), (byte)(max.g - ig), (byte)(max.b - ib), 255);
				}
				ushort c0 = To565(max);
				ushort c1 = To565(min);
				if (c0 < c1)
				{
					ushort t = c0;
					c0 = c1;
					c1 = t;
				}
				Color32[] palette = Palette(c0, c1);
				uint indices = 0;
				if (c0 != c1)
				{
					for (int i = 0; i < 16; i++)
					{
						int best = 0;
						int bestError = int.MaxValue;
						for (int k = 0; k < 4; k++)
						{
							int dr = palette[k].r - block[i].r, dg = palette[k].g - block[i].g, db = palette[k].b - block[i].b;
							int error = dr * dr + dg * dg + db * db;
							if (error < bestError)
							{
								bestError = error;
								best = k;
							}
						}
						indices |= (uint)best << (2 * i);
					}
				}
				result[o] = (byte)c0;
				result[o + 1] = (byte)(c0 >> 8);
				result[o + 2] = (byte)c1;
				result[o + 3] = (byte)(c1 >> 8);
				for (int k = 0; k < 4; k++)
				{
					result[o + 4 + k] = (byte)(indices >> (8 * k));
				}
			}

			private static ushort To565(Color32 c)
			{
				return (ushort)(((c.r >> 3) << 11) | ((c.g >> 2) << 5) | (c.b >> 3));
			}

			private static Color32 From565(ushort v)
			{
				int r = (v >> 11) & 31, g = (v >> 5) & 63, b = v & 31;
				return new Color32((byte)((r << 3) | (r >> 2)), (byte)((g << 2) | (g >> 4)), (byte)((b << 3) | (b >> 2)), 255);
			}

			private static Color32[] Palette(ushort c0, ushort c1)
			{
				Color32 a = From565(c0);
				Color32 b = From565(c1);
				Color32[] p = new Color32[4];
				p[0] = a;
				p[1] = b;
				if (c0 > c1)
				{
					p[2] = new Color32((byte)((2 * a.r + b.r) / 3), (byte)((2 * a.g + b.g) / 3), (byte)((2 * a.b + b.b) / 3), 255);
					p[3] = new Color32((byte)((a.r + 2 * b.r) / 3), (byte)((a.g + 2 * b.g) / 3), (byte)((a.b + 2 * b.b) / 3), 255);
				}
				else
				{
					p[2] = new Color32((byte)((a.r + b.r) / 2), (byte)((a.g + b.g) / 2), (byte)((a.b + b.b) / 2), 255);
					p[3] = new Color32(0, 0, 0, 0);
				}
				return p;
			}

			public static Color32[] Decode(byte[] data, int width, int height, bool alpha)
			{
				Color32[] colors = new Color32[width * height];
				int bw = (width + 3) / 4;
				int bh = (height + 3) / 4;
				int blockSize = alpha ? 16 : 8;
				for (int by = 0; by < bh; by++)
				{
					for (int bx = 0; bx < bw; bx++)
					{
						int o = (by * bw + bx) * blockSize;
						ulong alphaBits = 0;
						int a0 = 255, a1 = 255;
						if (alpha)
						{
							a0 = data[o];
							a1 = data[o + 1];
							for (int k = 0; k < 6; k++)
							{
								alphaBits |= (ulong)data[o + 2 + k] << (8 * k);
							}
							o += 8;
						}
						ushort c0 = (ushort)(data[o] | (data[o + 1] << 8));
						ushort c1 = (ushort)(data[o + 2] | (data[o + 3] << 8));
						uint indices = (uint)(data[o + 4] | (data[o + 5] << 8) | (data[o + 6] << 16) | (data[o + 7] << 24));
						Color32[] palette = Palette(c0, c1);
						for (int i = 0; i < 16; i++)
						{
							int x = bx * 4 + (i & 3);
							int y = by * 4 + (i >> 2);
							if (x >= width || y >= height)
							{
								continue;
							}
							Color32 c = palette[(indices >> (2 * i)) & 3];
							if (alpha)
							{
								c.a = (byte)AlphaValue(a0, a1, (int)((alphaBits >> (3 * i)) & 7));
							}
							else
							{
								c.a = 255;
							}
							colors[y * width + x] = c;
						}
					}
				}
				return colors;
			}
		}
	}
}
