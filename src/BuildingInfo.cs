using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

// A building prefab: its class and AI, its lot in 8 m cells, and the sub-meshes, props, paths,
// sub-buildings and animal places placed relative to it.
public class BuildingInfo : BuildingInfoBase
{
	public enum ZoningMode
	{
		Straight,
		CornerLeft,
		CornerRight
	}

	public enum PlacementMode
	{
		Roadside,
		Shoreline,
		OnWater,
		OnGround,
		OnSurface,
		PathsideOrGround
	}

	public enum TrafficLights
	{
		Default,
		ForceOn,
		ForceOff
	}

	// A sub-mesh shown while the building's flags contain m_flagsRequired and none of
	// m_flagsForbidden; m_matrix (from m_position and m_angle) places it on the building.
	[Serializable]
	public class MeshInfo
	{
		public BuildingInfoBase m_subInfo;

		public Building.Flags m_flagsRequired;

		public Building.Flags m_flagsForbidden;

		public Vector3 m_position;

		public float m_angle;

		[NonSerialized]
		public Matrix4x4 m_matrix;

		public MeshInfo()
		{
		}

		public MeshInfo(MeshInfo source)
		{
			m_subInfo = source.m_subInfo;
			m_flagsRequired = source.m_flagsRequired;
			m_flagsForbidden = source.m_flagsForbidden;
			m_position = source.m_position;
			m_angle = source.m_angle;
			m_matrix = source.m_matrix;
		}

		// The asset editor edits a copy of the sub-mesh prefab, not the shared one.
		public void EditorInstantiateProperties()
		{
			if (m_subInfo != null)
			{
				m_subInfo = UnityEngine.Object.Instantiate(m_subInfo);
				m_subInfo.EditorInstantiateProperties();
			}
		}
	}

	// A prop or tree on the building: m_position and m_angle (degrees) are local to the building.
	// m_finalProp and m_finalTree are the prefabs actually used, set in InitializePrefab.
	[Serializable]
	public class Prop
	{
		public PropInfo m_prop;

		public TreeInfo m_tree;

		public Vector3 m_position;

		public float m_angle;

		public int m_probability = 100;

		// The prop appears only on lots at least this many cells long.
		public int m_requiredLength;

		public bool m_fixedHeight;

		// The prop's place in m_props, part of the seed that decides whether it appears.
		[NonSerialized]
		public int m_index;

		[NonSerialized]
		public PropInfo m_finalProp;

		[NonSerialized]
		public TreeInfo m_finalTree;

		[NonSerialized]
		public float m_radAngle;
	}

	// A net on the building: its node positions (local to the building), one curve target per
	// segment, and per-node traffic light, yield sign and lane connection settings.
	[Serializable]
	public class PathInfo
	{
		public NetInfo m_netInfo;

		public Vector3[] m_nodes;

		public Vector3[] m_curveTargets;

		public bool m_invertSegments;

		public float m_maxSnapDistance = 0.1f;

		public bool[] m_forbidLaneConnection;

		public TrafficLights[] m_trafficLights;

		public bool[] m_yieldSigns;

		[NonSerialized]
		public NetInfo m_finalNetInfo;
	}

	// A building placed together with this one; m_angle is in degrees.
	[Serializable]
	public class SubInfo
	{
		public BuildingInfo m_buildingInfo;

		public Vector3 m_position;

		public float m_angle;

		public bool m_fixedHeight = true;
	}

	// A place where the building keeps an animal, within m_radius of m_position.
	[Serializable]
	public class AnimalPlace
	{
		public CitizenInfo m_animal;

		public Vector3 m_position;

		public float m_radius;
	}

	public ItemClass m_class;

	public ItemClass.Placement m_placementStyle;

	public ItemClass.Availability m_availableIn = ItemClass.Availability.All;

	public PlacementMode m_placementMode;

	public ZoningMode m_zoningMode;

	public int m_cellWidth = 1;

	public int m_cellLength = 1;

	public MilestoneInfo m_UnlockMilestone;

	public MeshInfo[] m_subMeshes;

	public Prop[] m_props;

	public PathInfo[] m_paths;

	public SubInfo[] m_subBuildings;

	public AnimalPlace[] m_animalPlaces;

	public Prop[] m_enterDoors;

	public Vector2[] m_pavementAreas;

	public TerrainModify.Surface[] m_cellSurfaces;

	public bool m_circular;

	// The building keeps its own height instead of standing on the terrain.
	public bool m_fixedHeight;

	public bool m_fullPavement;

	public bool m_fullGravel;

	public bool m_clipTerrain = true;

	public bool m_expandFrontYard;

	public bool m_useColorVariations = true;

	public Color m_color0 = Color.white;

	public Color m_color1 = Color.white;

	public Color m_color2 = Color.white;

	public Color m_color3 = Color.white;

	public float m_maxHeightOffset = 10f;

	public float m_collisionHeight;

	public AudioInfo m_customLoopSound;

	public bool m_AssetEditorTemplate;

	public bool m_AssetEditorPillarTemplate;

	[NonSerialized]
	public BuildingAI m_buildingAI;

	[NonSerialized]
	public Vector3 m_size;

	[NonSerialized]
	public bool m_dontSpawnNormally;

	[NonSerialized]
	public bool m_hasPedestrianPaths;

	[NonSerialized]
	public VehicleInfo.VehicleType m_hasParkingSpaces;

	[NonSerialized]
	public PropInfo.DoorType m_doorMask;

	[NonSerialized]
	public bool m_anyMeshRequireWaterMap;

	[NonSerialized]
	public BuildingInfo m_collapsedInfo;

	[NonSerialized]
	public int m_collapsedRotations;

	[NonSerialized]
	public BuildingTypeGuide m_notUsedGuide;

	// Set for buildings that unlock individually (those with their own milestone), saved in the
	// user's game state so the unlock is kept between cities.
	[NonSerialized]
	public SavedBool m_unlocked;

	[NonSerialized]
	public bool m_alreadyUnlocked;

	public override void InitializePrefab()
	{
		base.InitializePrefab();
		if (m_class == null)
		{
			throw new PrefabException(this, "Class missing");
		}
		if (m_generatedInfo == null)
		{
			throw new PrefabException(this, "Generated info missing");
		}
		TempInitializePrefab();
		if (m_buildingAI == null)
		{
			throw new PrefabException(this, "BuildingAI missing");
		}
		m_buildingAI.m_info = this;
		m_buildingAI.InitializePrefab();
		MeshFilter filter = GetComponent<MeshFilter>();
		Renderer renderer = GetComponent<Renderer>();
		if (filter != null && renderer != null)
		{
			m_mesh = filter.sharedMesh;
			m_material = renderer.sharedMaterial;
		}
		if (m_lodObject != null)
		{
			MeshFilter lodFilter = m_lodObject.GetComponent<MeshFilter>();
			Renderer lodRenderer = m_lodObject.GetComponent<Renderer>();
			if (lodFilter != null)
			{
				m_lodMesh = lodFilter.sharedMesh;
			}
			if (lodRenderer != null)
			{
				m_lodMaterial = lodRenderer.sharedMaterial;
			}
		}
		if (m_material != null)
		{
			InitMeshInfo(m_size);
		}
		m_anyMeshRequireWaterMap = m_requireWaterMap;
		if (m_subMeshes != null)
		{
			for (int i = 0; i < m_subMeshes.Length; i++)
			{
				BuildingInfoBase subInfo = m_subMeshes[i].m_subInfo;
				if (subInfo == null)
				{
					throw new PrefabException(this, "Submesh missing");
				}
				subInfo.InitializePrefab();
				m_subMeshes[i].m_matrix.SetTRS(m_subMeshes[i].m_position, Quaternion.AngleAxis(m_subMeshes[i].m_angle, Vector3.down), Vector3.one);
				m_anyMeshRequireWaterMap |= subInfo.m_requireWaterMap;
			}
		}
		if (m_UnlockMilestone != null && m_placementStyle == ItemClass.Placement.Manual)
		{
			m_unlocked = new SavedBool("unlocked." + base.gameObject.name, Settings.userGameState, false);
		}
	}

	// The part of InitializePrefab that needs no meshes: the AI bound, the size and the final props,
	// trees and nets, with what they imply (door mask, pedestrian paths, parking spaces). Also used by
	// the asset importer on a template that is not fully set up yet.
	public void TempInitializePrefab()
	{
		m_buildingAI = GetComponent<BuildingAI>();
		m_size = (m_generatedInfo != null) ? m_generatedInfo.m_size : Vector3.zero;
		m_doorMask = PropInfo.DoorType.None;
		m_hasPedestrianPaths = false;
		m_hasParkingSpaces = VehicleInfo.VehicleType.None;
		if (m_props != null)
		{
			for (int i = 0; i < m_props.Length; i++)
			{
				Prop prop = m_props[i];
				prop.m_index = i;
				prop.m_radAngle = prop.m_angle * ((float)Math.PI / 180f);
				prop.m_finalProp = prop.m_prop;
				prop.m_finalTree = prop.m_tree;
				if (prop.m_finalProp != null)
				{
					m_doorMask |= prop.m_finalProp.m_doorType;
					m_hasParkingSpaces |= prop.m_finalProp.m_parkingSpaceTypes;
				}
			}
		}
		if (m_paths != null)
		{
			for (int i = 0; i < m_paths.Length; i++)
			{
				PathInfo path = m_paths[i];
				path.m_finalNetInfo = path.m_netInfo;
				if (path.m_finalNetInfo != null && path.m_finalNetInfo.m_hasPedestrianLanes)
				{
					m_hasPedestrianPaths = true;
				}
			}
		}
	}

	public override void DestroyPrefab()
	{
		if (m_buildingAI != null)
		{
			m_buildingAI.DestroyPrefab();
			m_buildingAI = null;
		}
		if (m_subMeshes != null)
		{
			for (int i = 0; i < m_subMeshes.Length; i++)
			{
				if (m_subMeshes[i].m_subInfo != null)
				{
					m_subMeshes[i].m_subInfo.DestroyPrefab();
				}
			}
		}
		DestroyMeshInfo();
		m_unlocked = null;
		base.DestroyPrefab();
	}

	public override void RefreshLevelOfDetail()
	{
		if (m_mesh != null)
		{
			RefreshLevelOfDetail(m_size);
		}
		if (m_subMeshes != null)
		{
			for (int i = 0; i < m_subMeshes.Length; i++)
			{
				m_subMeshes[i].m_subInfo.RefreshLevelOfDetail();
			}
		}
	}

	// Throws a PrefabException naming the first prop, tree, net, sub-building or animal that is
	// missing.
	public override void CheckReferences()
	{
		if (m_props != null)
		{
			for (int i = 0; i < m_props.Length; i++)
			{
				if (m_props[i].m_prop == null && m_props[i].m_tree == null)
				{
					throw new PrefabException(this, "Prop missing (" + i + ")");
				}
			}
		}
		if (m_paths != null)
		{
			for (int i = 0; i < m_paths.Length; i++)
			{
				if (m_paths[i].m_netInfo == null)
				{
					throw new PrefabException(this, "Path net missing (" + i + ")");
				}
			}
		}
		if (m_subBuildings != null)
		{
			for (int i = 0; i < m_subBuildings.Length; i++)
			{
				if (m_subBuildings[i].m_buildingInfo == null)
				{
					throw new PrefabException(this, "Sub-building missing (" + i + ")");
				}
			}
		}
		if (m_animalPlaces != null)
		{
			for (int i = 0; i < m_animalPlaces.Length; i++)
			{
				if (m_animalPlaces[i].m_animal == null)
				{
					throw new PrefabException(this, "Animal missing (" + i + ")");
				}
			}
		}
	}

	// Called once per frame after the instances are drawn: the prefab and its sub-meshes count as
	// rendered while they still have low-detail instances waiting to be drawn.
	public void UpdatePrefabInstances()
	{
		m_rendered |= m_lodCount != 0;
		if (m_subMeshes != null)
		{
			for (int i = 0; i < m_subMeshes.Length; i++)
			{
				BuildingInfoBase subInfo = m_subMeshes[i].m_subInfo;
				if (subInfo != null)
				{
					subInfo.m_rendered |= subInfo.m_lodCount != 0;
				}
			}
		}
	}

	// Puts the building's state, object index and colour into the shared material block before
	// its meshes are drawn; the active state and variation drive an animated building.
	public void SetRenderParameters(ushort buildingID, Vector3 position, Quaternion rotation, Vector4 buildingState, Vector4 objectIndex, float activeState, int variation, bool colorizeProps, Color color, Color secondary)
	{
		BuildingManager instance = Singleton<BuildingManager>.instance;
		instance.m_materialBlock.Clear();
		instance.m_materialBlock.SetVector(instance.ID_BuildingState, buildingState);
		instance.m_materialBlock.SetVector(instance.ID_ObjectIndex, objectIndex);
		instance.m_materialBlock.SetColor(instance.ID_Color, color);
		Animator animator = GetComponent<Animator>();
		if (animator != null)
		{
			animator.SetFloat(instance.ID_State, activeState);
			if (variation != -1000000)
			{
				animator.SetFloat(instance.ID_Speed, variation);
			}
		}
	}

	public override PrefabAI GetAI()
	{
		return m_buildingAI;
	}

	public override ItemClass.Service GetService()
	{
		return (m_class != null) ? m_class.m_service : base.GetService();
	}

	public override ItemClass.SubService GetSubService()
	{
		return (m_class != null) ? m_class.m_subService : base.GetSubService();
	}

	public override ItemClass.Level GetClassLevel()
	{
		return (m_class != null) ? m_class.m_level : base.GetClassLevel();
	}

	public override int GetConstructionCost()
	{
		return (m_buildingAI != null) ? m_buildingAI.GetConstructionCost() : 0;
	}

	public override int GetMaintenanceCost()
	{
		return (m_buildingAI != null) ? m_buildingAI.GetMaintenanceCost() : 0;
	}

	public override bool CanBeBuilt()
	{
		return m_buildingAI == null || m_buildingAI.CanBeBuilt();
	}

	public override MilestoneInfo GetUnlockMilestone()
	{
		return (m_buildingAI != null) ? m_buildingAI.GetUnlockMilestone() : m_UnlockMilestone;
	}

	public override string GetLocalizedTitle()
	{
		return Locale.Get("BUILDING_TITLE", base.gameObject.name);
	}

	public override GeneratedString GetGeneratedTitle()
	{
		return new GeneratedString.Locale("BUILDING_TITLE", base.gameObject.name);
	}

	public override string GetUncheckedLocalizedTitle()
	{
		if (Locale.Exists("BUILDING_TITLE", base.gameObject.name))
		{
			return Locale.Get("BUILDING_TITLE", base.gameObject.name);
		}
		return base.gameObject.name.SplitUppercase();
	}

	public override string GetLocalizedDescription()
	{
		return Locale.Get("BUILDING_DESC", base.gameObject.name);
	}

	public override string GetLocalizedDescriptionShort()
	{
		return Locale.Get("BUILDING_SHORT_DESC", base.gameObject.name);
	}

	public override string GetLocalizedTooltip()
	{
		string tooltip = base.GetLocalizedTooltip();
		if (m_buildingAI != null)
		{
			tooltip = TooltipHelper.Append(tooltip, m_buildingAI.GetLocalizedTooltip());
		}
		return tooltip;
	}

	public override void RenderMesh(RenderManager.CameraInfo cameraInfo)
	{
		BuildingDecoration.RenderBuildingMesh(cameraInfo, this);
	}

	public override void LoadDecorations()
	{
		BuildingDecoration.LoadDecorations(this);
	}

	public override void SaveDecorations()
	{
		BuildingDecoration.SaveDecorations(this);
	}

	public override void GetDecorationArea(out int width, out int length, out float offset)
	{
		m_buildingAI.GetDecorationArea(out width, out length, out offset);
	}

	public override void EnsureCellSurface()
	{
		BuildingDecoration.EnsureCellSurface(this);
	}

	public override void SetCellSurface(int index, TerrainModify.Surface surface)
	{
		if (m_cellSurfaces != null && index >= 0 && index < m_cellSurfaces.Length)
		{
			m_cellSurfaces[index] = surface;
		}
	}

	public override int GetWidth()
	{
		return m_cellWidth;
	}

	public override int GetLength()
	{
		return m_cellLength;
	}

	public override void SetWidth(int width)
	{
		m_cellWidth = width;
	}

	public override void SetLength(int length)
	{
		m_cellLength = length;
	}

	public override void GetWidthRange(out int minWidth, out int maxWidth)
	{
		m_buildingAI.GetWidthRange(out minWidth, out maxWidth);
	}

	public override void GetLengthRange(out int minLength, out int maxLength)
	{
		m_buildingAI.GetLengthRange(out minLength, out maxLength);
	}
}
