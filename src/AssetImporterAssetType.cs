/*
 * Lets the user pick which kind of asset to import from buttons tagged with string user data,
 * keeping the chosen button and enabling Continue only while a choice exists. On Continue,
 * Intersection and Park clone a built-in empty building, install the copy as the prefab being
 * edited and finish the wizard through owner.Complete. Building, Prop, Tree, Vehicle, Citizen and
 * Road instead reset the owner's template panel, set its mode and filter, and navigate to it.
 * Return triggers Continue, and the focus handlers keep the chosen button drawn as focused.
 */
using ColossalFramework;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using System;
using UnityEngine;

public class AssetImporterAssetType : AssetImporterPanelBase
{
	public AudioClip m_SelectionSound;

	public BuildingInfo m_EmptyIntersection;

	public BuildingInfo m_EmptyPark;

	protected UIButton m_Selected;

	private UIButton m_ContinueButton;

	public PropInfo m_PropPrefabTemplate;

	public TreeInfo m_TreePrefabTemplate;

	public UITextureAtlas m_DefaultSpriteAtlas;

	[UISprite("m_DefaultSpriteAtlas")]
	public string m_DefaultIntersectionSprite;

	[UISprite("m_DefaultSpriteAtlas")]
	public string m_DefaultParkSprite;

	[UISprite("m_DefaultSpriteAtlas")]
	public string m_DefaultIntersectionTooltipSprite;

	[UISprite("m_DefaultSpriteAtlas")]
	public string m_DefaultParkTooltipSprite;

	private UITabstrip m_InfoViewButton;

	/// <summary>
	/// Looks up the "InfoMenu" tabstrip on first access and caches it, repeating the lookup while
	/// it is still null.
	/// </summary>
	private UITabstrip infoViewButton
	{
		get
		{
			if (m_InfoViewButton == null)
			{
				m_InfoViewButton = UIView.Find<UITabstrip>("InfoMenu");
			}
			return m_InfoViewButton;
		}
	}

	/// <summary>
	/// Clears the choice and disables Continue; restoring Normal state removes the old button's
	/// highlight.
	/// </summary>
	public void Reset()
	{
		m_ContinueButton.isEnabled = false;
		if (m_Selected != null)
		{
			m_Selected.state = UIButton.ButtonState.Normal;
		}
		m_Selected = null;
	}

	private void Awake()
	{
		m_ContinueButton = Find<UIButton>("Continue");
		m_ContinueButton.eventClick += OnContinue;
		// Starts disabled because no asset type has been chosen yet.
		m_ContinueButton.isEnabled = false;
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			// Re-syncs Continue with the current choice whenever the panel is shown again.
			m_ContinueButton.isEnabled = m_Selected != null;
		}
	}

	public void OnClick(UIComponent comp, UIMouseEventParameter p)
	{
		// Only sources with a non-empty stringUserData count as asset-type choices; other clicks
		// leave the selection untouched.
		if (p.source != null && !string.IsNullOrEmpty(p.source.stringUserData))
		{
			if (m_Selected != null)
			{
				m_Selected.state = UIButton.ButtonState.Normal;
			}
			// A source that is not a UIButton leaves m_Selected null, so Continue is disabled
			// below.
			m_Selected = p.source as UIButton;
			if (m_Selected != null && Singleton<AudioManager>.exists && m_SelectionSound != null)
			{
				Singleton<AudioManager>.instance.PlaySound(m_SelectionSound, 1f);
			}
			m_ContinueButton.isEnabled = m_Selected != null;
		}
	}

	private void OnLostFocus(UIComponent comp, UIFocusEventParameter p)
	{
		// When the chosen button loses focus it is redrawn as Focused so the choice stays visible.
		if (p.lostFocus == m_Selected)
		{
			ShowSelection();
		}
	}

	private void ShowSelection()
	{
		// Skipped while the mouse is over the button, so its hover look is not overridden.
		if (m_Selected != null && !m_Selected.containsMouse)
		{
			m_Selected.state = UIButton.ButtonState.Focused;
		}
	}

	protected void OnMouseUp(UIComponent comp, UIMouseEventParameter p)
	{
		// Releasing the mouse on a button that is neither chosen nor hovered drops its focus, so
		// stray focus does not look like a choice.
		if (p.source != m_Selected && p.source != UIInput.hoveredComponent)
		{
			p.source.Unfocus();
		}
	}

	private void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used && p.keycode == KeyCode.Return)
		{
			// Marking the key as used keeps other handlers from also acting on Return.
			m_ContinueButton.SimulateClick();
			p.Use();
		}
	}

	private void SetupPrefab(BuildingInfo info, string thumbSprite, string infoSprite, ItemClass.Availability availability)
	{
		// Works on a copy, so the template itself is never changed; the name is copied back
		// because Unity adds "(Clone)" to instantiated names.
		BuildingInfo buildingInfo = UnityEngine.Object.Instantiate(info);
		buildingInfo.name = info.name;
		buildingInfo.InitializePrefab();
		buildingInfo.CheckReferences();
		buildingInfo.m_prefabInitialized = true;
		// The copy is kept inactive and gains the given availability flags on top of its own.
		buildingInfo.gameObject.SetActive(value: false);
		buildingInfo.m_availableIn = buildingInfo.m_availableIn.SetFlags(availability);
		// A fresh instance identifier and an invalid workshop ID detach the new asset from any
		// earlier save or published item.
		Singleton<SimulationManager>.instance.m_metaData.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
		Singleton<SimulationManager>.instance.m_metaData.m_WorkshopPublishedFileId = PublishedFileId.invalid;
		ToolsModifierControl.toolController.m_editPrefabInfo = buildingInfo;
		// The tool controller gets the copy to edit and the original as its template.
		ToolsModifierControl.toolController.m_templatePrefabInfo = info;
		buildingInfo.m_Atlas = m_DefaultSpriteAtlas;
		buildingInfo.m_Thumbnail = thumbSprite;
		buildingInfo.m_InfoTooltipAtlas = m_DefaultSpriteAtlas;
		buildingInfo.m_InfoTooltipThumbnail = infoSprite;
	}

	private void OnContinue(UIComponent comp, UIMouseEventParameter p)
	{
		if (m_Selected != null)
		{
			// The info-view menu is shown only for intersections, and any open info mode and info
			// views panel are closed first.
			infoViewButton.isVisible = m_Selected.stringUserData == "Intersection";
			if (Singleton<InfoManager>.exists)
			{
				Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
			}
			UIPanel uIPanel = UIView.Find<UIPanel>("InfoViewsPanel");
			if (uIPanel != null && uIPanel.isVisible)
			{
				uIPanel.Find<UIButton>("CloseButton").SimulateClick();
			}
			if (m_Selected.stringUserData == "Intersection")
			{
				// Intersections are available in all modes, parks only with Game availability.
				SetupPrefab(m_EmptyIntersection, m_DefaultIntersectionSprite, m_DefaultIntersectionTooltipSprite, ItemClass.Availability.All);
				owner.Complete();
			}
			else if (m_Selected.stringUserData == "Park")
			{
				SetupPrefab(m_EmptyPark, m_DefaultParkSprite, m_DefaultParkTooltipSprite, ItemClass.Availability.Game);
				owner.Complete();
			}
			else if (m_Selected.stringUserData == "Building")
			{
				// Reset clears the template panel's previous state before it is filtered for the
				// chosen asset type.
				owner.assetTemplatePanel.Reset();
				owner.assetTemplatePanel.templateMode = AssetImporterAssetTemplate.TemplateMode.Default;
				owner.GoTo(owner.assetTemplatePanel);
				owner.assetTemplatePanel.RefreshWithFilter(AssetImporterAssetTemplate.Filter.Buildings, null);
			}
			else if (m_Selected.stringUserData == "Prop")
			{
				owner.assetTemplatePanel.Reset();
				// Props and trees use NoPreview mode; the other template types use Default.
				owner.assetTemplatePanel.templateMode = AssetImporterAssetTemplate.TemplateMode.NoPreview;
				owner.GoTo(owner.assetTemplatePanel);
				owner.assetTemplatePanel.RefreshWithFilter(AssetImporterAssetTemplate.Filter.Props, null);
			}
			else if (m_Selected.stringUserData == "Tree")
			{
				owner.assetTemplatePanel.Reset();
				owner.assetTemplatePanel.templateMode = AssetImporterAssetTemplate.TemplateMode.NoPreview;
				owner.GoTo(owner.assetTemplatePanel);
				owner.assetTemplatePanel.RefreshWithFilter(AssetImporterAssetTemplate.Filter.Trees, null);
			}
			else if (m_Selected.stringUserData == "Vehicle")
			{
				owner.assetTemplatePanel.Reset();
				owner.assetTemplatePanel.templateMode = AssetImporterAssetTemplate.TemplateMode.Default;
				owner.GoTo(owner.assetTemplatePanel);
				owner.assetTemplatePanel.RefreshWithFilter(AssetImporterAssetTemplate.Filter.Vehicles, null);
			}
			else if (m_Selected.stringUserData == "Citizen")
			{
				owner.assetTemplatePanel.Reset();
				owner.assetTemplatePanel.templateMode = AssetImporterAssetTemplate.TemplateMode.Default;
				owner.GoTo(owner.assetTemplatePanel);
				owner.assetTemplatePanel.RefreshWithFilter(AssetImporterAssetTemplate.Filter.Citizens, null);
			}
			else if (m_Selected.stringUserData == "Road")
			{
				owner.assetTemplatePanel.Reset();
				owner.assetTemplatePanel.templateMode = AssetImporterAssetTemplate.TemplateMode.Default;
				owner.GoTo(owner.assetTemplatePanel);
				owner.assetTemplatePanel.RefreshWithFilter(AssetImporterAssetTemplate.Filter.Roads, null);
			}
		}
	}
}
