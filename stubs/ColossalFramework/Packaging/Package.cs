// Replacement for the framework library: Package and Package.Asset, named assets kept in a package file of this replacement's own format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.PlatformServices;
using UnityEngine;

namespace ColossalFramework.Packaging
{
	// File layout (little-endian): "CPKG", format version (int32), package name, author, main asset (strings),
	// version (int32), asset count (int32); then per asset: name, type (int32), checksum, flags (byte: bit 0
	// enabled by default), data size (int64); then the assets' data in the same order.
	// A new package registers with PackageManager, so its assets are found at once.
	public class Package
	{
		// A kind of asset, compared by value; the game defines its own kinds from 100 up ((AssetType)100 ...).
		public sealed class AssetType : IEquatable<AssetType>
		{
			public static readonly AssetType Unknown = new AssetType(0, "Unknown");

			public static readonly AssetType Data = new AssetType(1, "Data");

			public static readonly AssetType Object = new AssetType(2, "Object");

			public static readonly AssetType Texture = new AssetType(3, "Texture");

			public static readonly AssetType StaticMesh = new AssetType(4, "StaticMesh");

			public static readonly AssetType Material = new AssetType(5, "Material");

			public static readonly AssetType Locale = new AssetType(6, "Locale");

			private static readonly AssetType[] sBuiltin = { Unknown, Data, Object, Texture, StaticMesh, Material, Locale };

			private readonly int m_Value;

			private readonly string m_Name;

			private AssetType(int value, string name)
			{
				m_Value = value;
				m_Name = name;
			}

			public static explicit operator AssetType(int value)
			{
				return (value >= 0 && value < sBuiltin.Length) ? sBuiltin[value] : new AssetType(value, null);
			}

			public static explicit operator int(AssetType type)
			{
				return type.m_Value;
			}

			public static bool operator ==(AssetType a, AssetType b)
			{
				return (a is null) ? (b is null) : a.Equals(b);
			}

			public static bool operator !=(AssetType a, AssetType b)
			{
				return !(a == b);
			}

			public bool Equals(AssetType other)
			{
				return !(other is null) && other.m_Value == m_Value;
			}

			public override bool Equals(object obj)
			{
				return Equals(obj as AssetType);
			}

			public override int GetHashCode()
			{
				return m_Value;
			}

			public override string ToString()
			{
				return m_Name ?? m_Value.ToString();
			}
		}

		public class Asset
		{
			private Package m_Package;

			private byte[] m_Data;

			private string m_SourcePath;

			private long m_Offset = -1;

			private long m_Size;

			private string m_Checksum;

			public string name { get; private set; }

			public AssetType type { get; private set; }

			// The enabled state an asset has until the player sets one.
			public bool defaultEnabled { get; private set; } = true;

			// A picture's texture is made linear (normal maps) and with mip maps.
			internal bool linear;

			internal bool mipmaps;

			internal byte flags
			{
				get { return (byte)((defaultEnabled ? 1 : 0) | (linear ? 2 : 0) | (mipmaps ? 4 : 0)); }
				set
				{
					defaultEnabled = (value & 1) != 0;
					linear = (value & 2) != 0;
					mipmaps = (value & 4) != 0;
				}
			}

			public Asset(string name, string path) : this(name, path, AssetType.Data, true)
			{
			}

			// An asset whose data is the file's content.
			public Asset(string name, string path, AssetType type, bool enabled)
			{
				this.name = name;
				this.type = type;
				defaultEnabled = enabled;
				m_SourcePath = path;
			}

			internal Asset(string name, byte[] data, AssetType type, bool enabled)
			{
				this.name = name;
				this.type = type;
				defaultEnabled = enabled;
				m_Data = data;
			}

			internal Asset(Package package, string name, AssetType type, string checksum, byte flags, long offset, long size)
			{
				m_Package = package;
				this.name = name;
				this.type = type;
				m_Checksum = checksum;
				this.flags = flags;
				m_Offset = offset;
				m_Size = size;
			}

			public Package package
			{
				get { return m_Package; }
				internal set { m_Package = value; }
			}

			public string fullName => (m_Package != null) ? (m_Package.packageName + "." + name) : name;

			public bool isMainAsset => m_Package != null && m_Package.packageMainAsset == name;

			public bool isWorkshopAsset => m_Package != null && m_Package.isWorkshop;

			public bool isCloudAsset => m_Package != null && m_Package.packagePath != null && PackageManager.IsCloudPath(m_Package.packagePath);

			// The player's choice, kept in PackageManager.assetStateSettingsFile under the asset's full name.
			public bool isEnabled
			{
				get
				{
					SavedBool saved = new SavedBool(fullName + ".enabled", PackageManager.assetStateSettingsFile, defaultEnabled);
					return saved.value;
				}
				set
				{
					SavedBool saved = new SavedBool(fullName + ".enabled", PackageManager.assetStateSettingsFile, defaultEnabled);
					if (saved.value != value)
					{
						saved.value = value;
						PackageManager.ForceAssetStateChanged();
					}
				}
			}

			public string checksum
			{
				get
				{
					if (m_Checksum == null)
					{
						using (MD5 md5 = MD5.Create())
						{
							m_Checksum = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
						}
					}
					return m_Checksum;
				}
			}

			// The asset's bytes: kept ones, else read from the source file or the package file.
			public byte[] data
			{
				get
				{
					if (m_Data != null)
					{
						return m_Data;
					}
					return Read();
				}
			}

			// Reads the data now and keeps it, so later changes to the file don't reach it.
			public void Cache()
			{
				if (m_Data == null)
				{
					m_Data = Read();
				}
			}

			public Stream GetStream()
			{
				if (m_Data == null && m_SourcePath != null)
				{
					return new FileStream(m_SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
				}
				return new MemoryStream(data, false);
			}

			private byte[] Read()
			{
				if (m_SourcePath != null)
				{
					return File.ReadAllBytes(m_SourcePath);
				}
				if (m_Package?.packagePath != null && m_Offset >= 0)
				{
					using (FileStream stream = new FileStream(m_Package.packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						stream.Seek(m_Offset, SeekOrigin.Begin);
						byte[] bytes = new byte[m_Size];
						int read = 0;
						while (read < bytes.Length)
						{
							int n = stream.Read(bytes, read, bytes.Length - read);
							if (n <= 0)
							{
								throw new EndOfStreamException("Package '" + m_Package.packagePath + "' ends inside asset '" + name + "'");
							}
							read += n;
						}
						return bytes;
					}
				}
				return new byte[0];
			}

			internal void Relocate(long offset)
			{
				m_Offset = offset;
				m_Size = data.Length;
				m_SourcePath = null;
			}

			// Builds the object the asset holds: a picture's texture, a serialized object graph, or the bytes.
			// An engine object takes the asset's name.
			public T Instantiate<T>() where T : class
			{
				return Instantiate(typeof(T)) as T;
			}

			public object Instantiate()
			{
				return Instantiate(typeof(object));
			}

			public object Instantiate(Type wanted)
			{
				if (wanted == typeof(byte[]))
				{
					return data;
				}
				if (type == AssetType.Texture && IsPicture(data))
				{
					Image image = new Image(data);
					if (wanted == typeof(Image))
					{
						return image;
					}
					Texture2D texture = image.CreateTexture(linear, mipmaps);
					texture.name = name;
					return texture;
				}
				using (MemoryStream stream = new MemoryStream(data, false))
				{
					object obj = PackageDeserializer.Deserialize(m_Package, stream);
					if (obj is UnityEngine.Object engineObject)
					{
						engineObject.name = name;
					}
					return obj;
				}
			}

			private static bool IsPicture(byte[] bytes)
			{
				return Image.DetectFormat(bytes) != Image.BufferFileFormat.Unknown;
			}

			public override string ToString()
			{
				return fullName;
			}
		}

		private const int kFormatVersion = 1;

		private static readonly byte[] kMagic = Encoding.ASCII.GetBytes("CPKG");

		private readonly List<Asset> m_Assets = new List<Asset>();

		public string packageName { get; set; }

		public string packageAuthor { get; set; }

		public string packageMainAsset { get; set; }

		public int packageVersion { get; set; }

		public string packagePath { get; private set; }

		public bool isWorkshop { get; private set; }

		public Package(string name)
		{
			packageName = name;
			packageAuthor = string.Empty;
			PackageManager.Add(this);
		}

		// Opens the package file at path under the given name (a workshop item's id when isWorkshop).
		public Package(string name, string path, bool isWorkshop)
		{
			packageName = name;
			this.isWorkshop = isWorkshop;
			Load(path);
			packageName = name;
			PackageManager.Add(this);
		}

		private Package()
		{
		}

		internal static Package Open(string path)
		{
			Package package = new Package();
			package.Load(path);
			return package;
		}

		public PublishedFileId GetPublishedFileID()
		{
			if (ulong.TryParse(packageName, out ulong id))
			{
				return new PublishedFileId(id);
			}
			return PublishedFileId.invalid;
		}

		public Asset Find(string assetName)
		{
			lock (m_Assets)
			{
				foreach (Asset asset in m_Assets)
				{
					if (asset.name == assetName)
					{
						return asset;
					}
				}
			}
			return null;
		}

		public Asset[] FilterAssets(params AssetType[] types)
		{
			List<Asset> list = new List<Asset>();
			lock (m_Assets)
			{
				foreach (Asset asset in m_Assets)
				{
					if (Array.IndexOf(types, asset.type) >= 0)
					{
						list.Add(asset);
					}
				}
			}
			return list.ToArray();
		}

		public Asset AddAsset(Asset asset)
		{
			return Add(asset, false);
		}

		public Asset AddFileAsset(string name, string path)
		{
			return AddFileAsset(name, path, AssetType.Data);
		}

		public Asset AddFileAsset(string name, string path, AssetType type)
		{
			return AddAsset(new Asset(name, path, type, true));
		}

		public Asset AddFileAsset(string name, string path, AssetType type, bool enabled)
		{
			return AddAsset(new Asset(name, path, type, enabled));
		}

		// A picture, kept encoded in the given file format (PNG by default); linear and mipmaps say how its
		// texture is made again.
		public Asset AddAsset(string name, Image image, bool enabled = true, Image.BufferFileFormat format = Image.BufferFileFormat.PNG, bool linear = false, bool mipmaps = false)
		{
			Asset asset = new Asset(name, image.GetFormattedImage(format), AssetType.Texture, enabled);
			asset.linear = linear;
			asset.mipmaps = mipmaps;
			return Add(asset, false);
		}

		public Asset AddAsset(string name, Texture texture, bool enabled = true, Image.BufferFileFormat format = Image.BufferFileFormat.PNG, bool linear = false, bool mipmaps = false)
		{
			return AddAsset(name, new Image(texture), enabled, format, linear, mipmaps);
		}

		public Asset AddAsset(string name, Locale locale, bool enabled = true, bool atStart = false)
		{
			return Add(new Asset(name, PackageSerializer.Serialize(this, locale), AssetType.Locale, enabled), atStart);
		}

		public Asset AddAsset(string name, Mesh mesh, bool enabled = true, bool atStart = false)
		{
			return Add(new Asset(name, PackageSerializer.Serialize(this, mesh), AssetType.StaticMesh, enabled), atStart);
		}

		public Asset AddAsset(string name, Material material, bool enabled = true, bool atStart = false)
		{
			return Add(new Asset(name, PackageSerializer.Serialize(this, material), AssetType.Material, enabled), atStart);
		}

		public Asset AddAsset(string name, GameObject gameObject, bool enabled = true, bool atStart = false)
		{
			return Add(new Asset(name, PackageSerializer.Serialize(this, gameObject), AssetType.Object, enabled), atStart);
		}

		public Asset AddAsset(string name, object obj, AssetType type, bool atStart = false)
		{
			return Add(new Asset(name, PackageSerializer.Serialize(this, obj), type, true), atStart);
		}

		public Asset AddAsset(string name, object obj, bool enabled = true, bool atStart = false)
		{
			return Add(new Asset(name, PackageSerializer.Serialize(this, obj), AssetType.Object, enabled), atStart);
		}

		// An asset of the same name is replaced.
		private Asset Add(Asset asset, bool atStart)
		{
			lock (m_Assets)
			{
				int existing = m_Assets.FindIndex(a => a.name == asset.name);
				if (existing >= 0)
				{
					m_Assets.RemoveAt(existing);
				}
				asset.package = this;
				if (atStart)
				{
					m_Assets.Insert(0, asset);
				}
				else
				{
					m_Assets.Add(asset);
				}
			}
			return asset;
		}

		public void Save()
		{
			Save(packagePath);
		}

		// Saves in place; with reload the assets are read back from the new file.
		public void Save(bool reload)
		{
			Save(packagePath);
			if (reload)
			{
				Load(packagePath);
			}
		}

		public void Save(string path, bool reload)
		{
			Save(path);
			if (reload)
			{
				Load(packagePath);
			}
		}

		// The cloud is kept in the Cloud folder of the data root; name is the package's name there.
		public void SaveToCloud(string name, bool reload)
		{
			Save(Path.Combine(PackageManager.cloudPath, name), reload);
		}

		// Writes a copy of the package under another name to path, this package staying as it is.
		public void Deploy(string name, string path, bool overwrite)
		{
			if (!overwrite && File.Exists(path))
			{
				throw new IOException("'" + path + "' exists");
			}
			Package copy = new Package();
			copy.packageName = name;
			copy.packageAuthor = packageAuthor;
			copy.packageMainAsset = packageMainAsset;
			copy.packageVersion = packageVersion;
			lock (m_Assets)
			{
				foreach (Asset asset in m_Assets)
				{
					copy.Add(new Asset(asset.name, asset.data, asset.type, true) { flags = asset.flags }, false);
				}
			}
			copy.Write(path);
		}

		// The assets' data is read before the file is written, as it may be the file they come from.
		public void Save(string path)
		{
			lock (m_Assets)
			{
				foreach (Asset asset in m_Assets)
				{
					asset.Cache();
				}
			}
			long[] offsets;
			Asset[] assets = Write(path, out offsets);
			packagePath = Path.GetFullPath(path);
			for (int i = 0; i < assets.Length; i++)
			{
				assets[i].Relocate(offsets[i]);
			}
			PackageManager.Add(this);
			PackageManager.PackagesChangedOnMainThread();
		}

		private void Write(string path)
		{
			Write(path, out long[] offsets);
		}

		private Asset[] Write(string path, out long[] offsets)
		{
			if (string.IsNullOrEmpty(path))
			{
				throw new InvalidOperationException("Package '" + packageName + "' has no path to save to");
			}
			Asset[] assets;
			byte[][] blobs;
			lock (m_Assets)
			{
				assets = m_Assets.ToArray();
			}
			blobs = new byte[assets.Length][];
			for (int i = 0; i < assets.Length; i++)
			{
				blobs[i] = assets[i].data;
			}
			string directory = Path.GetDirectoryName(Path.GetFullPath(path));
			Directory.CreateDirectory(directory);
			string temp = path + ".tmp";
			offsets = new long[assets.Length];
			using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
			using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8))
			{
				w.Write(kMagic);
				w.Write(kFormatVersion);
				w.Write(packageName ?? string.Empty);
				w.Write(packageAuthor ?? string.Empty);
				w.Write(packageMainAsset ?? string.Empty);
				w.Write(packageVersion);
				w.Write(assets.Length);
				for (int i = 0; i < assets.Length; i++)
				{
					w.Write(assets[i].name);
					w.Write((int)assets[i].type);
					w.Write(assets[i].checksum);
					w.Write(assets[i].flags);
					w.Write((long)blobs[i].Length);
				}
				for (int i = 0; i < assets.Length; i++)
				{
					offsets[i] = stream.Position;
					w.Write(blobs[i]);
				}
			}
			File.Move(temp, path, true);
			return assets;
		}

		private void Load(string path)
		{
			List<Asset> assets = new List<Asset>();
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			using (BinaryReader r = new BinaryReader(stream, Encoding.UTF8))
			{
				byte[] magic = r.ReadBytes(kMagic.Length);
				if (magic.Length != kMagic.Length || Encoding.ASCII.GetString(magic) != "CPKG")
				{
					throw new InvalidDataException("'" + path + "' is not a package file");
				}
				int format = r.ReadInt32();
				if (format > kFormatVersion)
				{
					throw new InvalidDataException("Package '" + path + "' has a newer format (" + format + ")");
				}
				packageName = r.ReadString();
				packageAuthor = r.ReadString();
				string main = r.ReadString();
				packageMainAsset = (main.Length == 0) ? null : main;
				packageVersion = r.ReadInt32();
				int count = r.ReadInt32();
				string[] names = new string[count];
				AssetType[] types = new AssetType[count];
				string[] checksums = new string[count];
				byte[] flags = new byte[count];
				long[] sizes = new long[count];
				for (int i = 0; i < count; i++)
				{
					names[i] = r.ReadString();
					types[i] = (AssetType)r.ReadInt32();
					checksums[i] = r.ReadString();
					flags[i] = r.ReadByte();
					sizes[i] = r.ReadInt64();
				}
				long offset = stream.Position;
				packagePath = Path.GetFullPath(path);
				for (int i = 0; i < count; i++)
				{
					assets.Add(new Asset(this, names[i], types[i], checksums[i], flags[i], offset, sizes[i]));
					offset += sizes[i];
				}
			}
			lock (m_Assets)
			{
				m_Assets.Clear();
				m_Assets.AddRange(assets);
			}
		}

		public override string ToString()
		{
			return packageName;
		}
	}
}
