/*
 * Base for build panels that share a set of tooltip components held in static fields. Each
 * property finds its named UI component on first use and caches it. Awake hides all nine and,
 * while the map is still empty, keys each tooltip by the hash of its BindPropertyByKey component.
 * GetTooltipBox returns the mapped tooltip in game mode and the general one otherwise. OnDestroy
 * clears the map and the caches, so the next instance looks every component up again.
 */
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.UI;
using UnityEngine;

public abstract class GeneratedPanel : ToolsModifierControl
{
	/// <summary>
	/// Static, so it is shared by every panel; OnDestroy resets it to false.
	/// </summary>
	protected static bool m_IsRefreshing;

	private static UIComponent m_Tooltip;

	private static UIComponent m_RoadTooltip;

	private static UIComponent m_AdvancedTooltip;

	private static UIComponent m_AdvancedTooltipDetail;

	private static UIComponent m_ParkTooltipDetail;

	private static UIComponent m_IndustryBuildingTooltipDetail;

	private static UIComponent m_IndustryMainBuildingTooltipDetail;

	private static UIComponent m_UniqueFactoryTooltipDetail;

	private static UIComponent m_LandscapingTooltip;

	/// <summary>
	/// Keyed by GetHashCode of each tooltip's BindPropertyByKey and filled only while it is empty.
	/// </summary>
	private static Dictionary<int, UIComponent> m_TooltipHashMap = new Dictionary<int, UIComponent>();

	public static UIComponent tooltipBox
	{
		get
		{
			// Searched again only while the cache is null; Unity's null check also treats a
			// destroyed component as null.
			if (m_Tooltip == null)
			{
				m_Tooltip = UIView.Find("InfoTooltip");
			}
			return m_Tooltip;
		}
	}

	public static UIComponent roadTooltipBox
	{
		get
		{
			if (m_RoadTooltip == null)
			{
				m_RoadTooltip = UIView.Find("InfoRoadTooltip");
			}
			return m_RoadTooltip;
		}
	}

	public static UIComponent landscapingTooltipBox
	{
		get
		{
			if (m_LandscapingTooltip == null)
			{
				m_LandscapingTooltip = UIView.Find("InfoLandscapingTooltip");
			}
			return m_LandscapingTooltip;
		}
	}

	public static UIComponent advancedTooltipBox
	{
		get
		{
			if (m_AdvancedTooltip == null)
			{
				m_AdvancedTooltip = UIView.Find("InfoAdvancedTooltip");
			}
			return m_AdvancedTooltip;
		}
	}

	public static UIComponent advancedDetailTooltipBox
	{
		get
		{
			if (m_AdvancedTooltipDetail == null)
			{
				m_AdvancedTooltipDetail = UIView.Find("InfoAdvancedTooltipDetail");
			}
			return m_AdvancedTooltipDetail;
		}
	}

	public static UIComponent parkTooltipBox
	{
		get
		{
			if (m_ParkTooltipDetail == null)
			{
				m_ParkTooltipDetail = UIView.Find("InfoParkTooltipDetail");
			}
			return m_ParkTooltipDetail;
		}
	}

	public static UIComponent industryBuildingTooltipBox
	{
		get
		{
			if (m_IndustryBuildingTooltipDetail == null)
			{
				m_IndustryBuildingTooltipDetail = UIView.Find("InfoIndustryBuildingTooltipDetail");
			}
			return m_IndustryBuildingTooltipDetail;
		}
	}

	public static UIComponent industryMainBuildingTooltipBox
	{
		get
		{
			if (m_IndustryMainBuildingTooltipDetail == null)
			{
				m_IndustryMainBuildingTooltipDetail = UIView.Find("InfoIndustryMainBuildingTooltipDetail");
			}
			return m_IndustryMainBuildingTooltipDetail;
		}
	}

	public static UIComponent uniqueFactoryTooltipBox
	{
		get
		{
			if (m_UniqueFactoryTooltipDetail == null)
			{
				m_UniqueFactoryTooltipDetail = UIView.Find("InfoUniqueFactoryTooltipDetail");
			}
			return m_UniqueFactoryTooltipDetail;
		}
	}

	public virtual void CleanPanel()
	{
	}

	public virtual void RefreshPanel()
	{
	}

	/// <summary>
	/// Every tooltip name must resolve to a component here, since each one is hidden before the
	/// hash map is built.
	/// </summary>
	protected virtual void Awake()
	{
		tooltipBox.Hide();
		roadTooltipBox.Hide();
		advancedTooltipBox.Hide();
		advancedDetailTooltipBox.Hide();
		landscapingTooltipBox.Hide();
		parkTooltipBox.Hide();
		industryBuildingTooltipBox.Hide();
		industryMainBuildingTooltipBox.Hide();
		uniqueFactoryTooltipBox.Hide();
		ComputeTooltipHashMap();
	}

	private void ComputeTooltipHashMap()
	{
		// Only the first Awake after a clear fills the map; later instances skip it, which keeps
		// Dictionary.Add from meeting a key it already holds.
		if (m_TooltipHashMap.Count == 0)
		{
			ComputeTooltipHashMap(tooltipBox);
			ComputeTooltipHashMap(roadTooltipBox);
			ComputeTooltipHashMap(advancedTooltipBox);
			ComputeTooltipHashMap(advancedDetailTooltipBox);
			ComputeTooltipHashMap(landscapingTooltipBox);
			ComputeTooltipHashMap(parkTooltipBox);
			ComputeTooltipHashMap(industryBuildingTooltipBox);
			ComputeTooltipHashMap(industryMainBuildingTooltipBox);
			ComputeTooltipHashMap(uniqueFactoryTooltipBox);
		}
	}

	/// <summary>
	/// The tooltip must carry a BindPropertyByKey, and Add throws if two tooltips share a hash.
	/// </summary>
	private void ComputeTooltipHashMap(UIComponent comp)
	{
		BindPropertyByKey component = comp.GetComponent<BindPropertyByKey>();
		m_TooltipHashMap.Add(component.GetHashCode(), comp);
	}

	/// <summary>
	/// The map is used only when the tool mode includes Game; in other modes, or for an unknown
	/// hash, the general tooltip is returned.
	/// </summary>
	public static UIComponent GetTooltipBox(int hash)
	{
		UIComponent value;
		if ((toolController.m_mode & ItemClass.Availability.Game) != 0 && m_TooltipHashMap.TryGetValue(hash, out value))
		{
			return value;
		}
		return tooltipBox;
	}

	/// <summary>
	/// Clears the static state so the next panel rebuilds the map and finds the tooltips again.
	/// </summary>
	protected virtual void OnDestroy()
	{
		m_TooltipHashMap.Clear();
		m_Tooltip = null;
		m_RoadTooltip = null;
		m_AdvancedTooltip = null;
		m_AdvancedTooltipDetail = null;
		m_LandscapingTooltip = null;
		m_ParkTooltipDetail = null;
		m_IndustryBuildingTooltipDetail = null;
		m_IndustryMainBuildingTooltipDetail = null;
		m_UniqueFactoryTooltipDetail = null;
		m_IsRefreshing = false;
	}

	protected virtual void OnEnable()
	{
	}

	protected virtual void OnDisable()
	{
	}
}
