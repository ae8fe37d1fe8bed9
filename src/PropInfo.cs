using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

// A prop prefab: mesh and material, scale and colour ranges, weighted variations and the effects
// it plays.
public class PropInfo : PrefabInfo
{
	// What a prop marks on a building: a place where citizens hang around.
	[Flags]
	public enum DoorType
	{
		None = 0,
		HangAround = 1
	}

	[Serializable]
	public class Variation
	{
		public PropInfo m_prop;

		[NonSerialized]
		public PropInfo m_finalProp;

		public int m_probability = 100;
	}

	// An effect played at m_position (local to the prop) towards m_direction.
	[Serializable]
	public struct Effect
	{
		public EffectInfo m_effect;

		public Vector3 m_position;

		public Vector3 m_direction;
	}

	public PropInfoGen m_generatedInfo;

	public ItemClass m_class;

	public ItemClass.Placement m_placementStyle;

	public ItemClass.Availability m_availableIn = ItemClass.Availability.All;

	public GameObject m_lodObject;

	public Variation[] m_variations;

	public Effect[] m_effects;

	public DoorType m_doorType;

	// The vehicles that can park on the prop's parking spaces.
	public VehicleInfo.VehicleType m_parkingSpaceTypes;

	public float m_minScale = 1f;

	public float m_maxScale = 1f;

	public Color m_color0 = Color.white;

	public Color m_color1 = Color.white;

	public Color m_color2 = Color.white;

	public Color m_color3 = Color.white;

	public MilestoneInfo m_UnlockMilestone;

	[NonSerialized]
	public Mesh m_mesh;

	[NonSerialized]
	public Material m_material;

	[NonSerialized]
	public Mesh m_lodMesh;

	[NonSerialized]
	public Material m_lodMaterial;

	[NonSerialized]
	public bool m_requireHeightMap;

	[NonSerialized]
	public bool m_requireWaterMap;

	[NonSerialized]
	public bool m_hasEffects;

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
		MeshFilter filter = GetComponent<MeshFilter>();
		Renderer renderer = GetComponent<Renderer>();
		if (filter != null && renderer != null)
		{
			m_mesh = filter.sharedMesh;
			m_material = renderer.sharedMaterial;
			if (m_mesh == null)
			{
				throw new PrefabException(this, "Mesh missing");
			}
			if (m_material == null)
			{
				throw new PrefabException(this, "Material missing");
			}
			// Fences and floating props are drawn on the terrain and water maps.
			string tag = m_material.GetTag("PropType", false);
			m_requireWaterMap = tag == "Floating";
			m_requireHeightMap = m_requireWaterMap || tag == "Fence";
		}
		if (m_lodObject != null)
		{
			MeshFilter lodFilter = m_lodObject.GetComponent<MeshFilter>();
			Renderer lodRenderer = m_lodObject.GetComponent<Renderer>();
			m_lodMesh = (lodFilter != null) ? lodFilter.sharedMesh : null;
			m_lodMaterial = (lodRenderer != null) ? lodRenderer.sharedMaterial : null;
		}
		m_hasEffects = false;
		if (m_effects != null)
		{
			for (int i = 0; i < m_effects.Length; i++)
			{
				if (m_effects[i].m_effect != null)
				{
					m_effects[i].m_effect.InitializeEffect();
					m_hasEffects = true;
				}
			}
		}
		// Several props may share one generated info only if they use the same mesh; the first one
		// to initialize becomes its owner.
		if (m_generatedInfo.m_propInfo != null)
		{
			if (m_generatedInfo.m_propInfo.m_mesh != m_mesh)
			{
				throw new PrefabException(this, "Same generated info but different mesh (" + m_generatedInfo.m_propInfo.gameObject.name + ")");
			}
		}
		else
		{
			m_generatedInfo.m_propInfo = this;
		}
	}

	public override void DestroyPrefab()
	{
		if (m_effects != null)
		{
			for (int i = 0; i < m_effects.Length; i++)
			{
				if (m_effects[i].m_effect != null)
				{
					m_effects[i].m_effect.ReleaseEffect();
				}
			}
		}
		if (m_generatedInfo != null && m_generatedInfo.m_propInfo == this)
		{
			m_generatedInfo.m_propInfo = null;
		}
		m_mesh = null;
		m_material = null;
		m_lodMesh = null;
		m_lodMaterial = null;
		base.DestroyPrefab();
	}

	// A variation is used only when it is initialized or can be found loaded by name.
	public override void CheckReferences()
	{
		if (m_variations != null)
		{
			for (int i = 0; i < m_variations.Length; i++)
			{
				if (m_variations[i].m_prop != null)
				{
					if (m_variations[i].m_prop.m_prefabInitialized)
					{
						m_variations[i].m_finalProp = m_variations[i].m_prop;
					}
					else
					{
						m_variations[i].m_finalProp = PrefabCollection<PropInfo>.FindLoaded(m_variations[i].m_prop.gameObject.name);
					}
					if (m_variations[i].m_finalProp == null)
					{
						throw new PrefabException(this, "Referenced prop is not loaded (" + m_variations[i].m_prop.gameObject.name + ")");
					}
				}
			}
		}
	}

	// Probabilities are percentages of one roll in 0..99; the rest of the range keeps this prop.
	// The chosen prop is asked again, so variations can nest.
	public PropInfo GetVariation(ref Randomizer r)
	{
		if (m_variations != null && m_variations.Length != 0)
		{
			int roll = r.Int32(100u);
			for (int i = 0; i < m_variations.Length; i++)
			{
				roll -= m_variations[i].m_probability;
				if (roll < 0 && m_variations[i].m_finalProp != null)
				{
					return m_variations[i].m_finalProp.GetVariation(ref r);
				}
			}
		}
		return this;
	}

	// One of the four colours, or a blend between two neighbouring ones.
	public Color GetColor(ref Randomizer r)
	{
		switch (r.Int32(4u))
		{
		case 0:
			return Color.Lerp(m_color0, m_color1, r.Int32(1000u) * 0.001f);
		case 1:
			return Color.Lerp(m_color1, m_color2, r.Int32(1000u) * 0.001f);
		case 2:
			return Color.Lerp(m_color2, m_color3, r.Int32(1000u) * 0.001f);
		default:
			return Color.Lerp(m_color3, m_color0, r.Int32(1000u) * 0.001f);
		}
	}

	public void CalculateGeneratedInfo()
	{
		CalculateGeneratedInfo(GetComponentsInChildren<MeshFilter>(true));
	}

	// The bounds of the meshes, symmetric about the prop's vertical axis and measured from y = 0.
	public void CalculateGeneratedInfo(MeshFilter[] filters)
	{
		float minX = 0f;
		float maxX = 0f;
		float maxY = 0f;
		float minZ = 0f;
		float maxZ = 0f;
		for (int i = 0; i < filters.Length; i++)
		{
			if (filters[i].sharedMesh == null)
			{
				continue;
			}
			Vector3[] vertices = filters[i].sharedMesh.vertices;
			for (int j = 0; j < vertices.Length; j++)
			{
				minX = Mathf.Min(minX, vertices[j].x);
				maxX = Mathf.Max(maxX, vertices[j].x);
				maxY = Mathf.Max(maxY, vertices[j].y);
				minZ = Mathf.Min(minZ, vertices[j].z);
				maxZ = Mathf.Max(maxZ, vertices[j].z);
			}
		}
		m_generatedInfo.m_center = new Vector3(0f, maxY * 0.5f, 0f);
		m_generatedInfo.m_size = new Vector3(Mathf.Max(-minX, maxX) * 2f, maxY, Mathf.Max(-minZ, maxZ) * 2f);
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

	// The base cost of 1000 goes through the economy wrapper, as tree costs do.
	public override int GetConstructionCost()
	{
		int cost = 1000;
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, m_class.m_service, m_class.m_subService, m_class.m_level);
		return cost;
	}

	public override MilestoneInfo GetUnlockMilestone()
	{
		return m_UnlockMilestone;
	}

	public override string GetLocalizedTitle()
	{
		return Locale.Get("PROPS_TITLE", base.gameObject.name);
	}

	public override GeneratedString GetGeneratedTitle()
	{
		return new GeneratedString.Locale("PROPS_TITLE", base.gameObject.name);
	}

	public override string GetUncheckedLocalizedTitle()
	{
		if (Locale.Exists("PROPS_TITLE", base.gameObject.name))
		{
			return Locale.Get("PROPS_TITLE", base.gameObject.name);
		}
		return base.gameObject.name.SplitUppercase();
	}

	public override string GetLocalizedDescription()
	{
		return Locale.Get("PROPS_DESC", base.gameObject.name);
	}

	public override string GetLocalizedTooltip()
	{
		string tooltip = base.GetLocalizedTooltip();
		return TooltipHelper.Append(tooltip, TooltipHelper.Format(LocaleFormatter.Cost, LocaleFormatter.FormatCost(GetConstructionCost(), false)));
	}
}
