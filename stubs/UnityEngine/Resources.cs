// Stand-in for the Unity engine: Resources (text assets read from the Resources folder beside the program),
// TextAsset, and WWW, which never reaches the network.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		private readonly byte[] m_bytes;

		internal TextAsset(byte[] bytes)
		{
			m_bytes = bytes;
		}

		public byte[] bytes { get { return (byte[])m_bytes.Clone(); } }
		public string text { get { return System.Text.Encoding.UTF8.GetString(m_bytes); } }
	}

	public static class Resources
	{
		private static readonly string[] s_textExtensions = { ".bytes", ".txt", ".json", ".xml", ".csv" };

		// A TextAsset from <dataPath>/Resources/<path>.<bytes|txt|json|xml|csv>; other asset types are not at hand.
		public static T Load<T>(string path) where T : Object
		{
			if (typeof(T) != typeof(TextAsset) && typeof(T) != typeof(Object))
				return null;
			foreach (string ext in s_textExtensions)
			{
				string file = Path.Combine(Application.dataPath, "Resources", path + ext);
				if (File.Exists(file))
					return (T)(Object)new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
			}
			return null;
		}

		// Every loaded object of the type, inactive ones included.
		public static T[] FindObjectsOfTypeAll<T>() where T : Object
		{
			List<T> list = new List<T>();
			foreach (Object o in Engine.FindObjects(typeof(T), true))
				list.Add((T)o);
			return list.ToArray();
		}
	}

	// Nothing calls out to the network: every request is done at once, with an error.
	public sealed class WWW : IDisposable
	{
		public WWW(string url)
		{
			this.url = url;
		}

		public string url { get; private set; }
		public bool isDone { get { return true; } }
		public string error { get { return "Cannot connect to destination host"; } }
		public byte[] bytes { get { return new byte[0]; } }
		public string text { get { return string.Empty; } }

		// There is no downloaded image: the texture is left as it is.
		public void LoadImageIntoTexture(Texture2D texture)
		{
		}

		public void Dispose()
		{
		}
	}
}
