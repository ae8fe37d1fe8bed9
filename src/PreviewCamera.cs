/*
 * Renders one prefab's mesh into an off-screen RenderTexture shown on a UI sprite, with mouse-drag
 * orbit and zoom. The outer component owns the camera, the texture and the view state.
 * InfoRenderer holds the target mesh, material, bounds and a reusable property block. Each
 * LateUpdate keeps the camera fixed on the negative Z axis at a distance scaled from the mesh's
 * bounding radius, builds a model matrix that spins the mesh about its bounds center, and has
 * InfoRenderer issue DrawMesh calls limited to that camera. InfoRenderer.Initialize, called from
 * Awake, must run before Render, since it creates the property block and cube mesh.
 */
using System;
using UnityEngine;
using System.Linq;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;


public class PreviewCamera : MonoBehaviour {

	/// <summary>
	/// Scales sprite size to texture resolution; at 1 the texture matches the sprite's pixel size.
	/// </summary>
	static readonly int kMultiplier = 1;

	[Serializable]
	public class InfoRenderer  {
		public Material m_PreviewCubeMaterial;
	    Camera m_TargetCamera;
        private MaterialPropertyBlock m_MaterialBlock;
        Mesh m_PreviewCube;

        /// <summary>
        /// Local-space box around m_Mesh's vertices; RecalculateBounds makes it always include the
        /// origin.
        /// </summary>
        Bounds m_Bounds = new Bounds();

        Mesh m_Mesh;
        Material m_Material;
        PrefabInfo m_PrefabInfo;

        // Helpers
        private BuildingInfo buildingInfo
        {
            get { return m_PrefabInfo != null && m_PrefabInfo is BuildingInfo ? (BuildingInfo)m_PrefabInfo : null; }
        }

        private VehicleInfo vehicleInfo
        {
            get { return m_PrefabInfo != null && m_PrefabInfo is VehicleInfo ? (VehicleInfo)m_PrefabInfo : null; }
        }


        public void RecalculateBounds()
        {
            // Starting from a zero-size box at the origin keeps the origin inside: vertices
            // spanning x 2..4 give bounds x 0..4. With no mesh the extents stay zero.
            m_Bounds = new Bounds(Vector3.zero, Vector3.zero);

            if (m_Mesh != null)
            {
                foreach (var v in m_Mesh.vertices)
                {
                    m_Bounds.Encapsulate(v);
                }
            }
        }

        /// <summary>
        /// Uses a MeshFilter plus MeshRenderer on the object itself, else the first
        /// SkinnedMeshRenderer found in it or its children. With neither, all state is cleared, so
        /// hasMesh turns false and LateUpdate stops drawing. Bounds are recomputed on every path.
        /// </summary>
        public void SetTarget(GameObject go)
        {
            if (go != null)
            {
                var filter = go.GetComponent<MeshFilter>();
                var renderer = go.GetComponent<MeshRenderer>();

                // skinned mesh handling
                var skinnedMesh = go.GetComponentInChildren<SkinnedMeshRenderer>();


                // get prefab info
                m_PrefabInfo = go.GetComponent<PrefabInfo>();


                if (filter != null && renderer != null)
                {
                    m_Mesh = filter.sharedMesh;
                    m_Material = renderer.sharedMaterial;
                }
                else if (skinnedMesh != null)
                {
                    m_Mesh = skinnedMesh.sharedMesh;
                    m_Material = skinnedMesh.sharedMaterial;
                }
                else
                {
                    m_PrefabInfo = null;
                    m_Mesh = null;
                    m_Material = null;
                }
            }
            else
            {
                m_PrefabInfo = null;
                m_Mesh = null;
                m_Material = null;
            }

			RecalculateBounds();
        }

        public Matrix4x4 matrix { get; set; }
        public bool hasMesh { get { return m_Mesh != null; } }
        public Bounds bounds { get { return m_Bounds; } }
        public float burnedAmount { get; set; }
        public bool showGrid { get; set; }

		/// <summary>
		/// FullShading changes a global shader keyword, so it affects every material, not just this
		/// preview.
		/// </summary>
		public void Initialize(Camera camera)
		{
			FullShading();
	        m_MaterialBlock = new MaterialPropertyBlock();
	        m_PreviewCube   = CreatePreviewCube();
	        m_TargetCamera = camera;
		}

        public static void FullShading()
        {
            Shader.DisableKeyword("LIGHTING_ONLY");
        }

        public static void LightingOnly()
        {
            Shader.EnableKeyword("LIGHTING_ONLY");
        }

        /// <summary>
        /// Unit cube centered on the origin with 8 shared corners and 12 triangles; sharing corners
        /// makes RecalculateNormals average normals across faces.
        /// </summary>
        private static Mesh CreatePreviewCube()
        {
            Mesh mesh = new Mesh();

            Vector3[] verticies = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f),
                new Vector3(-0.5f,  0.5f, -0.5f),
                new Vector3( 0.5f,  0.5f, -0.5f),
                new Vector3( 0.5f, -0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f,  0.5f),
                new Vector3(-0.5f,  0.5f,  0.5f),
                new Vector3( 0.5f,  0.5f,  0.5f),
                new Vector3( 0.5f, -0.5f,  0.5f)
            };
            int[] indicies = new int[]
            {
                0, 1, 2, 2, 3, 0, 
                1, 5, 6, 6, 2, 1,
                3, 2, 6, 6, 7, 3,
                4, 5, 1, 1, 0, 4,
                0, 3, 7, 7, 4, 0,
                7, 6, 5, 5, 4, 7
            };

            mesh.vertices = verticies;
            mesh.triangles = indicies;
            mesh.RecalculateNormals();
            return mesh;
        }

        private void DrawCube(Vector3 position, Vector3 scale, Color color)
        {
            m_MaterialBlock.Clear();

            m_MaterialBlock.SetColor("_Color", color);
			
            // Scale applies first, then offset, then the preview model matrix; scale (8,1,8) at y
            // -0.5 gives a slab whose top sits at y 0.
            var matrix = this.matrix * Matrix4x4.TRS(position, Quaternion.identity, Vector3.one) * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scale);
            // The Offscreen layer plus the camera argument restrict the draw to the preview
            // camera; the cube casts no shadows but receives them.
            Graphics.DrawMesh(m_PreviewCube, matrix, m_PreviewCubeMaterial, LayerMask.NameToLayer("Offscreen"), m_TargetCamera, 0, m_MaterialBlock, false, true);
        }

        public void Render()
        {
            if (m_Mesh != null)
            {
                // Cleared every frame so properties set for a previous target type do not carry
                // over.
                m_MaterialBlock.Clear();

                // burned handling
                if (buildingInfo != null)
                {
                    // burnedAmount goes into the x component of the building-state vector.
                    Vector4 vector = new Vector4(this.burnedAmount, 1000f, 0f, 0f);
                    Vector4 colorLocation = RenderManager.GetColorLocation(0u);
                    var bm = Singleton<BuildingManager>.instance;
                    m_MaterialBlock.SetVector(bm.ID_BuildingState, vector);
                    m_MaterialBlock.SetVector(bm.ID_ObjectIndex, colorLocation);
                }
                else if (vehicleInfo != null)
                {
                    var vm = Singleton<VehicleManager>.instance;
                    m_MaterialBlock.SetVectorArray(vm.ID_TyreLocation, vehicleInfo.m_generatedInfo.m_tyres);
                }
                else if ((m_Material != null) && (m_Material.shader.name.StartsWith("Custom/Net")))
                {
                    var nm = Singleton<NetManager>.instance;
                    m_MaterialBlock.SetVector(nm.ID_ObjectIndex, RenderManager.DefaultColorLocation);
                    m_MaterialBlock.SetColor(nm.ID_Color, new Color(0.5f, 0.5f, 0.5f, 0));
                    if (m_Material.GetTag("NetType", false) == "TerrainSurface")
                    {
                        Texture gridA;
                        Texture gridB;
                        Vector4 mapping;
                        Singleton<TerrainManager>.instance.GetSurfaceMapping(Vector3.zero, out gridA, out gridB, out mapping);
                        if (gridA != null)
                        {
                            m_MaterialBlock.SetTexture(nm.ID_SurfaceTexA, gridA);
                            m_MaterialBlock.SetTexture(nm.ID_SurfaceTexB, gridB);
                            m_MaterialBlock.SetVector(nm.ID_SurfaceMapping, mapping);
                        }
                    }
                }
                Graphics.DrawMesh(m_Mesh, this.matrix, m_Material, LayerMask.NameToLayer("Offscreen"), m_TargetCamera, 0, this.m_MaterialBlock, true, true);
            }
            // Rows are padded to at least 4. Padding goes after the real rows (num3) when
            // m_expandFrontYard is set, otherwise before them (num2). Example: cellLength 2
            // without front-yard expansion gives num2 2 and num 4, so rows 0 and 1 are padding.
            if (this.buildingInfo != null && this.showGrid)
            {
                int num = this.buildingInfo.m_cellLength;
                int num2 = 0;
                int num3 = 0;
                if (num < 4)
                {
                    if (this.buildingInfo.m_expandFrontYard)
                    {
                        num3 = 4 - num;
                    }
                    else
                    {
                        num2 = 4 - num;
                    }
                    num = 4;
                }
                Color color = Color.white;
                for (int i = 0; i < num; i++)
                {
                    for (int j = 0; j < this.buildingInfo.m_cellWidth; j++)
                    {
                        // Padding rows get a blue checkerboard; real rows are tinted by the
                        // pavement, gravel or default flags. (j + i) & 1 alternates the two
                        // shades.
                        if (i < num2 || i >= num - num3)
                        {
                            color = (((j + i & 1) == 0) ? new Color(0.1f, 0.2f, 0.5f, 0.75f) : new Color(0.2f, 0.4f, 1f, 0.75f));
                        }
                        else if (this.buildingInfo.m_fullPavement)
                        {
                            color = (((j + i & 1) == 0) ? new Color(0.5f, 0.5f, 0.5f, 0.75f) : new Color(0.7f, 0.7f, 0.7f, 0.75f));
                        }
                        else if (this.buildingInfo.m_fullGravel)
                        {
                            color = (((j + i & 1) == 0) ? new Color(0.5f, 0.2f, 0.1f, 0.75f) : new Color(0.7f, 0.4f, 0.2f, 0.75f));
                        }
                        else
                        {
                            color = (((j + i & 1) == 0) ? new Color(0.2f, 0.5f, 0.1f, 0.75f) : new Color(0.4f, 1f, 0.2f, 0.75f));
                        }
                        // Cells are 8 units square and centered across the width; z shifts by num2
                        // so padding sits behind the real lot. Example cellWidth 2, cellLength 2,
                        // num2 2: x is -4 and 4; rows 0..3 land at z -20, -12, -4, 4.
                        this.DrawCube(new Vector3(((float)j - (float)this.buildingInfo.m_cellWidth * 0.5f + 0.5f) * 8f, -0.5f, ((float)i - (float)this.buildingInfo.m_cellLength * 0.5f - (float)num2 + 0.5f) * 8f), new Vector3(8f, 1f, 8f), color);
                    }
                }
                // Three strips start at the lot's front edge, cellLength*4 + num3*8: a 3-unit
                // light strip (0..3), a 10-unit dark strip (3..13) and another 3-unit light strip
                // (13..16), each 2 units wider than the lot on both sides.
                this.DrawCube(new Vector3(0f, -0.5f, (float)this.buildingInfo.m_cellLength * 4f + (float)num3 * 8f + 1.5f), new Vector3((float)this.buildingInfo.m_cellWidth * 8f + 4f, 1f, 3f), new Color(0.6f, 0.6f, 0.6f, 0.75f));
                this.DrawCube(new Vector3(0f, -0.5f, (float)this.buildingInfo.m_cellLength * 4f + (float)num3 * 8f + 14.5f), new Vector3((float)this.buildingInfo.m_cellWidth * 8f + 4f, 1f, 3f), new Color(0.6f, 0.6f, 0.6f, 0.75f));
                this.DrawCube(new Vector3(0f, -0.5f, (float)this.buildingInfo.m_cellLength * 4f + (float)num3 * 8f + 8f), new Vector3((float)this.buildingInfo.m_cellWidth * 8f + 4f, 1f, 10f), new Color(0.2f, 0.2f, 0.2f, 0.75f));
            }
        }
    }

    /// <summary>
    /// Passes through to InfoRenderer so callers need not reach into it.
    /// </summary>
    public float burnedAmount
    {
        get { return m_InfoRenderer.burnedAmount; }
        set { m_InfoRenderer.burnedAmount = value; }
    }

    public bool showGrid
    {
        get { return m_InfoRenderer.showGrid; }
        set { m_InfoRenderer.showGrid = value; }
    }

    Camera m_TargetCamera;
    RenderTexture m_RenderTexture;
    public UITextureSprite m_Preview;
    public InfoRenderer m_InfoRenderer = new InfoRenderer();

    /// <summary>
    /// Lets the target setter ignore reassignment of the same object, so the zoom level survives.
    /// </summary>
    GameObject m_CachedTarget;

    /// <summary>
    /// x is yaw, y is pitch in degrees; MovingMouse clamps pitch to -90..90.
    /// </summary>
    Vector2 m_PreviewDir = new Vector2(120f, -20f);
    /// <summary>
    /// A multiple of the bounding radius, not a world distance.
    /// </summary>
    float m_Distance = 4f;


    /// <summary>
    /// Needs m_TargetCamera, which Awake sets. Alpha 0 clears the background to transparent.
    /// </summary>
    public bool alpha
    {
        set
        {
            var color = this.m_TargetCamera.backgroundColor;
            color.a = (value ? 0 : 1);
            this.m_TargetCamera.backgroundColor = color;
        }
    }

    public UITextureSprite preview {
        set {
            if(m_Preview != value)
            {
                m_Preview = value;
                Setup();
            }
        }
    }

    /// <summary>
    /// If sprite is already the current preview, size is ignored and nothing is rebuilt.
    /// </summary>
    public void SetPreview(UITextureSprite sprite, Vector2 size)
    {
        if(m_Preview != sprite)
        {
            m_Preview = sprite;
            size = size * (float)kMultiplier;
            Setup((int)size.x, (int)size.y);
        }
    }

    public RenderTexture targetTexture {
        get { return m_RenderTexture; }
    }

    public GameObject target {
        set {
        	if(value != m_CachedTarget)
        	{
            	m_CachedTarget = value;

                m_InfoRenderer.SetTarget(value);
                // A new target always starts at the default zoom.
                m_Distance = 4f;
        	}
        }
    }

    public void ResetDistance()
    {
        m_Distance = 4f;
    }

    public void RecalculateBounds()
    {
        m_InfoRenderer.RecalculateBounds();
    }

	void Awake() {
	    m_TargetCamera = GetComponent<Camera>();
        m_InfoRenderer.Initialize(m_TargetCamera);
	}

	void Setup() {
        if (m_Preview != null){
            // Float sprite sizes are truncated to whole pixels.
            int width = ((int)m_Preview.width) * kMultiplier;
            int height = ((int)m_Preview.height) * kMultiplier;
            Setup(width, height);
        }
	}

    void Setup(int width, int height)
    {
        if (m_Preview != null)
        {
            // Runs first so re-running Setup for the same sprite, as OnEnable does, does not
            // subscribe MovingMouse twice, and the previous texture is destroyed before a new one
            // replaces it.
            Release();

            // 24-bit depth buffer; ARGB32 keeps an alpha channel for the alpha property.
            m_RenderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            m_RenderTexture.hideFlags = HideFlags.HideAndDontSave;
            m_TargetCamera.targetTexture = m_RenderTexture;
            m_TargetCamera.pixelRect = new Rect(0, 0, width, height);
            m_TargetCamera.fieldOfView = 30;
            m_Preview.texture = m_RenderTexture;
            m_Preview.eventMouseMove += MovingMouse;
        }
    }

	void Release() {
        if (m_Preview != null)
        {
            m_Preview.eventMouseMove -= MovingMouse;
            if (m_RenderTexture != null)
            {
                // The camera is detached before the texture is destroyed, so it never points at a
                // destroyed texture.
                m_TargetCamera.targetTexture = null;
                DestroyImmediate(m_RenderTexture);
            }
        }
	}

	void OnEnable(){
		Setup();
	}

	void OnDisable()
    {
        Release();
    }

    void MovingMouse(UIComponent comp, UIMouseEventParameter p)
    {
        // Left or middle drag orbits; right drag zooms. Only events from the preview sprite count,
        // and only while a mesh is loaded.
        if (m_InfoRenderer.hasMesh && (p.source == m_Preview))
        {
            if (p.buttons.IsFlagSet(UIMouseButton.Left) || p.buttons.IsFlagSet(UIMouseButton.Middle))
            {
                Vector2 v = p.moveDelta;

                // invert y axis for it more intuitive
                v.y = -v.y;

                // Dividing by the smaller side makes a drag across that whole side turn 140
                // degrees times the UI ratio.
                m_PreviewDir -= v / Mathf.Min(m_Preview.width, m_Preview.height) * m_Preview.GetUIView().ratio * 140f;
                m_PreviewDir.y = Mathf.Clamp(m_PreviewDir.y, -90, 90);

                p.Use();
            }
            if (p.buttons.IsFlagSet(UIMouseButton.Right))
            {
                Vector2 v = p.moveDelta;

                // invert y axis for it more intuitive
                v.y = -v.y;

                // A drag over the full height changes the zoom multiplier by 40 times the UI
                // ratio.
                m_Distance += v.y / m_Preview.height * m_Preview.GetUIView().ratio * 40f;
                
                var minDist = 6f;
                var radius = m_InfoRenderer.bounds.extents.magnitude;
                var maxRadius = radius + 16f;
                // maxDist = 6*(r+16)/r, so small objects may zoom out further relative to their
                // size: r 4 gives 30, r 80 gives 7.2. The lower limit is 4, not minDist.
                var maxDist = minDist * maxRadius / radius;

                m_Distance = Mathf.Clamp(m_Distance, 4f, maxDist);
                p.Use();
            }
        }
    }

	public void LateUpdate() {
        if (m_InfoRenderer.hasMesh)
        {
            var bounds = m_InfoRenderer.bounds;

            var radius = bounds.extents.magnitude;

            var maxRadius = radius + 16f;

            var dist = radius * m_Distance;

            // The camera stays fixed looking down +Z; orbiting rotates the model instead.
            m_TargetCamera.transform.position = -Vector3.forward * dist;
            m_TargetCamera.transform.rotation = Quaternion.identity;
            // Clip planes bracket dist by 1.5*(radius+16) so the grid strips fit. Example r 10,
            // m_Distance 4: dist 40, near 1, far 79.
            m_TargetCamera.nearClipPlane = Mathf.Max(dist - maxRadius * 1.5f, 0.01f);
            m_TargetCamera.farClipPlane = dist + maxRadius * 1.5f;

            // Yaw is applied first, then pitch about the world X axis.
            var rotation = Quaternion.Euler(m_PreviewDir.y, 0, 0) * Quaternion.Euler(0, m_PreviewDir.x, 0);

            // TRS rotates then translates, so a point p maps to rotation*(p - center), putting the
            // bounds center at the origin the camera faces.
            var pos = rotation * -bounds.center;

            // The same matrix positions both the mesh and the grid cubes, so they orbit together.
            m_InfoRenderer.matrix = Matrix4x4.TRS(pos, rotation, Vector3.one);

            m_InfoRenderer.Render();
        }
    }
}
