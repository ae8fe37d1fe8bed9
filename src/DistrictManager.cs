using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public partial class DistrictManager : SimulationManagerBase<DistrictManager, DistrictProperties>, ISimulationManager, IRenderableManager {
	public const float DISTRICTGRID_CELL_SIZE = 19.2f;

	public const int DISTRICTGRID_RESOLUTION = 512;

	public const int MAX_DISTRICT_COUNT = 128;

	public const float CELL_AREA_TO_SQUARE = 5.76f;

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

	private int m_districtsModifiedX1;

	private int m_districtsModifiedZ1;

	private int m_districtsModifiedX2;

	private int m_districtsModifiedZ2;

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

	private bool m_namesModified;

	private int m_highlightDistrict;

	private int m_highlightPark;

	private object m_modifyLock;

	private DistrictPolicies.Policies m_highlightPolicy;

	private Texture2D m_districtTexture1;

	private Texture2D m_districtTexture2;

	private Texture2D m_parkTexture1;

	private Texture2D m_parkTexture2;

	private Color32[] m_colorBuffer;

	private ushort[] m_distanceBuffer;

	private ushort[] m_indexBuffer;

	private TempDistrictData[] m_tempData;

	private Mesh m_nameMesh;

	private Mesh m_iconMesh;

	private Material m_nameMaterial;

	private Material m_iconMaterial;

	private Material m_areaMaterial;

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

	public DistrictPolicies.Policies HighlightPolicy {
		get {
			return m_highlightPolicy;
		}
		set {
			if (m_highlightPolicy != value) {
				m_highlightPolicy = value;
				// Any policy highlight change marks the whole 512 x 512 grid dirty (0..511 on both
				// axes), because every cell's colour may depend on the highlighted policy.
				AreaModified(0, 0, 511, 511, false);
			}
		}
	}

	private void RequestCharacterInfo() {
		if (m_properties == null) {
			return;
		}
		UIDynamicFont uIDynamicFont = m_properties.m_areaNameFont as UIDynamicFont;
		if (uIDynamicFont == null) {
			return;
		}
		// Glyphs are requested only when the font reports itself dirty, which avoids re-queuing
		// every name on each callback.
		if (!UIFontManager.IsDirty(uIDynamicFont)) {
			return;
		}
		// Index 0 is skipped here and in every loop over areas in this class. Only slots with
		// flags set have names to request.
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
		// This is registered so the shared font can ask for all area-name glyphs before it
		// rebuilds its texture.
		UIFontManager.callbackRequestCharacterInfo = (UIFontManager.CallbackRequestCharacterInfo)Delegate.Combine(UIFontManager.callbackRequestCharacterInfo, new UIFontManager.CallbackRequestCharacterInfo(RequestCharacterInfo));
		m_districts = new Array8<District>(128u);
		m_parks = new Array8<DistrictPark>(128u);
		// There is one cell per grid square: 512 * 512 = 262144.
		m_districtGrid = new Cell[262144];
		m_parkGrid = new Cell[262144];
		for (int i = 0; i < m_districtGrid.Length; i++) {
			// Each cell starts fully owned by slot 0 at alpha 255, with the other three slots at
			// weight zero. The four slot indices are kept distinct (0..3).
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
		m_namesVisible = true;
		m_districtsVisible = false;
		m_parksVisible = false;
		m_districtsInfoVisible = false;
		m_parksInfoVisible = false;
		// -1 means nothing is highlighted.
		m_highlightDistrict = -1;
		m_highlightPark = -1;
		m_highlightPolicy = DistrictPolicies.Policies.None;
		// This holds one colour per grid cell, matching the 512 x 512 textures.
		m_colorBuffer = new Color32[262144];
		m_distanceBuffer = new ushort[65536];
		m_indexBuffer = new ushort[65536];
		m_tempData = new TempDistrictData[128];
		m_parkBuildingCount = new Dictionary<uint, int>();
		m_parkBuildingTypeCount = new int[10];
		// The textures are linear with no mipmaps and clamp at the edges, so edge cells don't wrap
		// around the map.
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
		// These entries are created at startup so the first district and park slots are taken
		// before any player area.
		CreateDistrict(out byte _);
		CreatePark(out byte _, DistrictPark.ParkType.None, DistrictPark.ParkLevel.None);
	}

	/// <summary>
	/// This frees the GPU objects this manager created. Materials may already have been freed by
	/// DestroyProperties, hence the null checks.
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
		// These subscriptions are removed in DestroyProperties. Both handlers rebuild names,
		// because glyph UVs change when the font texture is rebuilt or the language changes.
		Font.textureRebuilt += UpdateNamesCallback;
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}

	public override void DestroyProperties(DistrictProperties properties) {
		// Resources are released only when the properties being destroyed are the ones in use, so
		// a stale call leaves the current materials alone.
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

	private void UpdateNamesCallback(Font font) {
		// Only a rebuild of the area-name font affects these meshes.
		if (m_properties != null && m_properties.m_areaNameFont.baseFont == font) {
			UpdateNames();
		}
	}

	private void OnLocaleChanged() {
		if (m_properties != null) {
			UpdateNames();
		}
	}

	private void UpdateNames() {
		UIFontManager.Invalidate(m_properties.m_areaNameFont);
		// The flag is cleared before the build. A change raised while the build is running then
		// still triggers another rebuild.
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
			PositionData<DistrictPolicies.Policies>[] orderedEnumData = Utils.GetOrderedEnumData<DistrictPolicies.Policies>();
			for (int i = 1; i < 128; i++) {
				if (m_districts.m_buffer[i].m_flags == District.Flags.None) {
					continue;
				}
				string text = GetDistrictName(i);
				text += "\n";
				for (int j = 0; j < orderedEnumData.Length; j++) {
					if (IsDistrictPolicySet(orderedEnumData[j].enumValue, (byte)i)) {
						string text2 = "IconPolicy" + orderedEnumData[j].enumName;
						text = text + "<sprite " + text2 + "> ";
					}
				}
				if (text != null) {
					// The normal counts are taken before rendering. The loops below can then tell
					// which normals belong to this label and set them all to the label's world
					// anchor.
					int count = normals.Count;
					int count2 = normals2.Count;
					using (UIFontRenderer uIFontRenderer = m_properties.m_areaNameFont.ObtainRenderer()) {
						UIDynamicFont.DynamicFontRenderer dynamicFontRenderer = uIFontRenderer as UIDynamicFont.DynamicFontRenderer;
						if (dynamicFontRenderer != null) {
							dynamicFontRenderer.spriteAtlas = m_properties.m_areaIconAtlas;
							dynamicFontRenderer.spriteBuffer = uIRenderData2;
						}
						float num = 450f;
						// The default colour's channels tell label kinds apart. District names are
						// blue, industry areas red and park areas green, as set for parks below.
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
						if (vector.x > num) {
							// The backing quad spans -x..x around the label anchor. When the text
							// measures wider than the 450 limit, the half-width grows by only half
							// the overflow, and the text is re-measured with the wider limit. For
							// example, a measured width of 600 gives x = 450 + 150 * 0.5 = 525,
							// and the new limit becomes 600.
							x = num + (vector.x - num) * 0.5f;
							num = vector.x;
							uIFontRenderer.maxSize = new Vector2(num, 900f);
							vector = uIFontRenderer.MeasureString(text);
						}
						m_districts.m_buffer[i].m_nameSize = vector;
						vertices.Add(new Vector3(0f - x, 0f - vector.y, 1f));
						vertices.Add(new Vector3(0f - x, vector.y, 1f));
						vertices.Add(new Vector3(x, vector.y, 1f));
						vertices.Add(new Vector3(x, 0f - vector.y, 1f));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						colors.Add(new Color32(0, 0, 0, byte.MaxValue));
						uvs.Add(new Vector2(-1f, -1f));
						uvs.Add(new Vector2(-1f, 1f));
						uvs.Add(new Vector2(1f, 1f));
						uvs.Add(new Vector2(1f, -1f));
						// These are two triangles over the four quad corners just added: (0,1,3)
						// and (3,1,2) relative to the first corner.
						triangles.Add(vertices.Count - 4);
						triangles.Add(vertices.Count - 3);
						triangles.Add(vertices.Count - 1);
						triangles.Add(vertices.Count - 1);
						triangles.Add(vertices.Count - 3);
						triangles.Add(vertices.Count - 2);
						// This shifts the rendered text so its box is centred on the origin: the
						// left edge sits at -num/2 and the top at +height/2. That matches the
						// backing quad added above.
						uIFontRenderer.vectorOffset = new Vector3(num * -0.5f, vector.y * 0.5f, 0f);
						uIFontRenderer.Render(text, uIRenderData);
					}
					int count3 = vertices.Count;
					int count4 = normals.Count;
					Vector3 nameLocation = m_districts.m_buffer[i].m_nameLocation;
					// These normals are overwritten because they hold the anchor position, not a
					// surface normal. Each vertex of this label, including the backing quad, gets
					// the same nameLocation.
					for (int k = count; k < count4; k++) {
						normals[k] = nameLocation;
					}
					// Render may add vertices without adding matching normals. Padding up to the
					// vertex count keeps the normals array the same length as the vertices, which
					// Mesh requires.
					for (int l = count4; l < count3; l++) {
						normals.Add(nameLocation);
					}
					count3 = vertices2.Count;
					count4 = normals2.Count;
					// The same rule applies to the icon buffer: the sprites rendered into
					// uIRenderData2 must carry the same anchor as their label.
					for (int m = count2; m < count4; m++) {
						normals2[m] = nameLocation;
					}
					for (int n = count4; n < count3; n++) {
						normals2.Add(nameLocation);
					}
				}
			}
			for (int num2 = 1; num2 < 128; num2++) {
				if (m_parks.m_buffer[num2].m_flags == DistrictPark.Flags.None) {
					continue;
				}
				string text3 = string.Empty;
				if (m_parks.m_buffer[num2].m_mainGate != 0) {
					// Level stars are added only when the area has a main gate. One star is added
					// per level step, so a level value of 3 gives three stars.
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
						// A park can be industry, park or both. The red and green channels are set
						// independently, so both can be full.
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
			if (m_nameMesh == null) {
				m_nameMesh = new Mesh();
			}
			m_nameMesh.Clear();
			m_nameMesh.vertices = vertices.ToArray();
			m_nameMesh.normals = normals.ToArray();
			m_nameMesh.colors32 = colors.ToArray();
			m_nameMesh.uv = uvs.ToArray();
			m_nameMesh.triangles = triangles.ToArray();
			// The bounds span the whole map, 512 cells * 19.2 = 9830.4 per side, so the shared
			// mesh isn't culled while any label is on screen.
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
			uIRenderData.Release();
			uIRenderData2.Release();
		}
	}

	protected override void EndRenderingImpl(RenderManager.CameraInfo cameraInfo) {
		if (m_districtsVisible || m_districtsInfoVisible || m_parksVisible || m_parksInfoVisible) {
			// The dirty rectangle counts as empty when X2 < X1 or Z2 < Z1. Textures are rebuilt
			// only while a district or park view is showing. Otherwise the dirty rectangle is left
			// alone, so the pending update runs once a view is turned on.
			if (m_districtsModifiedX2 >= m_districtsModifiedX1 && m_districtsModifiedZ2 >= m_districtsModifiedZ1) {
				UpdateDistrictTexture();
			}
			if (m_parksModifiedX2 >= m_parksModifiedX1 && m_parksModifiedZ2 >= m_parksModifiedZ1) {
				UpdateParkTexture();
			}
		}
		// Names are rebuilt lazily here, and only while they are visible. A change made while
		// names are hidden keeps m_namesModified set until they are shown again.
		if (m_namesVisible && m_namesModified) {
			UpdateNames();
		}
	}

	public void RenderHighlight(RenderManager.CameraInfo cameraInfo, byte district, Color color) {
		// District 0 has no label, so nothing is drawn.
		if (district == 0) {
			return;
		}
		Vector3 nameLocation = m_districts.m_buffer[district].m_nameLocation;
		Vector2 nameSize = m_districts.m_buffer[district].m_nameSize;
		RenderHighlight(cameraInfo, color, nameLocation, nameSize);
	}

	public void RenderParkHighlight(RenderManager.CameraInfo cameraInfo, byte park, Color color) {
		// Park 0 has no label, so nothing is drawn.
		if (park == 0) {
			return;
		}
		Vector3 nameLocation = m_parks.m_buffer[park].m_nameLocation;
		Vector2 nameSize = m_parks.m_buffer[park].m_nameSize;
		RenderHighlight(cameraInfo, color, nameLocation, nameSize);
	}

	private static void RenderHighlight(RenderManager.CameraInfo cameraInfo, Color color, Vector3 position, Vector2 size) {
		float num = Vector3.Distance(position, cameraInfo.m_position);
		// The box scale grows with camera distance, so the highlight keeps pace with the on-screen
		// label size. For example, at a distance of 1000: 0.45 + 0.1 / 2 = 0.5.
		float num2 = num * 0.00045f + 0.1f / (1f + num * 0.001f);
		// The camera's right vector is flattened onto the ground so the box stays level when the
		// camera tilts.
		Vector3 vector = Vector3.Normalize(new Vector3(cameraInfo.m_right.x, 0f, cameraInfo.m_right.z));
		// This is the ground-plane perpendicular to the flattened right vector, used as the box's
		// depth axis.
		Vector3 vector2 = new Vector3(0f - vector.z, 0f, vector.x);
		// Ten units of padding keep the box slightly larger than the label. Half of the size is
		// used because the quad extends both ways from the anchor.
		vector *= (size.x + 10f) * 0.5f * num2;
		vector2 *= (size.y + 10f) * 0.5f * num2;
		Quad3 quad = default(Quad3);
		quad.a = position - vector - vector2;
		quad.b = position + vector - vector2;
		quad.c = position + vector + vector2;
		quad.d = position - vector + vector2;
		// Each highlight counts as one overlay draw call in the tool statistics.
		Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
		Singleton<RenderManager>.instance.OverlayEffect.DrawQuad(cameraInfo, color, quad, position.y, position.y, render: true, alphaBlend: true);
	}

	public void CheckOverlayAlpha(RenderManager.CameraInfo cameraInfo, byte district, ref float alpha) {
		// District 0 has no label, so the alpha is left unchanged.
		if (district == 0) {
			return;
		}
		Vector3 nameLocation = m_districts.m_buffer[district].m_nameLocation;
		Vector2 nameSize = m_districts.m_buffer[district].m_nameSize;
		CheckOverlayAlpha(cameraInfo, ref alpha, nameLocation, nameSize);
	}
}
