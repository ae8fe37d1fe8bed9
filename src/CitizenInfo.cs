using System;
using ColossalFramework.Globalization;
using UnityEngine;

// A person or animal prefab: who it stands for (class, gender, age phase, sub-culture), its size and
// speed, and the AI that moves it.
public class CitizenInfo : PrefabInfo
{
	public ItemClass m_class;

	public ItemClass.Availability m_availableIn = ItemClass.Availability.All;

	public Citizen.Gender m_gender;

	public Citizen.AgePhase m_agePhase;

	public Citizen.SubCulture m_subCulture;

	public GameObject m_lodObject;

	public Color m_color0 = Color.white;

	public float m_height = 1.8f;

	public float m_radius = 0.5f;

	public float m_walkSpeed = 1.5f;

	[NonSerialized]
	public CitizenAI m_citizenAI;

	[NonSerialized]
	public SkinnedMeshRenderer m_skinRenderer;

	public override void InitializePrefab()
	{
		base.InitializePrefab();
		if (m_class == null)
		{
			throw new PrefabException(this, "Class missing");
		}
		m_skinRenderer = GetComponentInChildren<SkinnedMeshRenderer>();
		m_citizenAI = GetComponent<CitizenAI>();
		if (m_citizenAI == null)
		{
			throw new PrefabException(this, "CitizenAI missing");
		}
		m_citizenAI.m_info = this;
		m_citizenAI.InitializeAI();
	}

	public override void DestroyPrefab()
	{
		if (m_citizenAI != null)
		{
			m_citizenAI.ReleaseAI();
			m_citizenAI = null;
		}
		m_skinRenderer = null;
		base.DestroyPrefab();
	}

	// A custom person takes the class, AI and movement of the loaded template it was made from;
	// false when that template is not loaded (as in another theme).
	public bool InitializeCustomPrefab(CustomAssetMetaData metaData)
	{
		CitizenInfo template = PrefabCollection<CitizenInfo>.FindLoaded(metaData.templateName);
		if (template == null)
		{
			return false;
		}
		m_class = template.m_class;
		m_gender = template.m_gender;
		m_agePhase = template.m_agePhase;
		m_subCulture = template.m_subCulture;
		m_walkSpeed = template.m_walkSpeed;
		if (GetComponent<CitizenAI>() == null && template.m_citizenAI != null)
		{
			base.gameObject.AddComponent(template.m_citizenAI.GetType());
		}
		return true;
	}

	public override PrefabAI GetAI()
	{
		return m_citizenAI;
	}

	public override ItemClass.Service GetService()
	{
		return (m_class != null) ? m_class.m_service : base.GetService();
	}

	public override ItemClass.SubService GetSubService()
	{
		return (m_class != null) ? m_class.m_subService : base.GetSubService();
	}

	public override string GetLocalizedTitle()
	{
		return Locale.Get("CITIZEN_TITLE", base.gameObject.name);
	}
}
