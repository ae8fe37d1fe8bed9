/*
 * Keeps two 512 by 512 grids over the map, one for districts and one for park and industry areas.
 * Each cell stores four area ids with alpha shares, and the same Cell layout and sampling code
 * serve both grids. The areas live in two 128-entry pools whose entry 0 is made in Awake and means
 * no area; district 0 also holds the city-wide policies. Policy and grid changes only mark a dirty
 * rectangle or the names flag, and EndRenderingImpl later refreshes the textures and label meshes
 * from that state. After a load, Data.AfterDeserialize rebuilds the figures the save does not hold
 * and marks both grids modified.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public partial class DistrictManager : SimulationManagerBase<DistrictManager, DistrictProperties>, ISimulationManager, IRenderableManager {
	/// <summary>
	/// 512 cells of 19.2 units give a map 9830.4 units wide, the same extent used for the label
	/// mesh bounds in UpdateNames.
	/// </summary>
	public const float DISTRICTGRID_CELL_SIZE = 19.2f;

	/// <summary>
	/// The code below writes 512, 511 and 256 as literals that match this value and its half.
	/// </summary>
	public const int DISTRICTGRID_RESOLUTION = 512;

	/// <summary>
	/// The pools, the per-area arrays and the name loops all use 128. SampleDistrict builds ids
	/// from seven bits, which covers 0 to 127.
	/// </summary>
	public const int MAX_DISTRICT_COUNT = 128;

	public const float CELL_AREA_TO_SQUARE = 5.76f;

	/// <summary>
	/// Counts created districts without the reserved entry 0. CreateDistrict and AfterDeserialize
	/// set it to the pool's item count minus one.
	/// </summary>
	public int m_districtCount;

	public int m_parkCount;

	[NonSerialized]
	public Array8<District> m_districts;

	[NonSerialized]
	public Array8<DistrictPark> m_parks;

	[NonSerialized]
	public Cell[] m_districtGrid;

	[NonSerialized]
	public Cell[] m_parkGrid;

	[NonSerialized]
	public uint m_nextPolicyMessageFrame1;

	[NonSerialized]
	public uint m_nextPolicyMessageFrame2;

	[NonSerialized]
	public Dictionary<uint, int> m_parkBuildingCount;

	[NonSerialized]
	public int[] m_parkBuildingTypeCount;

	[NonSerialized]
	public GenericGuide m_districtsNotUsed;

	[NonSerialized]
	public GenericGuide m_policiesNotUsed;

	[NonSerialized]
	public GenericGuide m_parkAreasNotUsed;

	[NonSerialized]
	public GenericGuide m_parkAreaCreated;

	[NonSerialized]
	public GenericGuide m_industryAreasNotUsed;

	[NonSerialized]
	public GenericGuide m_industryAreaCreated;

	public DistrictStyle[] m_Styles;

	/// <summary>
	/// Dirty rectangle of the district grid, in cell coordinates. EndRenderingImpl sees pending
	/// work only while X2 &gt;= X1 and Z2 &gt;= Z1, and Awake sets it to the whole grid, 0 to 511.
	/// </summary>
	private int m_districtsModifiedX1;

	private int m_districtsModifiedZ1;

	private int m_districtsModifiedX2;

	private int m_districtsModifiedZ2;

	/// <summary>
	/// Dirty rectangle of the park grid, kept the same way as the district one.
	/// </summary>
	private int m_parksModifiedX1;

	private int m_parksModifiedZ1;

	private int m_parksModifiedX2;

	private int m_parksModifiedZ2;

	private bool m_fullDistrictsUpdate;

	private bool m_fullParksUpdate;

	private bool m_districtsVisible;

	private bool m_parksVisible;

	private bool m_namesVisible;

	private bool m_districtsInfoVisible;

	private bool m_parksInfoVisible;

	/// <summary>
	/// Set by policy changes that alter label text. EndRenderingImpl rebuilds the labels while
	/// names are visible and this is set, and UpdateNames clears it.
	/// </summary>
	private bool m_namesModified;

	/// <summary>
	/// Awake sets this to -1, which matches no area index.
	/// </summary>
	private int m_highlightDistrict;

	private int m_highlightPark;

	private object m_modifyLock;

	private DistrictPolicies.Policies m_highlightPolicy;

	private Texture2D m_districtTexture1;

	private Texture2D m_districtTexture2;

	private Texture2D m_parkTexture1;

	private Texture2D m_parkTexture2;

	/// <summary>
	/// One Color32 per grid cell, 262144 in all.
	/// </summary>
	private Color32[] m_colorBuffer;

	/// <summary>
	/// 256 * 256 = 65536 entries, one per point that NamesModified samples. This buffer holds the
	/// distances and m_indexBuffer holds the queue.
	/// </summary>
	private ushort[] m_distanceBuffer;

	private ushort[] m_indexBuffer;

	/// <summary>
	/// One entry per area id. NamesModified writes each area's label point here, packed as x | z
	/// &lt;&lt; 8.
	/// </summary>
	private TempDistrictData[] m_tempData;

	private Mesh m_nameMesh;

	private Mesh m_iconMesh;

	private Material m_nameMaterial;

	private Material m_iconMaterial;

	private Material m_areaMaterial;

	/// <summary>
	/// Shader property ids, looked up once in Awake.
	/// </summary>
	private static int ID_DistrictsA1;

	private static int ID_DistrictsA2;

	private static int ID_DistrictsB1;

	private static int ID_DistrictsB2;

	private static int ID_EdgeColorA;

	private static int ID_AreaColorA;

	private static int ID_EdgeColorB;

	private static int ID_AreaColorB;

	private static int ID_ColorR;

	private static int ID_ColorG;

	private static int ID_ColorB;

	private static int ID_ColorA;

	private static int ID_DistrictMapping;

	private static int ID_Highlight1;

	private static int ID_Highlight2;

	private uint m_districtPoliciesSet;

	private bool m_parkGateCheckNeeded;

	private DistrictPolicies.Specialization m_industryPoliciesLoaded;

	private DistrictPolicies.Services m_servicePoliciesLoaded;

	private DistrictPolicies.Taxation m_taxationPoliciesLoaded;

	private DistrictPolicies.CityPlanning m_cityPlanningPoliciesLoaded;

	private DistrictPolicies.Special m_specialPoliciesLoaded;

	private DistrictPolicies.Event m_eventPoliciesLoaded;

	private DistrictPolicies.Park m_parkPoliciesLoaded;

	/// <summary>
	/// Setting this only stores the flag. EndRenderingImpl reads it, with the other three overlay
	/// flags, to decide whether the area textures are refreshed.
	/// </summary>
	public bool DistrictsVisible {
		get {
			return m_districtsVisible;
		}
		set {
			if (m_districtsVisible != value) {
				m_districtsVisible = value;
			}
		}
	}

	public bool ParksVisible {
		get {
			return m_parksVisible;
		}
		set {
			if (m_parksVisible != value) {
				m_parksVisible = value;
			}
		}
	}

	public bool NamesVisible {
		get {
			return m_namesVisible;
		}
		set {
			if (m_namesVisible != value) {
				m_namesVisible = value;
			}
		}
	}

	public bool DistrictsInfoVisible {
		get {
			return m_districtsInfoVisible;
		}
		set {
			if (m_districtsInfoVisible != value) {
				m_districtsInfoVisible = value;
			}
		}
	}

	public bool ParksInfoVisible {
		get {
			return m_parksInfoVisible;
		}
		set {
			if (m_parksInfoVisible != value) {
				m_parksInfoVisible = value;
			}
		}
	}

	public int HighlightDistrict {
		get {
			return m_highlightDistrict;
		}
		set {
			if (m_highlightDistrict != value) {
				m_highlightDistrict = value;
			}
		}
	}

	public int HighlightPark {
		get {
			return m_highlightPark;
		}
		set {
			if (m_highlightPark != value) {
				m_highlightPark = value;
			}
		}
	}

	/// <summary>
	/// Unlike the other highlight setters, a change here marks the whole grid 0 to 511 for a
	/// texture refresh, with the last argument false.
	/// </summary>
	public DistrictPolicies.Policies HighlightPolicy {
		get {
			return m_highlightPolicy;
		}
		set {
			if (m_highlightPolicy != value) {
				m_highlightPolicy = value;
				AreaModified(0, 0, 511, 511, false);
			}
		}
	}

	/// <summary>
	/// Registered with the font manager in Awake. When the area name font is dynamic and dirty, it
	/// requests the glyphs of every live district and park name at size 2, so UpdateNames can
	/// render them. Entry 0 is skipped because both loops start at 1. The method returns at once
	/// when there are no properties yet, when the font is not dynamic, or when the font is not
	/// dirty.
	/// </summary>
	private void RequestCharacterInfo() {
		if (m_properties == null) {
			return;
		}
		UIDynamicFont uIDynamicFont = m_properties.m_areaNameFont as UIDynamicFont;
		if (uIDynamicFont == null) {
			return;
		}
		if (!UIFontManager.IsDirty(uIDynamicFont)) {
			return;
		}
		for (int i = 1; i < 128; i++) {
			if (m_districts.m_buffer[i].m_flags != District.Flags.None) {
				uIDynamicFont.AddCharacterRequest(GetDistrictName(i), 2, FontStyle.Normal);
			}
		}
		for (int j = 1; j < 128; j++) {
			if (m_parks.m_buffer[j].m_flags != DistrictPark.Flags.None) {
				uIDynamicFont.AddCharacterRequest(GetParkName(j), 2, FontStyle.Normal);
			}
		}
	}

	protected override void Awake() {
		base.Awake();
		// The handler is combined with the existing delegate, not assigned, so other subscribers
		// stay registered.
		UIFontManager.callbackRequestCharacterInfo = (UIFontManager.CallbackRequestCharacterInfo)Delegate.Combine(UIFontManager.callbackRequestCharacterInfo, new UIFontManager.CallbackRequestCharacterInfo(RequestCharacterInfo));
		m_districts = new Array8<District>(128u);
		m_parks = new Array8<DistrictPark>(128u);
		m_districtGrid = new Cell[262144];
		m_parkGrid = new Cell[262144];
		// Every cell starts wholly owned by area 0 with alpha 255. Slots 2 to 4 hold ids 1, 2 and
		// 3 with zero alpha, so the four slot ids in a cell are distinct from the start.
		for (int i = 0; i < m_districtGrid.Length; i++) {
			m_districtGrid[i].m_district1 = 0;
			m_districtGrid[i].m_district2 = 1;
			m_districtGrid[i].m_district3 = 2;
			m_districtGrid[i].m_district4 = 3;
			m_districtGrid[i].m_alpha1 = byte.MaxValue;
			m_districtGrid[i].m_alpha2 = 0;
			m_districtGrid[i].m_alpha3 = 0;
			m_districtGrid[i].m_alpha4 = 0;
		}
		for (int j = 0; j < m_parkGrid.Length; j++) {
			m_parkGrid[j].m_district1 = 0;
			m_parkGrid[j].m_district2 = 1;
			m_parkGrid[j].m_district3 = 2;
			m_parkGrid[j].m_district4 = 3;
			m_parkGrid[j].m_alpha1 = byte.MaxValue;
			m_parkGrid[j].m_alpha2 = 0;
			m_parkGrid[j].m_alpha3 = 0;
			m_parkGrid[j].m_alpha4 = 0;
		}
		m_modifyLock = new object();
		// Names are on by default, while all area overlays start hidden.
		m_namesVisible = true;
		m_districtsVisible = false;
		m_parksVisible = false;
		m_districtsInfoVisible = false;
		m_parksInfoVisible = false;
		m_highlightDistrict = -1;
		m_highlightPark = -1;
		m_highlightPolicy = DistrictPolicies.Policies.None;
		m_colorBuffer = new Color32[262144];
		m_distanceBuffer = new ushort[65536];
		m_indexBuffer = new ushort[65536];
		m_tempData = new TempDistrictData[128];
		m_parkBuildingCount = new Dictionary<uint, int>();
		m_parkBuildingTypeCount = new int[10];
		// Linear textures without mipmaps, one texel per cell. Clamp makes lookups past a border
		// repeat the edge texel instead of wrapping to the opposite side.
		m_districtTexture1 = new Texture2D(512, 512, TextureFormat.ARGB32, mipmap: false, linear: true);
		m_districtTexture2 = new Texture2D(512, 512, TextureFormat.ARGB32, mipmap: false, linear: true);
		m_districtTexture1.wrapMode = TextureWrapMode.Clamp;
		m_districtTexture2.wrapMode = TextureWrapMode.Clamp;
		m_parkTexture1 = new Texture2D(512, 512, TextureFormat.ARGB32, mipmap: false, linear: true);
		m_parkTexture2 = new Texture2D(512, 512, TextureFormat.ARGB32, mipmap: false, linear: true);
		m_parkTexture1.wrapMode = TextureWrapMode.Clamp;
		m_parkTexture2.wrapMode = TextureWrapMode.Clamp;
		ID_DistrictsA1 = Shader.PropertyToID("_DistrictsA1");
		ID_DistrictsA2 = Shader.PropertyToID("_DistrictsA2");
		ID_DistrictsB1 = Shader.PropertyToID("_DistrictsB1");
		ID_DistrictsB2 = Shader.PropertyToID("_DistrictsB2");
		ID_DistrictMapping = Shader.PropertyToID("_DistrictMapping");
		ID_Highlight1 = Shader.PropertyToID("_Highlight1");
		ID_Highlight2 = Shader.PropertyToID("_Highlight2");
		ID_EdgeColorA = Shader.PropertyToID("_EdgeColorA");
		ID_AreaColorA = Shader.PropertyToID("_AreaColorA");
		ID_EdgeColorB = Shader.PropertyToID("_EdgeColorB");
		ID_AreaColorB = Shader.PropertyToID("_AreaColorB");
		ID_ColorR = Shader.PropertyToID("_ColorR");
		ID_ColorG = Shader.PropertyToID("_ColorG");
		ID_ColorB = Shader.PropertyToID("_ColorB");
		ID_ColorA = Shader.PropertyToID("_ColorA");
		// The dirty rectangles span the whole grid, so the first refresh fills both textures
		// completely.
		m_districtsModifiedX1 = 0;
		m_districtsModifiedZ1 = 0;
		m_districtsModifiedX2 = 511;
		m_districtsModifiedZ2 = 511;
		m_fullDistrictsUpdate = true;
		m_parksModifiedX1 = 0;
		m_parksModifiedZ1 = 0;
		m_parksModifiedX2 = 511;
		m_parksModifiedZ2 = 511;
		m_fullParksUpdate = true;
		// These creations fill the reserved entry 0 of each pool, the one that fresh cells point
		// to.
		CreateDistrict(out byte _);
		CreatePark(out byte _, DistrictPark.ParkType.None, DistrictPark.ParkLevel.None);
	}

	/// <summary>
	/// Textures, meshes and materials made at runtime are Unity objects, so each is destroyed
	/// explicitly and its field nulled. The null checks let this run even when InitializeProperties
	/// or UpdateNames never ran.
	/// </summary>
	private void OnDestroy() {
		if (m_districtTexture1 != null) {
			UnityEngine.Object.Destroy(m_districtTexture1);
			m_districtTexture1 = null;
		}
		if (m_districtTexture2 != null) {
			UnityEngine.Object.Destroy(m_districtTexture2);
			m_districtTexture2 = null;
		}
		if (m_parkTexture1 != null) {
			UnityEngine.Object.Destroy(m_parkTexture1);
			m_parkTexture1 = null;
		}
		if (m_parkTexture2 != null) {
			UnityEngine.Object.Destroy(m_parkTexture2);
			m_parkTexture2 = null;
		}
		if (m_nameMesh != null) {
			UnityEngine.Object.Destroy(m_nameMesh);
			m_nameMesh = null;
		}
		if (m_iconMesh != null) {
			UnityEngine.Object.Destroy(m_iconMesh);
			m_iconMesh = null;
		}
		if (m_nameMaterial != null) {
			UnityEngine.Object.Destroy(m_nameMaterial);
			m_nameMaterial = null;
		}
		if (m_iconMaterial != null) {
			UnityEngine.Object.Destroy(m_iconMaterial);
			m_iconMaterial = null;
		}
		if (m_areaMaterial != null) {
			UnityEngine.Object.Destroy(m_areaMaterial);
			m_areaMaterial = null;
		}
	}

	/// <summary>
	/// Builds the label and icon materials from the configured shaders and copies the font and
	/// atlas properties into them, so they draw with those textures. It subscribes to font texture
	/// rebuilds and locale changes, both of which rebuild the labels. DestroyProperties undoes each
	/// step.
	/// </summary>
	public override void InitializeProperties(DistrictProperties properties) {
		base.InitializeProperties(properties);
		m_nameMaterial = new Material(properties.m_areaNameShader);
		m_nameMaterial.CopyPropertiesFromMaterial(properties.m_areaNameFont.material);
		m_iconMaterial = new Material(properties.m_areaIconShader);
		m_iconMaterial.CopyPropertiesFromMaterial(properties.m_areaIconAtlas.material);
		m_areaMaterial = new Material(properties.m_areaMaterial);
		if (m_properties.m_parkLevelupEffect != null) {
			m_properties.m_parkLevelupEffect.InitializeEffect();
		}
		if (m_properties.m_industryLevelupEffect != null) {
			m_properties.m_industryLevelupEffect.InitializeEffect();
		}
		Font.textureRebuilt += UpdateNamesCallback;
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}

	public override void DestroyProperties(DistrictProperties properties) {
		// Teardown runs only when the properties being destroyed are the active ones. The base
		// call follows in every case.
		if (m_properties == properties) {
			Font.textureRebuilt -= UpdateNamesCallback;
			LocaleManager.eventLocaleChanged -= OnLocaleChanged;
			if (m_properties.m_parkLevelupEffect != null) {
				m_properties.m_parkLevelupEffect.ReleaseEffect();
			}
			if (m_properties.m_industryLevelupEffect != null) {
				m_properties.m_industryLevelupEffect.ReleaseEffect();
			}
			if (m_nameMaterial != null) {
				UnityEngine.Object.Destroy(m_nameMaterial);
				m_nameMaterial = null;
			}
			if (m_iconMaterial != null) {
				UnityEngine.Object.Destroy(m_iconMaterial);
				m_iconMaterial = null;
			}
			if (m_areaMaterial != null) {
				UnityEngine.Object.Destroy(m_areaMaterial);
				m_areaMaterial = null;
			}
		}
		base.DestroyProperties(properties);
	}

	/// <summary>
	/// A rebuilt font texture moves its glyph UVs, so the labels are rebuilt, but only when the
	/// rebuilt font is the base of the area name font.
	/// </summary>
	private void UpdateNamesCallback(Font font) {
		if (m_properties != null && m_properties.m_areaNameFont.baseFont == font) {
			UpdateNames();
		}
	}

	private void OnLocaleChanged() {
		if (m_properties != null) {
			UpdateNames();
		}
	}

	/// <summary>
	/// Rebuilds two meshes from every live district and park. m_nameMesh gets one background quad
	/// per label plus the glyph quads. m_iconMesh gets the sprite quads, policy icons and park
	/// stars, that the dynamic font writes to the second render buffer. Vertices are in label-local
	/// space, and each vertex's normal is set to its label's world position. Each label's measured
	/// size is stored on its area for RenderHighlight and CheckOverlayAlpha.
	/// </summary>
	private void UpdateNames() {
		UIFontManager.Invalidate(m_properties.m_areaNameFont);
		// The flag is cleared first, so a policy change made during the rebuild still triggers
		// another one.
		m_namesModified = false;
		UIRenderData uIRenderData = UIRenderData.Obtain();
		UIRenderData uIRenderData2 = UIRenderData.Obtain();
		try {
			uIRenderData.Clear();
			uIRenderData2.Clear();
			PoolList<Vector3> vertices = uIRenderData.vertices;
			PoolList<Vector3> normals = uIRenderData.normals;
			PoolList<Color32> colors = uIRenderData.colors;
			PoolList<Vector2> uvs = uIRenderData.uvs;
			PoolList<int> triangles = uIRenderData.triangles;
			PoolList<Vector3> vertices2 = uIRenderData2.vertices;
			PoolList<Vector3> normals2 = uIRenderData2.normals;
			PoolList<Color32> colors2 = uIRenderData2.colors;
			PoolList<Vector2> uvs2 = uIRenderData2.uvs;
			PoolList<int> triangles2 = uIRenderData2.triangles;
			// The ordered policy list fixes the order of the icons on every label.
			PositionData<DistrictPolicies.Policies>[] orderedEnumData = Utils.GetOrderedEnumData<DistrictPolicies.Policies>();
			for (int i = 1; i < 128; i++) {
				if (m_districts.m_buffer[i].m_flags == District.Flags.None) {
					continue;
				}
				string text = GetDistrictName(i);
				text += "\n";
				for (int j = 0; j < orderedEnumData.Length; j++) {
					if (IsDistrictPolicySet(orderedEnumData[j].enumValue, (byte)i)) {
						// A policy named X adds the markup "<sprite IconPolicyX> ", which the font
						// renderer turns into an icon from the area icon atlas.
						string text2 = "IconPolicy" + orderedEnumData[j].enumName;
						text = text + "<sprite " + text2 + "> ";
					}
				}
				if (text != null) {
					// The normal counts are taken before rendering, so the loops after it can tell
					// which vertices belong to this label.
					int count = normals.Count;
					int count2 = normals2.Count;
					using (UIFontRenderer uIFontRenderer = m_properties.m_areaNameFont.ObtainRenderer()) {
						UIDynamicFont.DynamicFontRenderer dynamicFontRenderer = uIFontRenderer as UIDynamicFont.DynamicFontRenderer;
						if (dynamicFontRenderer != null) {
							// Only the dynamic font renderer writes sprites into the second
							// buffer. Another renderer leaves the icon mesh empty.
							dynamicFontRenderer.spriteAtlas = m_properties.m_areaIconAtlas;
							dynamicFontRenderer.spriteBuffer = uIRenderData2;
						}
						float num = 450f;
						// Blue marks district text. Park text uses red and green instead.
						uIFontRenderer.defaultColor = new Color32(0, 0, byte.MaxValue, byte.MaxValue);
						uIFontRenderer.textScale = 2f;
						uIFontRenderer.pixelRatio = 1f;
						uIFontRenderer.processMarkup = true;
						uIFontRenderer.multiLine = true;
						uIFontRenderer.wordWrap = true;
						uIFontRenderer.textAlign = UIHorizontalAlignment.Center;
						uIFontRenderer.maxSize = new Vector2(num, 900f);
						uIFontRenderer.shadow = false;
						uIFontRenderer.shadowColor = new Color32(byte.MaxValue, 0, 0, byte.MaxValue);
						uIFontRenderer.shadowOffset = Vector2.one;
						Vector2 vector = uIFontRenderer.MeasureString(text);
						float x = vector.x;
						// Text wider than 450 gets a wrap width equal to its full width and is
						// measured again, but the quad's half-width grows by only half the excess.
						// For a measured 550, x becomes 450 + 50 = 500 and the wrap width 550.
						// Text 300 wide keeps x = 300.
						if (vector.x > num) {
							x = num + (vector.x - num) * 0.5f;
							num = vector.x;
							uIFontRenderer.maxSize = new Vector2(num, 900f);
							vector = uIFontRenderer.MeasureString(text);
						}
						// The final measured size is stored, the one RenderHighlight reads.
						m_districts.m_buffer[i].m_nameSize = vector;
						vertices.Add(new Vector3(0f - x, 0f - vector.y, 1f));
						vertices.Add(new Vector3(0f - x, vector.y, 1f));
						vertices.Add(new Vector3(x, vector.y, 1f));
						vertices.Add(new Vector3(x, 0f - vector.y, 1f));
						// The background quad is black, with corner UVs from -1 to 1.
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						uvs.Add(new Vector2(-1f, -1f));
						uvs.Add(new Vector2(-1f, 1f));
						uvs.Add(new Vector2(1f, 1f));
						uvs.Add(new Vector2(1f, -1f));
						// Two triangles over the four new vertices, with relative indices (0, 1,
						// 3) and (3, 1, 2).
						triangles.Add(vertices.Count - 4);
						triangles.Add(vertices.Count - 3);
						triangles.Add(vertices.Count - 1);
						triangles.Add(vertices.Count - 1);
						triangles.Add(vertices.Count - 3);
						triangles.Add(vertices.Count - 2);
						// The offset puts the text's left edge at minus half the wrap width and
						// its top at half the height, centring it on the label origin.
						uIFontRenderer.vectorOffset = new Vector3(num * -0.5f, vector.y * 0.5f, 0f);
						uIFontRenderer.Render(text, uIRenderData);
					}
					int count3 = vertices.Count;
					int count4 = normals.Count;
					Vector3 nameLocation = m_districts.m_buffer[i].m_nameLocation;
					// The background quad added vertices without normals, and the renderer added
					// normals only for its own glyphs. Overwriting from the saved count and then
					// appending up to the vertex count leaves one normal per vertex, all equal to
					// this label's position.
					for (int k = count; k < count4; k++) {
						normals[k] = nameLocation;
					}
					for (int l = count4; l < count3; l++) {
						normals.Add(nameLocation);
					}
					// The same is done for the sprites in the icon buffer.
					count3 = vertices2.Count;
					count4 = normals2.Count;
					for (int m = count2; m < count4; m++) {
						normals2[m] = nameLocation;
					}
					for (int n = count4; n < count3; n++) {
						normals2.Add(nameLocation);
					}
				}
			}
			// Parks follow the district steps with three differences: a line of stars, drawn only
			// when the park has a main gate; a text scale of 1.6; and a colour that encodes the
			// area kind.
			for (int num2 = 1; num2 < 128; num2++) {
				if (m_parks.m_buffer[num2].m_flags == DistrictPark.Flags.None) {
					continue;
				}
				string text3 = string.Empty;
				if (m_parks.m_buffer[num2].m_mainGate != 0) {
					// One star sprite for each unit of the level's integer value, so a level of
					// value 3 draws three stars.
					for (int num3 = 1; num3 <= (int)m_parks.m_buffer[num2].m_parkLevel; num3++) {
						text3 += "<sprite ParkLevelStar>";
					}
					text3 += "\n";
				}
				text3 += GetParkName(num2);
				text3 += "\n";
				for (int num4 = 0; num4 < orderedEnumData.Length; num4++) {
					if (IsParkPolicySet(orderedEnumData[num4].enumValue, (byte)num2)) {
						string text4 = "IconPolicy" + orderedEnumData[num4].enumName;
						text3 = text3 + "<sprite " + text4 + "> ";
					}
				}
				if (text3 != null) {
					int count5 = normals.Count;
					int count6 = normals2.Count;
					using (UIFontRenderer uIFontRenderer2 = m_properties.m_areaNameFont.ObtainRenderer()) {
						UIDynamicFont.DynamicFontRenderer dynamicFontRenderer2 = uIFontRenderer2 as UIDynamicFont.DynamicFontRenderer;
						if (dynamicFontRenderer2 != null) {
							dynamicFontRenderer2.spriteAtlas = m_properties.m_areaIconAtlas;
							dynamicFontRenderer2.spriteBuffer = uIRenderData2;
						}
						float num5 = 450f;
						// Red is full for industry areas and green is full for parks. Blue stays
						// 0, which separates park text from district text.
						uIFontRenderer2.defaultColor = new Color32((byte)(m_parks.m_buffer[num2].IsIndustry ? byte.MaxValue : 0), (byte)(m_parks.m_buffer[num2].IsPark ? byte.MaxValue : 0), 0, byte.MaxValue);
						uIFontRenderer2.textScale = 1.6f;
						uIFontRenderer2.pixelRatio = 1f;
						uIFontRenderer2.processMarkup = true;
						uIFontRenderer2.multiLine = true;
						uIFontRenderer2.wordWrap = true;
						uIFontRenderer2.textAlign = UIHorizontalAlignment.Center;
						uIFontRenderer2.maxSize = new Vector2(num5, 900f);
						uIFontRenderer2.shadow = false;
						uIFontRenderer2.shadowColor = new Color32(byte.MaxValue, 0, 0, byte.MaxValue);
						uIFontRenderer2.shadowOffset = Vector2.one;
						Vector2 vector2 = uIFontRenderer2.MeasureString(text3);
						float x2 = vector2.x;
						if (vector2.x > num5) {
							x2 = num5 + (vector2.x - num5) * 0.5f;
							num5 = vector2.x;
							uIFontRenderer2.maxSize = new Vector2(num5, 900f);
							vector2 = uIFontRenderer2.MeasureString(text3);
						}
						m_parks.m_buffer[num2].m_nameSize = vector2;
						vertices.Add(new Vector3(0f - x2, 0f - vector2.y, 1f));
						vertices.Add(new Vector3(0f - x2, vector2.y, 1f));
						vertices.Add(new Vector3(x2, vector2.y, 1f));
						vertices.Add(new Vector3(x2, 0f - vector2.y, 1f));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						uvs.Add(new Vector2(-1f, -1f));
						uvs.Add(new Vector2(-1f, 1f));
						uvs.Add(new Vector2(1f, 1f));
						uvs.Add(new Vector2(1f, -1f));
						triangles.Add(vertices.Count - 4);
						triangles.Add(vertices.Count - 3);
						triangles.Add(vertices.Count - 1);
						triangles.Add(vertices.Count - 1);
						triangles.Add(vertices.Count - 3);
						triangles.Add(vertices.Count - 2);
						uIFontRenderer2.vectorOffset = new Vector3(num5 * -0.5f, vector2.y * 0.5f, 0f);
						uIFontRenderer2.Render(text3, uIRenderData);
					}
					int count7 = vertices.Count;
					int count8 = normals.Count;
					Vector3 nameLocation2 = m_parks.m_buffer[num2].m_nameLocation;
					for (int num6 = count5; num6 < count8; num6++) {
						normals[num6] = nameLocation2;
					}
					for (int num7 = count8; num7 < count7; num7++) {
						normals.Add(nameLocation2);
					}
					count7 = vertices2.Count;
					count8 = normals2.Count;
					for (int num8 = count6; num8 < count8; num8++) {
						normals2[num8] = nameLocation2;
					}
					for (int num9 = count8; num9 < count7; num9++) {
						normals2.Add(nameLocation2);
					}
				}
			}
			// The mesh is reused across rebuilds. Clear comes before the new arrays are assigned,
			// so they are not checked against the old triangle list.
			if (m_nameMesh == null) {
				m_nameMesh = new Mesh();
			}
			m_nameMesh.Clear();
			m_nameMesh.vertices = vertices.ToArray();
			m_nameMesh.normals = normals.ToArray();
			m_nameMesh.colors32 = colors.ToArray();
			m_nameMesh.uv = uvs.ToArray();
			m_nameMesh.triangles = triangles.ToArray();
			// The vertices are label-local, so the bounds are set to the whole map, 9830.4 wide
			// and 1024 high, instead of being taken from them.
			m_nameMesh.bounds = new Bounds(Vector3.zero, new Vector3(9830.4f, 1024f, 9830.4f));
			if (m_iconMesh == null) {
				m_iconMesh = new Mesh();
			}
			m_iconMesh.Clear();
			m_iconMesh.vertices = vertices2.ToArray();
			m_iconMesh.normals = normals2.ToArray();
			m_iconMesh.colors32 = colors2.ToArray();
			m_iconMesh.uv = uvs2.ToArray();
			m_iconMesh.triangles = triangles2.ToArray();
			m_iconMesh.bounds = new Bounds(Vector3.zero, new Vector3(9830.4f, 1024f, 9830.4f));
		}
		finally {
			// The pooled render buffers go back to the pool even when rendering throws.
			uIRenderData.Release();
			uIRenderData2.Release();
		}
	}

	/// <summary>
	/// Texture refreshes wait until an area overlay is visible, and the dirty rectangles stay
	/// pending until then. Labels are rebuilt only while they are shown and marked modified.
	/// </summary>
	protected override void EndRenderingImpl(RenderManager.CameraInfo cameraInfo) {
		if (m_districtsVisible || m_districtsInfoVisible || m_parksVisible || m_parksInfoVisible) {
			if (m_districtsModifiedX2 >= m_districtsModifiedX1 && m_districtsModifiedZ2 >= m_districtsModifiedZ1) {
				UpdateDistrictTexture();
			}
			if (m_parksModifiedX2 >= m_parksModifiedX1 && m_parksModifiedZ2 >= m_parksModifiedZ1) {
				UpdateParkTexture();
			}
		}
		if (m_namesVisible && m_namesModified) {
			UpdateNames();
		}
	}

	/// <summary>
	/// District 0 is the no-area entry and has no label to highlight.
	/// </summary>
	public void RenderHighlight(RenderManager.CameraInfo cameraInfo, byte district, Color color) {
		if (district == 0) {
			return;
		}
		Vector3 nameLocation = m_districts.m_buffer[district].m_nameLocation;
		Vector2 nameSize = m_districts.m_buffer[district].m_nameSize;
		RenderHighlight(cameraInfo, color, nameLocation, nameSize);
	}

	public void RenderParkHighlight(RenderManager.CameraInfo cameraInfo, byte park, Color color) {
		if (park == 0) {
			return;
		}
		Vector3 nameLocation = m_parks.m_buffer[park].m_nameLocation;
		Vector2 nameSize = m_parks.m_buffer[park].m_nameSize;
		RenderHighlight(cameraInfo, color, nameLocation, nameSize);
	}

	/// <summary>
	/// Draws a flat rectangle around a label at the label's height, scaled by camera distance d as
	/// d * 0.00045 + 0.1 / (1 + d * 0.001). At d = 1000 the scale is 0.45 + 0.05 = 0.5, so a label
	/// 200 wide, padded to 210, gets a half-width of 52.5. At d = 0 the scale is 0.1.
	/// </summary>
	private static void RenderHighlight(RenderManager.CameraInfo cameraInfo, Color color, Vector3 position, Vector2 size) {
		float num = Vector3.Distance(position, cameraInfo.m_position);
		float num2 = num * 0.00045f + 0.1f / (1f + num * 0.001f);
		// The width axis is the camera's right vector flattened onto the ground. The depth axis is
		// that vector turned 90 degrees in the same plane.
		Vector3 vector = Vector3.Normalize(new Vector3(cameraInfo.m_right.x, 0f, cameraInfo.m_right.z));
		Vector3 vector2 = new Vector3(0f - vector.z, 0f, vector.x);
		vector *= (size.x + 10f) * 0.5f * num2;
		vector2 *= (size.y + 10f) * 0.5f * num2;
		Quad3 quad = default(Quad3);
		quad.a = position - vector - vector2;
		quad.b = position + vector - vector2;
		quad.c = position + vector + vector2;
		quad.d = position - vector + vector2;
		// The overlay draw is counted in the tool manager's draw call figures.
		Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
		Singleton<RenderManager>.instance.OverlayEffect.DrawQuad(cameraInfo, color, quad, position.y, position.y, renderLimits: true, alphaBlend: true);
	}

	/// <summary>
	/// Reads the same label position and size as RenderHighlight and passes alpha on by reference
	/// for the helper to adjust. District 0 leaves alpha unchanged.
	/// </summary>
	public void CheckOverlayAlpha(RenderManager.CameraInfo cameraInfo, byte district, ref float alpha) {
		if (district == 0) {
			return;
		}
		Vector3 nameLocation = m_districts.m_buffer[district].m_nameLocation;
		Vector2 nameSize = m_districts.m_buffer[district].m_nameSize;
		CheckOverlayAlpha(cameraInfo, ref alpha, nameLocation, nameSize);
	}

	// The owner of a cell is its slot 1, the largest share (see ModifyCell).
	public byte GetDistrict(Vector3 worldPos) {
		// The grid is 512 cells of 19.2 units centred on the origin, so x = 0 maps to cell 256.
		int x = Mathf.Clamp((int)(worldPos.x / 19.2f + 256f), 0, 511);
		int z = Mathf.Clamp((int)(worldPos.z / 19.2f + 256f), 0, 511);
		return GetDistrict(x, z);
	}

	/// <summary>
	/// There is no clamping here, so x and z must be from 0 to 511.
	/// </summary>
	public byte GetDistrict(int x, int z) {
		return m_districtGrid[z * 512 + x].m_district1;
	}

	/// <summary>
	/// Uses the same cell mapping and clamping as GetDistrict, reading slot 1 of the park grid.
	/// </summary>
	public byte GetPark(Vector3 worldPos) {
		int x = Mathf.Clamp((int)(worldPos.x / 19.2f + 256f), 0, 511);
		int z = Mathf.Clamp((int)(worldPos.z / 19.2f + 256f), 0, 511);
		return m_parkGrid[z * 512 + x].m_district1;
	}

	/// <summary>
	/// Unlike GetDistrict, which returns the cell owner, this returns the blended result at the
	/// exact point, so it can differ near area edges.
	/// </summary>
	public byte SampleDistrict(Vector3 worldPos) {
		return SampleDistrict(worldPos, m_districtGrid);
	}

	public byte SamplePark(Vector3 worldPos) {
		return SampleDistrict(worldPos, m_parkGrid);
	}

	/// <summary>
	/// Reads the grid the way the overlay reads the area textures, so the result is the area drawn
	/// under the point, with the same soft edges. Each cell turns its four shares into seven signed
	/// bit values (SetBitAlphas); these are blended bilinearly between the four cell centres around
	/// the point, and a bit of the id is set where its blend is above zero.
	/// </summary>
	private static byte SampleDistrict(Vector3 worldPos, Cell[] grid) {
		// Half a cell less than GetDistrict, because the blend runs between cell centres.
		float fx = worldPos.x / 19.2f + 255.5f;
		float fz = worldPos.z / 19.2f + 255.5f;
		// tx and tz lie in 0 to 1. For worldPos.x = 0, fx = 255.5, x0 = 255 and tx = 0.5, so cells
		// 255 and 256 weigh the same.
		int x0 = Mathf.FloorToInt(fx);
		int z0 = Mathf.FloorToInt(fz);
		float tx = fx - (float)x0;
		float tz = fz - (float)z0;
		float s1 = 0f;
		float s2 = 0f;
		float s3 = 0f;
		float s4 = 0f;
		float s5 = 0f;
		float s6 = 0f;
		float s7 = 0f;
		for (int i = 0; i < 4; i++) {
			// Bit 0 of i steps one cell in x and bit 1 steps one cell in z. At the map edge the
			// clamp repeats the border cell.
			int x = Mathf.Clamp(x0 + (i & 1), 0, 511);
			int z = Mathf.Clamp(z0 + (i >> 1), 0, 511);
			// The four bilinear weights add up to 1.
			float weight = (((i & 1) != 0) ? tx : (1f - tx)) * (((i >> 1) != 0) ? tz : (1f - tz));
			Cell cell = grid[z * 512 + x];
			int b1 = 0;
			int b2 = 0;
			int b3 = 0;
			int b4 = 0;
			int b5 = 0;
			int b6 = 0;
			int b7 = 0;
			SetBitAlphas(cell.m_district1, cell.m_alpha1, ref b1, ref b2, ref b3, ref b4, ref b5, ref b6, ref b7);
			SetBitAlphas(cell.m_district2, cell.m_alpha2, ref b1, ref b2, ref b3, ref b4, ref b5, ref b6, ref b7);
			SetBitAlphas(cell.m_district3, cell.m_alpha3, ref b1, ref b2, ref b3, ref b4, ref b5, ref b6, ref b7);
			SetBitAlphas(cell.m_district4, cell.m_alpha4, ref b1, ref b2, ref b3, ref b4, ref b5, ref b6, ref b7);
			s1 += (float)b1 * weight;
			s2 += (float)b2 * weight;
			s3 += (float)b3 * weight;
			s4 += (float)b4 * weight;
			s5 += (float)b5 * weight;
			s6 += (float)b6 * weight;
			s7 += (float)b7 * weight;
		}
		// Seven bits give an id from 0 to 127. Where no bit blend is above zero, the result is 0.
		int district = 0;
		if (s1 > 0f) {
			district |= 1;
		}
		if (s2 > 0f) {
			district |= 2;
		}
		if (s3 > 0f) {
			district |= 4;
		}
		if (s4 > 0f) {
			district |= 8;
		}
		if (s5 > 0f) {
			district |= 16;
		}
		if (s6 > 0f) {
			district |= 32;
		}
		if (s7 > 0f) {
			district |= 64;
		}
		return (byte)district;
	}

	/// <summary>
	/// Fills m_tempData with each area's label point: the point of the area farthest from its edge.
	/// The grid is read at every second cell on both axes (256 x 256 points, the cell owner at each).
	/// A breadth-first pass from the edge points (next to another area or on the map border) gives
	/// every point its distance to the edge of its area; ties go to the point nearest the area's
	/// centre. An area with no point gets location 0.
	/// </summary>
	private void NamesModified(Cell[] grid) {
		ushort[] distance = m_distanceBuffer;
		ushort[] queue = m_indexBuffer;
		int tail = 0;
		// The per-owner point counts and coordinate sums give each area's centroid in the second
		// pass.
		int[] count = new int[128];
		int[] sumX = new int[128];
		int[] sumZ = new int[128];
		for (int z = 0; z < 256; z++) {
			for (int x = 0; x < 256; x++) {
				int index = z * 256 + x;
				// Point (x, z) is grid cell (2x, 2z): row 2z starts at 2z * 512 = z << 10.
				byte owner = grid[(z << 10) + (x << 1)].m_district1;
				count[owner]++;
				sumX[owner] += x;
				sumZ[owner] += z;
				// Neighbours are the sampled points two cells away. Points on the border of the
				// 256-point sample are always edge points.
				if (x == 0 || z == 0 || x == 255 || z == 255 || grid[(z << 10) + ((x - 1) << 1)].m_district1 != owner || grid[(z << 10) + ((x + 1) << 1)].m_district1 != owner || grid[((z - 1) << 10) + (x << 1)].m_district1 != owner || grid[((z + 1) << 10) + (x << 1)].m_district1 != owner) {
					distance[index] = 0;
					queue[tail++] = (ushort)index;
				}
				else {
					distance[index] = ushort.MaxValue;
				}
			}
		}
		// Each point enters the queue once, so the 65536 entries of the buffer suffice. An unvisited
		// point next to a visited one has the same owner, since only edge points border another area.
		for (int head = 0; head < tail; head++) {
			int index = queue[head];
			int x = index & 255;
			int z = index >> 8;
			// Breadth-first order means each point gets the smallest step count to an edge point,
			// counted in 4-neighbour steps.
			ushort next = (ushort)(distance[index] + 1);
			if (x > 0 && distance[index - 1] == ushort.MaxValue) {
				distance[index - 1] = next;
				queue[tail++] = (ushort)(index - 1);
			}
			if (x < 255 && distance[index + 1] == ushort.MaxValue) {
				distance[index + 1] = next;
				queue[tail++] = (ushort)(index + 1);
			}
			if (z > 0 && distance[index - 256] == ushort.MaxValue) {
				distance[index - 256] = next;
				queue[tail++] = (ushort)(index - 256);
			}
			if (z < 255 && distance[index + 256] == ushort.MaxValue) {
				distance[index + 256] = next;
				queue[tail++] = (ushort)(index + 256);
			}
		}
		// A best distance of -1 lets the first point of each area win.
		int[] bestDistance = new int[128];
		float[] bestCentre = new float[128];
		for (int i = 0; i < 128; i++) {
			m_tempData[i].m_bestLocation = 0;
			bestDistance[i] = -1;
		}
		for (int z = 0; z < 256; z++) {
			for (int x = 0; x < 256; x++) {
				int index = z * 256 + x;
				byte owner = grid[(z << 10) + (x << 1)].m_district1;
				// count[owner] is at least 1 here, because this point was counted for the same
				// owner in the first pass.
				float dx = (float)x - (float)sumX[owner] / (float)count[owner];
				float dz = (float)z - (float)sumZ[owner] / (float)count[owner];
				float centre = dx * dx + dz * dz;
				if (distance[index] > bestDistance[owner] || (distance[index] == bestDistance[owner] && centre < bestCentre[owner])) {
					bestDistance[owner] = distance[index];
					bestCentre[owner] = centre;
					// For the point x = 10, z = 3, the stored value is 10 | 768 = 778.
					m_tempData[owner].m_bestLocation = (ushort)(x | z << 8);
				}
			}
		}
	}

	/// <summary>
	/// Returns false and changes nothing when the pool has no free entry.
	/// </summary>
	public bool CreateDistrict(out byte district) {
		if (!m_districts.CreateItem(out district)) {
			return false;
		}
		// A freed slot keeps its old figures, so the entry starts over from empty.
		District data = default(District);
		data.m_flags = District.Flags.Created;
		// Each district gets its own seed from the simulation's randomizer.
		data.m_randomSeed = Singleton<SimulationManager>.instance.m_randomizer.ULong64();
		m_districts.m_buffer[district] = data;
		// The item count includes the reserved entry 0.
		m_districtCount = (int)m_districts.ItemCount() - 1;
		return true;
	}

	/// <summary>
	/// The release work is done on the pool entry itself, passed by reference.
	/// </summary>
	public void ReleaseDistrict(byte district) {
		ReleaseDistrictImplementation(district, ref m_districts.m_buffer[district]);
	}

	public bool CreatePark(out byte park, DistrictPark.ParkType type, DistrictPark.ParkLevel level) {
		if (!m_parks.CreateItem(out park)) {
			return false;
		}
		DistrictPark data = default(DistrictPark);
		data.m_flags = DistrictPark.Flags.Created;
		data.m_randomSeed = Singleton<SimulationManager>.instance.m_randomizer.ULong64();
		// 1000 is the neutral ticket price: it neither raises nor lowers visitor demand.
		data.m_ticketPrice = 1000;
		m_parks.m_buffer[park] = data;
		m_parkCount = (int)m_parks.ItemCount() - 1;
		// Type and level start at None, so this unlocks the milestone of the new type and level.
		SetParkTypeLevel(park, type, level);
		if (DistrictPark.IsParkType(type)) {
			m_parkAreasNotUsed.Disable();
		}
		else if (DistrictPark.IsIndustryType(type)) {
			m_industryAreasNotUsed.Disable();
		}
		return true;
	}

	public void ReleasePark(byte park) {
		ReleaseParkImplementation(park, ref m_parks.m_buffer[park]);
	}

	/// <summary>
	/// The district must be below 128, the pool size.
	/// </summary>
	public bool IsDistrictPolicySet(DistrictPolicies.Policies policy, byte district) {
		return m_districts.m_buffer[district].IsPolicySet(policy);
	}

	public void SetDistrictPolicy(DistrictPolicies.Policies policy, byte district) {
		ChangePolicy(district, policy, true);
	}

	public void UnsetDistrictPolicy(DistrictPolicies.Policies policy, byte district) {
		ChangePolicy(district, policy, false);
	}

	// The city's own policies are those of district 0.
	public bool IsCityPolicySet(DistrictPolicies.Policies policy) {
		return m_districts.m_buffer[0].IsPolicySet(policy);
	}

	public void SetCityPolicy(DistrictPolicies.Policies policy) {
		ChangePolicy(0, policy, true);
	}

	public void UnsetCityPolicy(DistrictPolicies.Policies policy) {
		ChangePolicy(0, policy, false);
	}

	public bool IsParkPolicySet(DistrictPolicies.Policies policy, byte park) {
		return m_parks.m_buffer[park].IsPolicySet(policy);
	}

	/// <summary>
	/// The policy bit is set directly on the park, so every policy is accepted. Setting one also
	/// retires the guide for unused policies.
	/// </summary>
	public void SetParkPolicy(DistrictPolicies.Policies policy, byte park) {
		m_parks.m_buffer[park].SetPolicy(policy);
		m_policiesNotUsed.Disable();
		// Park labels show an icon for each policy set.
		m_namesModified = true;
	}

	/// <summary>
	/// Clearing a policy changes the labels too, but does not touch the guide.
	/// </summary>
	public void UnsetParkPolicy(DistrictPolicies.Policies policy, byte park) {
		m_parks.m_buffer[park].UnsetPolicy(policy);
		m_namesModified = true;
	}

	/// <summary>
	/// Sets or clears the policy's bit in the mask of its group (see DistrictPolicies). A district
	/// has one specialization per zone category (Industry, Commercial, ...), so setting one clears
	/// the others of its category. Park policies belong to parks and leave a district unchanged.
	/// </summary>
	private void ChangePolicy(byte district, DistrictPolicies.Policies policy, bool set) {
		// A ref local, so every change below is written into the pool entry.
		ref District data = ref m_districts.m_buffer[district];
		// The low 5 bits of the policy value give its bit and the rest give its group. A value of
		// 37 gives group index 1 and mask 1 << 5 = 32.
		int mask = 1 << ((int)policy & 31);
		switch ((DistrictPolicies.Types)((int)policy >> 5)) {
		case DistrictPolicies.Types.Specialization:
			if (set) {
				// Every bit of the category is cleared, this policy's bit included, before the
				// line below sets it again.
				PositionData<DistrictPolicies.Policies>[] category = Utils.GetOrderedEnumData<DistrictPolicies.Policies>(policy.Category());
				for (int i = 0; i < category.Length; i++) {
					data.m_specializationPolicies &= (DistrictPolicies.Specialization)(~(1 << ((int)category[i].enumValue & 31)));
				}
			}
			data.m_specializationPolicies = (DistrictPolicies.Specialization)(set ? ((int)data.m_specializationPolicies | mask) : ((int)data.m_specializationPolicies & ~mask));
			break;
		case DistrictPolicies.Types.Services:
			data.m_servicePolicies = (DistrictPolicies.Services)(set ? ((int)data.m_servicePolicies | mask) : ((int)data.m_servicePolicies & ~mask));
			break;
		case DistrictPolicies.Types.Taxation:
			data.m_taxationPolicies = (DistrictPolicies.Taxation)(set ? ((int)data.m_taxationPolicies | mask) : ((int)data.m_taxationPolicies & ~mask));
			break;
		case DistrictPolicies.Types.CityPlanning:
			data.m_cityPlanningPolicies = (DistrictPolicies.CityPlanning)(set ? ((int)data.m_cityPlanningPolicies | mask) : ((int)data.m_cityPlanningPolicies & ~mask));
			break;
		case DistrictPolicies.Types.Special:
			data.m_specialPolicies = (DistrictPolicies.Special)(set ? ((int)data.m_specialPolicies | mask) : ((int)data.m_specialPolicies & ~mask));
			break;
		case DistrictPolicies.Types.Event:
			data.m_eventPolicies = (DistrictPolicies.Event)(set ? ((int)data.m_eventPolicies | mask) : ((int)data.m_eventPolicies & ~mask));
			break;
		// Other groups return here with no guide, label or overlay update.
		default:
			return;
		}
		// Only setting a policy retires the unused-policies guide.
		if (set) {
			m_policiesNotUsed.Disable();
		}
		// District labels show an icon for each policy set; district 0 has no label.
		if (district != 0) {
			m_namesModified = true;
		}
		// The policy overlay colours every cell by whether its district has the highlighted policy.
		if (m_highlightPolicy != DistrictPolicies.Policies.None) {
			AreaModified(0, 0, 511, 511, false);
		}
	}

	public partial class Data {
		/// <summary>
		/// Rebuilds what the save doesn't hold: style indices from the saved style names, each area's
		/// total alpha from the grids, the counts, and the area textures.
		/// </summary>
		public void AfterDeserialize(ColossalFramework.IO.DataSerializer s) {
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "DistrictManager");
			// The styles come with the custom content, loaded before the essential scenes count as
			// loaded.
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			DistrictManager instance = Singleton<DistrictManager>.instance;
			// The pools' buffer arrays, written in place.
			District[] districts = instance.m_districts.m_buffer;
			DistrictPark[] parks = instance.m_parks.m_buffer;
			// Styles are one-based; a saved style no longer loaded leaves the default (0).
			foreach (KeyValuePair<int, string> item in m_TempStyleMap) {
				for (int i = 0; i < instance.m_Styles.Length; i++) {
					if (instance.m_Styles[i].FullName == item.Value) {
						districts[item.Key].m_Style = (ushort)(i + 1);
						break;
					}
				}
			}
			Cell[] districtGrid = instance.m_districtGrid;
			// Each cell adds all four slot alphas to their areas. A default cell adds 255 to area
			// 0 and 0 to areas 1, 2 and 3, so a cell wholly inside one area gives that area 255.
			for (int j = 0; j < districtGrid.Length; j++) {
				districts[districtGrid[j].m_district1].m_totalAlpha += districtGrid[j].m_alpha1;
				districts[districtGrid[j].m_district2].m_totalAlpha += districtGrid[j].m_alpha2;
				districts[districtGrid[j].m_district3].m_totalAlpha += districtGrid[j].m_alpha3;
				districts[districtGrid[j].m_district4].m_totalAlpha += districtGrid[j].m_alpha4;
			}
			Cell[] parkGrid = instance.m_parkGrid;
			for (int k = 0; k < parkGrid.Length; k++) {
				parks[parkGrid[k].m_district1].m_totalAlpha += parkGrid[k].m_alpha1;
				parks[parkGrid[k].m_district2].m_totalAlpha += parkGrid[k].m_alpha2;
				parks[parkGrid[k].m_district3].m_totalAlpha += parkGrid[k].m_alpha3;
				parks[parkGrid[k].m_district4].m_totalAlpha += parkGrid[k].m_alpha4;
			}
			// The counts leave out the reserved entry 0, as in CreateDistrict and CreatePark.
			instance.m_districtCount = (int)instance.m_districts.ItemCount() - 1;
			instance.m_parkCount = (int)instance.m_parks.ItemCount() - 1;
			// Both grids are marked modified over 0 to 511 with the last argument true, unlike the
			// false used by the policy paths.
			instance.AreaModified(0, 0, 511, 511, true);
			instance.ParksAreaModified(0, 0, 511, 511, true);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "DistrictManager");
		}
	}
}
