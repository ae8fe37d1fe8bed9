/*
 * Enables one of the ToolBase components on its game object at a time, and tracks whether the
 * mouse is off-screen or over the UI. It swaps in the active tool's cursor every late update and
 * takes screenshots on key presses. It keeps a 64×64 brush alpha grid and draws the brush as an
 * overlay. Collision results are bit sets of segment and building indices: tools fill the working
 * arrays between BeginColliding and EndColliding, and the outermost EndColliding copies them to
 * the published arrays that the render methods read. In asset editor mode, a change of the edited
 * prefab swaps its decorations through simulation actions and rereads its mesh for
 * RaycastEditObject.
 */
using System;
using System.IO;
using System.Collections;

using ColossalFramework;
using ColossalFramework.CustomAssets;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;

using UnityEngine;

using ICities;

public class ToolController : MonoBehaviour
{
	/// <summary>
	/// Flag set: Update tests it for the AssetEditor bit to decide whether edited-prefab changes
	/// are handled.
	/// </summary>
	public ItemClass.Availability m_mode = ItemClass.Availability.Game;
	public PrefabInfo m_editPrefabInfo;
	public Material m_brushMaterial;
	public Texture2D[] m_brushes;
	public Color m_validColor = new Color(1f, 1f, 1f, 0.5f);
	public Color m_warningColor = new Color(1.0f, 1.0f, 0.1875f, 0.75f);
	public Color m_errorColor = new Color(1.0f, 0.25f, 0.1875f, 0.75f);
	public Color m_validColorInfo = new Color(0f, 0f, 0f, 0.5f);
	public Color m_warningColorInfo = new Color(1.0f, 1.0f, 0.1875f, 0.75f);
	public Color m_errorColorInfo = new Color(1.0f, 0.25f, 0.1875f, 0.75f);
	/// <summary>
	/// Any inspector value is overwritten in Awake.
	/// </summary>
	public bool m_enableDevUI;

	SavedInputKey m_Screenshot = new SavedInputKey(Settings.screenshot, Settings.inputSettingsFile, DefaultSettings.screenshot, true);
	SavedInputKey m_HiresScreenshot = new SavedInputKey(Settings.hiresScreenshot, Settings.inputSettingsFile, DefaultSettings.hiresScreenshot, true);
	[NonSerialized]
	public SavedFloat m_MouseLightIntensity = new SavedFloat(Settings.mouseLightIntensity, Settings.gameSettingsFile, DefaultSettings.mouseLightIntensity, true);

	public delegate void EditPrefabChanged(PrefabInfo info);
	/// <summary>
	/// Raised from ChangeEditPrefab with the new edited prefab, which may be null.
	/// </summary>
	public event EditPrefabChanged eventEditPrefabChanged;

	public ToolBase[] Tools
	{
		get { return m_tools; }
	}

	public ToolBase CurrentTool
	{
		get
		{
			return m_currentTool;
		}
		set
		{
			// Assigning the tool that is already current does nothing, so that tool is not
			// disabled and re-enabled.
			if (value != m_currentTool)
			{
				SetTool(value);
			}
		}
	}

	/// <summary>
	/// Non-null only while SetTool runs, e.g. inside the outgoing tool's disable callback, where it
	/// holds the incoming tool.
	/// </summary>
	public ToolBase NextTool
	{
		get
		{
			return m_nextTool;
		}
	}

	public bool IsInsideUI
	{
		get
		{
			return m_isInsideUI;
		}
	}

	public bool HasInputFocus
	{
		get
		{
			return m_hasInputFocus;
		}
	}

	public CursorInfo ToolCursor
	{
		get
		{
			return m_toolCursor;
		}
		set
		{
			m_toolCursor = value;
		}
	}

    /// <summary>
    /// Falls back to a Screenshots folder under the local application data path. The directory is
    /// created on every read, so callers can write to it at once.
    /// </summary>
    public string screenShotPath
    {
        get
        {
            if (string.IsNullOrEmpty(m_ScreenshotPath))
                m_ScreenshotPath= Path.Combine(DataLocation.localApplicationData, "Screenshots");
            
			Directory.CreateDirectory(m_ScreenshotPath);
			return m_ScreenshotPath;
		}
    }

	/// <summary>
	/// Brush data is 64×64 = 4096 alphas. The collision sets hold 576×64 = 36864 segment bits and
	/// 768×64 = 49152 building bits. DefaultTool is made current before the controller is handed to
	/// ToolManager.
	/// </summary>
	void Awake()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("ToolController");
		m_brushData = new float[4096];
		m_tools = GetComponents<ToolBase>();
		m_brushMaterial2 = new Material(m_brushMaterial);
		ID_BrushTex = Shader.PropertyToID("_BrushTex");
		ID_BrushWS = Shader.PropertyToID("_BrushWS");
		m_collidingSegments1 = new ulong[576];
		m_collidingSegments2 = new ulong[576];
		m_collidingBuildings1 = new ulong[768];
		m_collidingBuildings2 = new ulong[768];
		m_collidingDepth = 0;
		CurrentTool = GetComponent<DefaultTool>();
		Singleton<ToolManager>.instance.InitializeProperties(this);
		UIView.PopAllModal();
		m_enableDevUI = Application.isEditor;
		// The developer UI is allowed in the editor, when a file named "dev" exists in the working
		// directory, or when the --enable-dev-ui argument is given.
		if (!m_enableDevUI)
		{
			if (File.Exists("dev"))
			{
				m_enableDevUI = true;
			}
			string[] args = CommandLine.arguments;
			if (args != null)
			{
				for (int i = 0; i < args.Length; i++)
				{
					if (args[i] == "--enable-dev-ui")
					{
						m_enableDevUI = true;
						break;
					}
				}
			}
		}
		// Unsubscribed in OnDestroy, so a destroyed controller is not called on the next level
		// load.
		Singleton<LoadingManager>.instance.m_levelPreLoaded += ResetTool;
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
	}

	void OnDestroy()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("ToolController");
		Singleton<ToolManager>.instance.DestroyProperties(this);
		if (m_brushMaterial2 != null)
		{
			UnityEngine.Object.Destroy(m_brushMaterial2);
			m_brushMaterial2 = null;
		}
		m_prevPrefabInfo = null;
		// Gives the cursor back to the UI's active cursor, or to the system default, the same way
		// LateUpdate does when the tool cursor is hidden.
		if (m_wasToolCursor != null)
		{
			if (UIView.activeCursor != null)
			{
				Cursor.SetCursor(UIView.activeCursor.m_texture, UIView.activeCursor.m_hotspot, CursorMode.Auto);
			}
			else
			{
				Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
			}
			m_wasToolCursor = null;
		}
		Singleton<LoadingManager>.instance.m_levelPreLoaded -= ResetTool;
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
	}

	void ResetTool()
	{
		ToolsModifierControl.SetTool<DefaultTool>();
	}

	void OnGUI()
	{
		// Only one shot per event: the normal key is checked first, at super size 1. The hi-res
		// key renders at four times the screen resolution.
		if (m_Screenshot.IsPressed(Event.current))
			Application.CaptureScreenshot(PathUtils.MakeUniquePath(Path.Combine(screenShotPath, "Screenshot.png")), 1);
		else if (m_HiresScreenshot.IsPressed(Event.current))
			Application.CaptureScreenshot(PathUtils.MakeUniquePath(Path.Combine(screenShotPath, "HiresScreenshot.png")), 4);
	}

	void Update()
	{
		if (m_enableDevUI)
		{
			if (Input.GetKeyDown(KeyCode.Tab))
			{
				// The first Tab press creates the developer UI; later presses toggle it on and
				// off.
				if (m_developerUI == null)
				{
					m_developerUI = gameObject.AddComponent<DeveloperUI>();
				}
				else if (m_developerUI.enabled)
				{
					m_developerUI.enabled = false;
				}
				else
				{
					m_developerUI.enabled = true;
				}
			}
			if (m_developerUI != null)
			{
				m_developerUI.UpdateTimeHack();
			}
		}
		var mouse = Input.mousePosition;
		// Positions outside the screen rectangle count as inside the UI, so tools ignore the mouse
		// when it leaves the window.
		m_isInsideUI = mouse.x < 0 || mouse.x > Screen.width || mouse.y < 0 || mouse.y > Screen.height || UIView.IsInsideUI();
		m_hasInputFocus = UIView.HasInputFocus();

		if ((m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
		{
			// ChangeEditPrefab updates m_prevPrefabInfo before its first yield, so one coroutine
			// starts per change rather than one per frame.
			if (Singleton<LoadingManager>.instance.m_loadingComplete && m_editPrefabInfo != m_prevPrefabInfo)
			{
				StartCoroutine(ChangeEditPrefab());
			}
		}
	}

	/// <summary>
	/// Order matters: the old decorations are removed, listeners are told, the new decorations are
	/// queued, and the mesh is cached for raycasts before the default tool is restored.
	/// </summary>
	IEnumerator ChangeEditPrefab()
	{
		var prev = m_prevPrefabInfo;
		m_prevPrefabInfo = m_editPrefabInfo;

		if (prev != null)
		{
			// When the previous prefab is a NetInfo, the coroutine yields on the queued removal
			// before going on. For other types the removal is only queued.
			if (prev is NetInfo)
			{
				yield return Singleton<SimulationManager>.instance.AddAction(RemoveDecorations());
			}
			else
			{
				Singleton<SimulationManager>.instance.AddAction(RemoveDecorations());
			}
		}

		if (eventEditPrefabChanged != null)
		{
			eventEditPrefabChanged(m_editPrefabInfo);
		}

		if (m_editPrefabInfo != null)
		{
			Singleton<SimulationManager>.instance.AddAction(LoadDecorations());
		}

		ReadPrefabMesh();

		ResetTool();
	}

	void LateUpdate()
	{
		// The tool cursor is dropped while over the UI, with no tool cursor, or during loading.
		// m_wasToolCursor makes the restore happen once rather than every frame.
		if ((m_isInsideUI || m_toolCursor == null || Singleton<LoadingManager>.instance.m_currentlyLoading))
		{
			if (m_wasToolCursor != null)
			{
				if (UIView.activeCursor != null)
				{
					Cursor.SetCursor(UIView.activeCursor.m_texture, UIView.activeCursor.m_hotspot, CursorMode.Auto);
				}
				else
				{
					Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
				}
				m_wasToolCursor = null;
			}
		}
		else if (m_wasToolCursor != m_toolCursor || UIView.activeCursor != null)
		{
			Cursor.SetCursor(m_toolCursor.m_texture, m_toolCursor.m_hotspot, CursorMode.Auto);
			m_wasToolCursor = m_toolCursor;
		}
	}

	/// <summary>
	/// Pixels are re-read only when the texture changes. Row i is texture y and column j is x, so
	/// pixel (x=3, y=1) lands at index 1*64+3 = 67. A null brush leaves the old data in place.
	/// </summary>
	public void SetBrush(Texture2D brush, Vector3 brushPosition, float brushSize)
	{
		if (m_brush != brush)
		{
			m_brush = brush;
			if (m_brush != null)
			{
				for (int i = 0; i < 64; i++)
				{
					for (int j = 0; j < 64; j++)
					{
						m_brushData[i * 64 + j] = m_brush.GetPixel(j, i).a;
					}
				}
			}
		}
		m_brushPosition = brushPosition;
		m_brushSize = brushSize;
	}

	public void RenderBrush(RenderManager.CameraInfo cameraInfo)
	{
		if (m_brush != null)
		{
			m_brushMaterial2.SetTexture(ID_BrushTex, m_brush);
			// xyz carries the brush centre and w its size.
			Vector4 value = m_brushPosition;
			value.w = m_brushSize;
			m_brushMaterial2.SetVector(ID_BrushWS, value);
			// The bounds are centred at height 512 with height 1224, so they span y from -100 to
			// 1124 around the brush.
			Vector3 position = new Vector3(m_brushPosition.x, 512f, m_brushPosition.z);
			Vector3 size = new Vector3(m_brushSize, 1224f, m_brushSize);
			Bounds bounds = new Bounds(position, size);
			Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
			Singleton<RenderManager>.instance.OverlayEffect.DrawEffect(cameraInfo, m_brushMaterial2, 0, bounds);
		}
	}

	/// <summary>
	/// The old tool is disabled before the new one is enabled.
	/// </summary>
	void SetTool(ToolBase tool)
	{
		m_nextTool = tool;
		if (m_currentTool != null)
		{
			m_currentTool.enabled = false;
		}
		m_currentTool = tool;
		m_nextTool = null;
		if (m_currentTool != null)
		{
			m_currentTool.enabled = true;
		}
	}

	/// <summary>
	/// Reads the published set. Word i, bit j is index i*64+j, e.g. word 2, bit 5 is index 133.
	/// Matching ignoreSegment or ignoreBuilding is skipped.
	/// </summary>
	public void RenderCollidingNotifications(RenderManager.CameraInfo cameraInfo, ushort ignoreSegment, ushort ignoreBuilding)
	{
		NetManager instance = Singleton<NetManager>.instance;
		int num = m_collidingSegments2.Length;
		for (int i = 0; i < num; i++)
		{
			ulong num2 = m_collidingSegments2[i];
			if (num2 != 0UL)
			{
				for (int j = 0; j < 64; j++)
				{
					if ((num2 & 1uL << j) != 0)
					{
						int num3 = i << 6 | j;
						if ((ushort)num3 != ignoreSegment)
						{
							NetTool.RenderBulldozeNotification(cameraInfo, ref instance.m_segments.m_buffer[num3]);
						}
					}
				}
			}
		}
		BuildingManager instance2 = Singleton<BuildingManager>.instance;
		num = m_collidingBuildings2.Length;
		for (int k = 0; k < num; k++)
		{
			ulong num4 = m_collidingBuildings2[k];
			if (num4 != 0UL)
			{
				for (int l = 0; l < 64; l++)
				{
					if ((num4 & 1uL << l) != 0)
					{
						int num5 = k << 6 | l;
						if ((ushort)num5 != ignoreBuilding)
						{
							BuildingTool.RenderBulldozeNotification(cameraInfo, ref instance2.m_buildings.m_buffer[num5]);
						}
					}
				}
			}
		}
	}

	public void RenderColliding(RenderManager.CameraInfo cameraInfo, Color importantSegmentColor, Color nonImportantSegmentColor, Color importantBuildingColor, Color nonImportantBuildingColor, ushort ignoreSegment, ushort ignoreBuilding)
	{
		NetManager instance = Singleton<NetManager>.instance;
		int num = m_collidingSegments2.Length;
		ushort num2 = 0;
		if (ignoreSegment != 0)
		{
			// When a segment is ignored, its secondary segment from DefaultTool is skipped as
			// well.
			num2 = DefaultTool.FindSecondarySegment(ignoreSegment);
		}
		for (int i = 0; i < num; i++)
		{
			ulong num3 = m_collidingSegments2[i];
			if (num3 != 0UL)
			{
				for (int j = 0; j < 64; j++)
				{
					if ((num3 & 1uL << j) != 0)
					{
						int num4 = i << 6 | j;
						if ((ushort)num4 != ignoreSegment && (ushort)num4 != num2)
						{
							NetTool.RenderOverlay(cameraInfo, ref instance.m_segments.m_buffer[num4], importantSegmentColor, nonImportantSegmentColor);
						}
					}
				}
			}
		}
		BuildingManager instance2 = Singleton<BuildingManager>.instance;
		num = m_collidingBuildings2.Length;
		for (int k = 0; k < num; k++)
		{
			ulong num5 = m_collidingBuildings2[k];
			if (num5 != 0UL)
			{
				for (int l = 0; l < 64; l++)
				{
					if ((num5 & 1uL << l) != 0)
					{
						int num6 = k << 6 | l;
						if ((ushort)num6 != ignoreBuilding)
						{
							BuildingTool.RenderOverlay(cameraInfo, ref instance2.m_buildings.m_buffer[num6], importantBuildingColor, nonImportantBuildingColor);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Caches the edited prefab's mesh for RaycastEditObject, or clears it when nothing is edited.
	/// </summary>
	public void ReadPrefabMesh()
	{
		PrefabInfo info = m_editPrefabInfo;

		if (info != null)
		{
			info.ReadMesh(out m_prefabVertices, out m_prefabTriangles);
		}
		else
		{
			m_prefabVertices = null;
			m_prefabTriangles = null;
		}
	}

	public IEnumerator RemoveDecorations()
	{
		// Flags heights, surface and zones in the square from -500 to 500 for update before the
		// decorations are cleared.
		TerrainModify.UpdateArea(-500f, -500f, 500f, 500f, true, true, true);
		BuildingDecoration.ClearDecorations();
		yield return 0;
	}

	/// <summary>
	/// Reads the edited prefab through ToolManager's properties rather than this instance.
	/// </summary>
	public IEnumerator LoadDecorations()
	{
		PrefabInfo info = Singleton<ToolManager>.instance.m_properties.m_editPrefabInfo;
		if (info != null)
		{
			TerrainModify.UpdateArea(-500f, -500f, 500f, 500f, true, true, true);
			info.LoadDecorations();
		}
		yield return 0;
	}

	public IEnumerator SaveDecorations()
	{
		PrefabInfo info = Singleton<ToolManager>.instance.m_properties.m_editPrefabInfo;
		if (info != null)
		{
			BuildingInfo buildingInfo = info as BuildingInfo;
			if (buildingInfo != null)
			{
				// Merges the path lists: old paths whose net is not available in the asset editor
				// are kept, and saved paths whose net is are appended. With old [A game-only, B
				// editor] and saved [C editor, D game-only], the result is [A, C]. If either list
				// is null, the saved paths stay as they are.
				BuildingInfo.PathInfo[] paths = buildingInfo.m_paths;
				info.SaveDecorations();
				BuildingInfo.PathInfo[] paths2 = buildingInfo.m_paths;
				if (paths != null && paths2 != null)
				{
					FastList<BuildingInfo.PathInfo> fastList = new FastList<BuildingInfo.PathInfo>();
					for (int i = 0; i < paths.Length; i++)
					{
						if ((paths[i].m_netInfo.m_availableIn & ItemClass.Availability.AssetEditor) == ItemClass.Availability.None)
						{
							fastList.Add(paths[i]);
						}
					}
					for (int j = 0; j < paths2.Length; j++)
					{
						if ((paths2[j].m_netInfo.m_availableIn & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
						{
							fastList.Add(paths2[j]);
						}
					}
					buildingInfo.m_paths = fastList.ToArray();
				}
			}
			else
			{
				info.SaveDecorations();
			}
		}
		yield return 0;
	}

	public float[] BrushData
	{
		get
		{
			return m_brushData;
		}
	}

	/// <summary>
	/// Calls nest: only the outermost call clears the working sets, and each call must be matched
	/// by EndColliding.
	/// </summary>
	public void BeginColliding(out ulong[] collidingSegments, out ulong[] collidingBuildings)
	{
		if (m_collidingDepth++ == 0)
		{
			ResetColliding();
		}
		collidingSegments = m_collidingSegments1;
		collidingBuildings = m_collidingBuildings1;
	}

	public void ResetColliding()
	{
		int num = m_collidingSegments1.Length;
		for (int i = 0; i < num; i++)
		{
			m_collidingSegments1[i] = 0;
		}
		num = m_collidingBuildings1.Length;
		for (int j = 0; j < num; j++)
		{
			m_collidingBuildings1[j] = 0;
		}
	}

	/// <summary>
	/// Only the outermost EndColliding publishes, so render methods never read a set that is still
	/// being filled. The published arrays also change in ClearColliding.
	/// </summary>
	public void EndColliding()
	{
		if (--m_collidingDepth == 0)
		{
			int num = m_collidingSegments1.Length;
			for (int i = 0; i < num; i++)
			{
				m_collidingSegments2[i] = m_collidingSegments1[i];
			}
			num = m_collidingBuildings1.Length;
			for (int j = 0; j < num; j++)
			{
				m_collidingBuildings2[j] = m_collidingBuildings1[j];
			}
		}
	}

	/// <summary>
	/// Clears the working and published sets alike. One length serves both arrays of each pair
	/// because they are allocated with equal sizes.
	/// </summary>
	public void ClearColliding()
	{
		int num = m_collidingSegments1.Length;
		for (int i = 0; i < num; i++)
		{
			m_collidingSegments1[i] = 0;
			m_collidingSegments2[i] = 0;
		}
		num = m_collidingBuildings1.Length;
		for (int j = 0; j < num; j++)
		{
			m_collidingBuildings1[j] = 0;
			m_collidingBuildings2[j] = 0;
		}
	}

	/// <summary>
	/// The ray is lowered by 60 to test the cached mesh, and the hit is raised by 60 again. A
	/// parameter of 2 marks no hit; the smallest reported t wins. Triangles with an out-of-range
	/// vertex index are skipped.
	/// </summary>
	public bool RaycastEditObject(Segment3 ray, out Vector3 hitPos)
	{
		Vector3[] prefabVertices = m_prefabVertices;
		int[] prefabTriangles = m_prefabTriangles;
		float p = 2f;
		Vector3 vector = new Vector3(0f, 60f, 0f);
		ray.a -= vector;
		ray.b -= vector;
		if (prefabVertices != null && prefabTriangles != null)
		{
			int num = prefabVertices.Length;
			int num2 = prefabTriangles.Length;
			for (int i = 0; i < num2; i += 3)
			{
				int num3 = prefabTriangles[i];
				int num4 = prefabTriangles[i + 1];
				int num5 = prefabTriangles[i + 2];
				if (Mathf.Max(num3, Mathf.Max(num4, num5)) < num)
				{
					float num6;
					float minY;
					float t;
					if (Triangle3.Intersect(prefabVertices[num3], prefabVertices[num4], prefabVertices[num5], ray.a, ray.b, out num6, out minY, out t) && t < p)
					{
						p = t;
					}
				}
			}
		}
		if (p != 2f)
		{
			hitPos = ray.Position(p) + vector;
			return true;
		}
		hitPos = Vector3.zero;
		return false;
	}
	ToolBase m_currentTool;

	ToolBase m_nextTool;

	Texture2D m_brush;
	Vector3 m_brushPosition;
	float m_brushSize;
	/// <summary>
	/// Brush alphas in row-major order, 64 per row.
	/// </summary>
	float[] m_brushData;

	/// <summary>
	/// The edited prefab last processed by ChangeEditPrefab. ToolManager.LateUpdateData also sets
	/// it after loading an asset.
	/// </summary>
	[NonSerialized]
	public PrefabInfo m_prevPrefabInfo;

	[NonSerialized]
	public Vector3[] m_prefabVertices;
	[NonSerialized]
	public int[] m_prefabTriangles;

	[NonSerialized]
	public DeveloperUI m_developerUI;

	[NonSerialized]
	public PrefabInfo m_templatePrefabInfo;
	[NonSerialized]
	public bool m_disablePropCollisions;

	ToolBase[] m_tools;

	/// <summary>
	/// Per-instance copy of m_brushMaterial, so setting the brush texture and vector does not touch
	/// the shared material. It is destroyed in OnDestroy.
	/// </summary>
	Material m_brushMaterial2;

	int ID_BrushTex;

	int ID_BrushWS;

	bool m_isInsideUI;

	bool m_hasInputFocus;

	/// <summary>
	/// Working segment set that tools fill between BeginColliding and EndColliding.
	/// </summary>
	ulong[] m_collidingSegments1;

	/// <summary>
	/// Published segment set read by the render methods.
	/// </summary>
	ulong[] m_collidingSegments2;

	ulong[] m_collidingBuildings1;

	ulong[] m_collidingBuildings2;

	/// <summary>
	/// Nesting depth of BeginColliding/EndColliding pairs.
	/// </summary>
	int m_collidingDepth;

	CursorInfo m_toolCursor;

	/// <summary>
	/// The cursor this controller last applied, or null after the UI or default cursor has been
	/// restored.
	/// </summary>
	CursorInfo m_wasToolCursor;

    string m_ScreenshotPath;
}
