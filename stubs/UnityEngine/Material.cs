// Stand-in for the Unity engine: Material, Shader and MaterialPropertyBlock, whose properties are kept by name
// (as property IDs) and read back; no shader is compiled or run.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Shader : Object
	{
		private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
		private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
		private static readonly HashSet<string> s_globalKeywords = new HashSet<string>();
		private static readonly PropertySet s_globals = new PropertySet();

		private Shader(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// Fixed at 2000 for every shader, whereas Unity reads it from the shader's Queue tag, so a
		/// transparent shader reports 3000 there.
		/// </summary>
		public int renderQueue { get { return 2000; } }

		// The shaders are not at hand, so every name finds its own (code-less) shader.
		public static Shader Find(string name)
		{
			if (name == null)
				return null;
			lock (s_shaders)
			{
				// Unity's Find gives null when no shader has the name; here each name gets a
				// shader, and a destroyed one is replaced by a new one.
				if (!s_shaders.TryGetValue(name, out Shader s) || s.m_destroyed)
					s_shaders[name] = s = new Shader(name);
				return s;
			}
		}

		public static int PropertyToID(string name)
		{
			lock (s_ids)
			{
				if (!s_ids.TryGetValue(name, out int id))
					s_ids[name] = id = s_ids.Count + 1;
				return id;
			}
		}

		internal static string IDToName(int id)
		{
			lock (s_ids)
			{
				foreach (KeyValuePair<string, int> p in s_ids)
				{
					if (p.Value == id)
						return p.Key;
				}
				return null;
			}
		}

		public static void EnableKeyword(string keyword) { lock (s_globalKeywords) s_globalKeywords.Add(keyword); }
		public static void DisableKeyword(string keyword) { lock (s_globalKeywords) s_globalKeywords.Remove(keyword); }

		public static void SetGlobalColor(string name, Color value) { s_globals.Set(PropertyToID(name), value); }
		public static void SetGlobalColor(int nameID, Color value) { s_globals.Set(nameID, value); }
		public static void SetGlobalVector(string name, Vector4 value) { s_globals.Set(PropertyToID(name), value); }
		public static void SetGlobalVector(int nameID, Vector4 value) { s_globals.Set(nameID, value); }
		public static void SetGlobalTexture(string name, Texture value) { s_globals.Set(PropertyToID(name), value); }
		public static void SetGlobalTexture(int nameID, Texture value) { s_globals.Set(nameID, value); }
	}

	// Property values by ID; colours and vectors read back through each other, as in the engine.
	internal sealed class PropertySet
	{
		private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

		internal void Set(int id, object value) { lock (m_values) m_values[id] = value; }
		internal bool Has(int id) { lock (m_values) return m_values.ContainsKey(id); }
		internal int[] ids { get { lock (m_values) return new List<int>(m_values.Keys).ToArray(); } }
		internal void Clear() { lock (m_values) m_values.Clear(); }
		internal void CopyFrom(PropertySet other)
		{
			lock (other.m_values)
			{
				foreach (KeyValuePair<int, object> p in other.m_values)
					Set(p.Key, p.Value);
			}
		}

		internal T Get<T>(int id)
		{
			object v;
			lock (m_values)
				m_values.TryGetValue(id, out v);
			if (v is T t)
				return t;
			if (typeof(T) == typeof(Color) && v is Vector4 vec)
				return (T)(object)(Color)vec;
			if (typeof(T) == typeof(Vector4) && v is Color col)
				return (T)(object)(Vector4)col;
			if (typeof(T) == typeof(float) && v is int i)
				return (T)(object)(float)i;
			return default(T);
		}
	}

	public class Material : Object
	{
		private static readonly int s_colorID = Shader.PropertyToID("_Color");
		private static readonly int s_mainTexID = Shader.PropertyToID("_MainTex");

		private PropertySet m_properties = new PropertySet();
		private HashSet<string> m_keywords = new HashSet<string>();
		private Shader m_shader;
		private int m_renderQueue = -1;

		public Material(Shader shader)
		{
			m_shader = shader;
			name = string.Empty;
		}
		public Material(Material source)
		{
			m_shader = source.m_shader;
			m_renderQueue = source.m_renderQueue;
			name = source.name;
			m_properties.CopyFrom(source.m_properties);
			m_keywords.UnionWith(source.m_keywords);
		}

		public Shader shader { get { return m_shader; } set { m_shader = value; } }
		// -1 means the shader's queue.
		public int renderQueue
		{
			get { return m_renderQueue >= 0 ? m_renderQueue : (m_shader != null ? m_shader.renderQueue : 2000); }
			set { m_renderQueue = value; }
		}
		public Color color { get { return GetColor(s_colorID); } set { SetColor(s_colorID, value); } }
		public Texture mainTexture { get { return GetTexture(s_mainTexID); } set { SetTexture(s_mainTexID, value); } }
		public string[] shaderKeywords
		{
			get
			{
				string[] k = new string[m_keywords.Count];
				m_keywords.CopyTo(k);
				return k;
			}
			set
			{
				m_keywords.Clear();
				if (value != null)
					m_keywords.UnionWith(value);
			}
		}

		public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
		public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }

		// A property the material holds a value for.
		public bool HasProperty(string propertyName) { return m_properties.Has(Shader.PropertyToID(propertyName)); }
		/// <summary>
		/// Unity answers from the properties the shader declares, so a property that was never set
		/// still counts there; here a property counts only once a value is set on this material.
		/// </summary>
		public bool HasProperty(int nameID) { return m_properties.Has(nameID); }

		public void SetFloat(string name, float value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetFloat(int nameID, float value) { m_properties.Set(nameID, value); }
		public float GetFloat(string name) { return m_properties.Get<float>(Shader.PropertyToID(name)); }
		public float GetFloat(int nameID) { return m_properties.Get<float>(nameID); }
		public void SetInt(string name, int value) { m_properties.Set(Shader.PropertyToID(name), (float)value); }
		public void SetInt(int nameID, int value) { m_properties.Set(nameID, (float)value); }
		public void SetColor(string name, Color value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetColor(int nameID, Color value) { m_properties.Set(nameID, value); }
		public Color GetColor(string name) { return m_properties.Get<Color>(Shader.PropertyToID(name)); }
		public Color GetColor(int nameID) { return m_properties.Get<Color>(nameID); }
		public void SetVector(string name, Vector4 value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetVector(int nameID, Vector4 value) { m_properties.Set(nameID, value); }
		public Vector4 GetVector(string name) { return m_properties.Get<Vector4>(Shader.PropertyToID(name)); }
		public Vector4 GetVector(int nameID) { return m_properties.Get<Vector4>(nameID); }
		public void SetMatrix(string name, Matrix4x4 value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetMatrix(int nameID, Matrix4x4 value) { m_properties.Set(nameID, value); }
		public void SetTexture(string name, Texture value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetTexture(int nameID, Texture value) { m_properties.Set(nameID, value); }
		public Texture GetTexture(string name) { return m_properties.Get<Texture>(Shader.PropertyToID(name)); }
		public Texture GetTexture(int nameID) { return m_properties.Get<Texture>(nameID); }
		/// <summary>
		/// The offset is kept under its own name here, whereas Unity writes it into the z and w of
		/// the texture's name_ST vector, so GetVector of name_ST does not see it in this stub.
		/// </summary>
		public void SetTextureOffset(string name, Vector2 value) { m_properties.Set(Shader.PropertyToID(name + "_ST_Offset"), value); }

		// The shader's tags are not at hand: every tag reads as defaultValue.
		public string GetTag(string tag, bool searchFallbacks) { return GetTag(tag, searchFallbacks, string.Empty); }
		public string GetTag(string tag, bool searchFallbacks, string defaultValue) { return defaultValue; }

		// Activates a pass for immediate drawing; nothing is drawn here.
		public bool SetPass(int pass) { return true; }

		// Every property the material holds, by name, and one set back by name: not the engine's, for the framework's
		// packages, which keep them all.
		public Dictionary<string, object> GetProperties()
		{
			Dictionary<string, object> properties = new Dictionary<string, object>();
			foreach (int id in m_properties.ids)
				properties[Shader.IDToName(id)] = m_properties.Get<object>(id);
			return properties;
		}
		public void SetProperty(string name, object value) { m_properties.Set(Shader.PropertyToID(name), value); }

		public void CopyPropertiesFromMaterial(Material mat)
		{
			m_properties.CopyFrom(mat.m_properties);
			m_keywords.UnionWith(mat.m_keywords);
		}

		internal override Object Clone()
		{
			Material copy = (Material)base.Clone();
			copy.m_properties = new PropertySet();
			copy.m_properties.CopyFrom(m_properties);
			copy.m_keywords = new HashSet<string>(m_keywords);
			return copy;
		}
	}

	public sealed class MaterialPropertyBlock
	{
		private readonly PropertySet m_properties = new PropertySet();

		public void Clear() { m_properties.Clear(); }
		public void SetFloat(string name, float value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetFloat(int nameID, float value) { m_properties.Set(nameID, value); }
		public void SetColor(string name, Color value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetColor(int nameID, Color value) { m_properties.Set(nameID, value); }
		public void SetVector(string name, Vector4 value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetVector(int nameID, Vector4 value) { m_properties.Set(nameID, value); }
		public void SetTexture(string name, Texture value) { m_properties.Set(Shader.PropertyToID(name), value); }
		public void SetTexture(int nameID, Texture value) { m_properties.Set(nameID, value); }
		public void SetVectorArray(int nameID, Vector4[] values) { m_properties.Set(nameID, (Vector4[])values.Clone()); }
		public void SetVectorArray(string name, Vector4[] values) { m_properties.Set(Shader.PropertyToID(name), (Vector4[])values.Clone()); }
		public void SetMatrixArray(int nameID, Matrix4x4[] values) { m_properties.Set(nameID, (Matrix4x4[])values.Clone()); }
	}
}
