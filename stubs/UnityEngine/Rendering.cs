// Stand-in for the Unity engine: renderers, cameras, lights and the drawing calls. Nothing is drawn; they hold
// the values set on them, and a camera's projection maths (rays, screen points) is real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Skybox = 1,
		Color = 2,
		SolidColor = 2,
		Depth = 3,
		Nothing = 4
	}

	public enum RenderingPath
	{
		UsePlayerSettings = -1,
		VertexLit = 0,
		Forward = 1,
		DeferredLighting = 2,
		DeferredShading = 3
	}

	[Flags]
	public enum DepthTextureMode
	{
		None = 0,
		Depth = 1,
		DepthNormals = 2
	}

	public enum LightType
	{
		Spot,
		Directional,
		Point,
		Area
	}

	public enum LightShadows
	{
		None,
		Hard,
		Soft
	}

	public class Renderer : Component
	{
		[SerializeField]
		private Material[] m_sharedMaterials = new Material[0];

		public bool enabled { get; set; } = true;
		public Material sharedMaterial
		{
			get { return m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null; }
			set
			{
				if (m_sharedMaterials.Length == 0)
					m_sharedMaterials = new Material[1];
				m_sharedMaterials[0] = value;
			}
		}
		public Material[] sharedMaterials
		{
			get { return (Material[])m_sharedMaterials.Clone(); }
			set { m_sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; }
		}
		// The first access gives this renderer its own copies of the shared materials, as in the engine.
		public Material material
		{
			get
			{
				MakeInstances();
				return sharedMaterial;
			}
			set { sharedMaterial = value; }
		}
		public Material[] materials
		{
			get
			{
				MakeInstances();
				return sharedMaterials;
			}
			set { sharedMaterials = value; }
		}

		private bool m_instanced;

		private void MakeInstances()
		{
			// Instances are made once per renderer, so a material set through sharedMaterial or
			// sharedMaterials afterwards is handed out by material itself, not copied. Unity
			// copies again any material this renderer does not already own.
			if (m_instanced)
				return;
			m_instanced = true;
			for (int i = 0; i < m_sharedMaterials.Length; i++)
			{
				Material m = m_sharedMaterials[i];
				if (m != null)
					m_sharedMaterials[i] = new Material(m) { name = m.name + " (Instance)" };
			}
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
		public Transform[] bones { get; set; } = new Transform[0];
		public Bounds localBounds { get; set; }
	}

	public sealed class Camera : Behaviour
	{
		private static readonly List<Camera> s_cameras = new List<Camera>();
		private float m_aspect = -1f;

		public Camera()
		{
			lock (s_cameras)
			{
				s_cameras.RemoveAll(c => c.m_destroyed);
				s_cameras.Add(this);
			}
		}

		// The first enabled, active camera tagged "MainCamera".
		public static Camera main
		{
			get
			{
				lock (s_cameras)
				{
					foreach (Camera c in s_cameras)
					{
						if (!c.m_destroyed && c.isActiveAndEnabled && c.tag == "MainCamera")
							return c;
					}
				}
				return null;
			}
		}
		// The camera rendering now: none, since nothing renders.
		public static Camera current { get { return null; } }

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public int eventMask { get; set; } = -1;
		public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public DepthTextureMode depthTextureMode { get; set; }
		public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
		public bool useOcclusionCulling { get; set; } = true;
		public RenderTexture targetTexture { get; set; }
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		/// <summary>
		/// Always zero here, unlike Unity, where it gives the camera's world-space speed as it
		/// moves.
		/// </summary>
		public Vector3 velocity { get { return Vector3.zero; } }

		private float TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
		private float TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
		public Rect pixelRect
		{
			get
			{
				Rect r = rect;
				return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight);
			}
			set { rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight); }
		}
		public int pixelWidth { get { return (int)pixelRect.width; } }
		public int pixelHeight { get { return (int)pixelRect.height; } }
		public float aspect
		{
			get
			{
				if (m_aspect > 0f)
					return m_aspect;
				Rect r = pixelRect;
				return r.height > 0f ? r.width / r.height : 1f;
			}
			set { m_aspect = value; }
		}
		public void ResetAspect() { m_aspect = -1f; }

		// Draws the scene into the target: nothing is drawn here.
		public void Render()
		{
		}

		// Half the view's size at distance 1 (perspective) or half its size (orthographic).
		private Vector2 HalfExtent()
		{
			float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			return new Vector2(h * aspect, h);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Transform t = transform;
			Vector3 c = Quaternion.Inverse(t.rotation) * (position - t.position);
			Vector2 e = HalfExtent();
			float d = orthographic ? 1f : c.z;
			Rect r = pixelRect;
			return new Vector3(r.x + (c.x / (d * e.x) + 1f) * 0.5f * r.width, r.y + (c.y / (d * e.y) + 1f) * 0.5f * r.height, c.z);
		}

		// The ray from the near plane through the screen point.
		public Ray ScreenPointToRay(Vector3 position)
		{
			Transform t = transform;
			Rect r = pixelRect;
			float nx = (position.x - r.x) / r.width * 2f - 1f;
			float ny = (position.y - r.y) / r.height * 2f - 1f;
			Vector2 e = HalfExtent();
			Quaternion rot = t.rotation;
			if (orthographic)
				return new Ray(t.position + rot * new Vector3(nx * e.x, ny * e.y, nearClipPlane), rot * Vector3.forward);
			Vector3 dir = new Vector3(nx * e.x, ny * e.y, 1f);
			return new Ray(t.position + rot * (dir * nearClipPlane), rot * dir);
		}
	}

	public sealed class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public LightShadows shadows { get; set; }
		public float shadowStrength { get; set; } = 1f;
		public float shadowBias { get; set; } = 0.05f;
	}

	// Drawing calls: nothing is drawn.
	public static class Graphics
	{
		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true)
		{
		}
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true)
		{
		}
		public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix)
		{
		}
		public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation)
		{
		}
		public static void Blit(Texture source, RenderTexture dest)
		{
		}
		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
		{
		}
		public static void ExecuteCommandBuffer(CommandBuffer buffer)
		{
		}
	}

	// Immediate-mode drawing: nothing is drawn.
	public static class GL
	{
		public const int QUADS = 7;

		public static void PushMatrix()
		{
		}
		public static void PopMatrix()
		{
		}
		public static void LoadOrtho()
		{
		}
		public static void Begin(int mode)
		{
		}
		public static void End()
		{
		}
		public static void Vertex3(float x, float y, float z)
		{
		}
		public static void MultiTexCoord2(int unit, float x, float y)
		{
		}
	}

	public static class QualitySettings
	{
		private static readonly string[] s_names = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };

		public static string[] names { get { return (string[])s_names.Clone(); } }
		public static int vSyncCount { get; set; } = 1;
		public static float shadowDistance { get; set; } = 150f;
		public static int shadowCascades { get; set; } = 4;
		public static void SetQualityLevel(int index, bool applyExpensiveChanges)
		{
			s_level = Mathf.Clamp(index, 0, s_names.Length - 1);
		}
		public static void SetQualityLevel(int index) { SetQualityLevel(index, true); }

		private static int s_level = s_names.Length - 1;
	}

	public static class RenderSettings
	{
		public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
		public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
		public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
		public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
		public static Material skybox { get; set; }
	}
}

namespace UnityEngine.Rendering
{
	public enum AmbientMode
	{
		Skybox = 0,
		Trilight = 1,
		Flat = 3,
		Custom = 4
	}

	// A list of rendering commands: it keeps its name; nothing is recorded or run.
	public class CommandBuffer
	{
		public string name { get; set; } = string.Empty;
		public void Clear()
		{
		}
	}
}
