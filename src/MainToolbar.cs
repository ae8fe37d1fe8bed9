/*
 * Drives the main toolbar tab strip and its bulldozer, underground-layer and game-area buttons.
 * Awake finds the fixed buttons in the UI view and hooks their events. Update polls the tool
 * controller every frame so those buttons match the current tool. RefreshPanel sets m_ObjectIndex
 * back to zero; the spawn methods, called after it in a fixed order, then reuse the strip's
 * existing children by position and only build new tabs from templates past the end. m_LastTool
 * and the two info-mode fields hold what to restore when bulldozer or game-area mode is switched
 * off. Milestone, locale and level-load events all lead to RefreshPanel.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.UI;
using ColossalFramework.Plugins;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using System.Diagnostics;

public abstract class MainToolbar : GeneratedPanel
{
	/// <summary>
	/// These template names serve twice: the spawn methods instantiate them as tabs, and ResetPanel
	/// clears their instances.
	/// </summary>
	private static readonly string kEmptyContainer = "EmptyContainer";
	private static readonly string kMainToolbarSeparatorTemplate = "MainToolbarSeparator";
	private static readonly string kMainToolbarButtonTemplate = "MainToolbarButtonTemplate";
	private static readonly string kScrollablePanelTemplate = "ScrollablePanelTemplate";
	private static readonly string kScrollableSubPanelTemplate = "ScrollableSubPanelTemplate";

	/// <summary>
	/// Position in the strip of the next child to reuse or create. Each spawn call that yields a
	/// tab advances it by one. If a first pass makes three children, the next pass (index 0, 1, 2)
	/// finds childCount 3 &gt; index and reuses them instead of adding more.
	/// </summary>
	private int m_ObjectIndex;

	/// <summary>
	/// Handed to every group or scroll panel the spawn methods set up.
	/// </summary>
	public UIComponent m_OptionsBar;
	public UITextureAtlas m_DefaultInfoTooltipAtlas;

	protected override void Awake()
	{
		base.Awake();

		UIComponent movingPanel = UIView.Find("MovingPanel");
		if (movingPanel != null) movingPanel.Hide();

		// m_BulldozerButton is used below without a null check, so it must exist. The underground
		// toggle and the zoom button may be absent and are null-checked everywhere.
		m_FullscreenContainer = UIView.Find("FullScreenContainer");
		m_Bar = UIView.Find("BulldozerBar");
		m_BulldozerButton = UIView.Find<UIMultiStateButton>("BulldozerButton");
		m_BulldozerUndergroundToggle = UIView.Find<UIMultiStateButton>("BulldozerUndergroundToggle");
		m_GameAreaButton = UIView.Find<UIMultiStateButton>("ZoomButton");

		m_BulldozerButton.eventActiveStateIndexChanged += OnBulldozerStateChanged;
		m_BulldozerButton.eventClick += OnBulldozerClicked;
		if (m_BulldozerUndergroundToggle != null) m_BulldozerUndergroundToggle.eventActiveStateIndexChanged += OnBulldozerUndergroundStateChanged;
		if (m_GameAreaButton != null) m_GameAreaButton.eventClick += OnGameAreaClicked;

		// component must be a UITabstrip; otherwise strip is null and the subscription below
		// throws.
		var strip = component as UITabstrip;
		strip.eventSelectedIndexChanged += (_, i) =>
		{
			// Index -1 means no tab is selected, so the default tool and an empty info mode come
			// back. This is skipped while m_IsRefreshing is set, so a rebuild that changes the
			// selection keeps the current tool.
			if (i == -1 && !m_IsRefreshing)
			{
				ToolsModifierControl.SetTool<DefaultTool>();
				if (Singleton<InfoManager>.exists)
				{
					Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
				}
			}
		};

		if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.m_levelLoaded += LevelLoaded;
		}

		// The UI stays hidden until LevelLoaded shows it once a level has loaded.
		UIView.Show(false);
	}

	protected override void OnDestroy()
	{
		// Removes only the handler added in Awake; OnDisable removes the OnLevelLoaded handler.
		if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.m_levelLoaded -= LevelLoaded;
		}
		base.OnDestroy();
	}

	private void LevelLoaded(SimulationManager.UpdateMode updateMode)
	{
		UIView.Show(true);
	}
	/// <summary>
	/// Snapshot taken on entering bulldozer or game-area mode and read again when that mode is
	/// left.
	/// </summary>
	private ToolBase m_LastTool;
	private InfoManager.InfoMode m_LastInfoMode;
	private InfoManager.SubInfoMode m_LastSubInfoMode;
	public void ResetLastTool()
	{
		m_LastTool = ToolsModifierControl.GetTool<DefaultTool>();
		m_LastInfoMode = InfoManager.InfoMode.None;
		m_LastSubInfoMode = InfoManager.SubInfoMode.Default;
	}

	/// <summary>
	/// The button's state index picks the branch. At 0 the default tool returns, and the info mode
	/// is restored only if the saved tool was the default tool. No other saved tool is reinstated
	/// here. At 1 the current tool is saved and GameAreaTool takes over.
	/// </summary>
	private void OnGameAreaClicked(UIComponent comp, UIMouseEventParameter p)
	{
		if (m_GameAreaButton.activeStateIndex == 0)
		{
			ToolsModifierControl.SetTool<DefaultTool>();
			if (m_LastTool == ToolsModifierControl.GetTool<DefaultTool>())
			{
				Singleton<InfoManager>.instance.SetCurrentMode(m_LastInfoMode, m_LastSubInfoMode);
			}
		}
		else if (m_GameAreaButton.activeStateIndex == 1)
		{
			m_LastTool = ToolsModifierControl.toolController.CurrentTool;
			// Info modes are saved only when the default tool is current, the only case in which
			// they are restored.
			if (ToolsModifierControl.toolController.CurrentTool == ToolsModifierControl.GetTool<DefaultTool>())
			{
				m_LastInfoMode = Singleton<InfoManager>.instance.NextMode;
				m_LastSubInfoMode = Singleton<InfoManager>.instance.NextSubMode;
			}
			// Panels and the toolbar are closed before the game-area tool is set.
			CloseAllPanels();
			CloseToolbar();

			ToolsModifierControl.SetTool<GameAreaTool>();
		}
	}

	/// <summary>
	/// Runs every frame while the zoom button exists. It shows Focused while GameAreaTool is
	/// current. Otherwise it returns to Normal, except while the pointer is pressing or hovering,
	/// so mouse feedback is not overwritten.
	/// </summary>
	private void UpdateGameAreaButton()
	{
		m_GameAreaButton.activeStateIndex = ToolsModifierControl.GetCurrentTool<GameAreaTool>() != null ? 1 : 0;

		if (ToolsModifierControl.GetCurrentTool<GameAreaTool>() != null)
		{
			m_GameAreaButton.state = UIMultiStateButton.ButtonState.Focused;
		}
		else if (m_GameAreaButton.state != UIMultiStateButton.ButtonState.Pressed && m_GameAreaButton.state != UIMultiStateButton.ButtonState.Hovered)
		{
			m_GameAreaButton.state = UIMultiStateButton.ButtonState.Normal;
		}
	}

	/// <summary>
	/// State 1 saves the current tool and info mode, then switches to BulldozeTool. State 0
	/// restores what was saved and hides the underground toggle.
	/// </summary>
	private void OnBulldozerClicked(UIComponent comp, UIMouseEventParameter p)
	{
		if (m_BulldozerButton.activeStateIndex == 1)
		{
			m_LastTool = ToolsModifierControl.toolController.CurrentTool;
			m_LastInfoMode = Singleton<InfoManager>.instance.NextMode;
			m_LastSubInfoMode = Singleton<InfoManager>.instance.NextSubMode;

			var bulldoze = ToolsModifierControl.SetTool<BulldozeTool>();
			if (m_BulldozerUndergroundToggle != null)
			{
				m_BulldozerUndergroundToggle.isVisible = true;
				// A Pipes layer is left unchanged. Otherwise toggle state 0 maps to layer value 0
				// and any other state to 1.
				if (bulldoze.BulldozeLayer != BulldozeTool.Layer.Pipes)
					bulldoze.BulldozeLayer = (BulldozeTool.Layer)(m_BulldozerUndergroundToggle.activeStateIndex == 0 ? 0 : 1);
			}
		}
		else if (m_BulldozerButton.activeStateIndex == 0)
		{
			// A saved camera tool is not restored; the default tool is used instead.
			if (m_LastTool == ToolsModifierControl.GetTool<CameraTool>())
			{
				ToolsModifierControl.SetTool<DefaultTool>();
			}
			else
			{
				ToolsModifierControl.toolController.CurrentTool = m_LastTool;
			}

			if (m_LastTool == ToolsModifierControl.GetTool<DefaultTool>())
			{
				Singleton<InfoManager>.instance.SetCurrentMode(m_LastInfoMode, m_LastSubInfoMode);
			}
			if (m_BulldozerUndergroundToggle != null)
			{
				m_BulldozerUndergroundToggle.isVisible = false;
			}
		}
	}
	/// <summary>
	/// Applies the same layer mapping as the click handler whenever the toggle changes, again
	/// leaving a Pipes layer alone.
	/// </summary>
	private void OnBulldozerUndergroundStateChanged(UIComponent comp, int index)
	{
		var bulldoze = ToolsModifierControl.GetTool<BulldozeTool>();
		if (bulldoze.BulldozeLayer != BulldozeTool.Layer.Pipes)
			bulldoze.BulldozeLayer = (BulldozeTool.Layer)(index == 0 ? 0 : 1);
	}

	/// <summary>
	/// Slides the bar across the bottom edge of the fullscreen container over 0.30 seconds. With
	/// container y 0, height 1080 and bar height 100, showing animates y from 1080 to 980. Hiding
	/// animates from 980 to 1080, and the completion callback then hides the bar.
	/// </summary>
	private void OnBulldozerStateChanged(UIComponent comp, int index)
	{
		if (index == 1)
		{
			m_Bar.Show();
			ValueAnimator.Animate("BulldozerBar", delegate(float val)
			{
				Vector3 position = m_Bar.relativePosition;
				position.y = val;
				m_Bar.relativePosition = position;
			}, new AnimatedFloat(m_FullscreenContainer.relativePosition.y + m_FullscreenContainer.size.y, m_FullscreenContainer.relativePosition.y + m_FullscreenContainer.size.y - m_Bar.size.y, 0.30f));
		}
		else if (index == 0)
		{
			ValueAnimator.Animate("BulldozerBar", delegate(float val)
			{
				Vector3 position = m_Bar.relativePosition;
				position.y = val;
				m_Bar.relativePosition = position;
			}, new AnimatedFloat(m_FullscreenContainer.relativePosition.y + m_FullscreenContainer.size.y - m_Bar.size.y, m_FullscreenContainer.relativePosition.y + m_FullscreenContainer.size.y, 0.30f), delegate
			{
				m_Bar.Hide();
			});
		}
	}
	private UIComponent m_Bar;
	private UIComponent m_FullscreenContainer;

	protected UIMultiStateButton m_BulldozerButton;
	protected UIMultiStateButton m_BulldozerUndergroundToggle;
	protected UIMultiStateButton m_GameAreaButton;

	/// <summary>
	/// Runs every frame. The button's state index is 1 exactly when BulldozeTool is current. In
	/// game mode, with the Water or Heating info mode next, the icons switch to the pipe set and
	/// the underground toggle is hidden. Otherwise the regular icons return, and the toggle shows
	/// only while the bulldozer is selected. Both branches need InfoManager and ToolManager to
	/// exist.
	/// </summary>
	private void UpdateBulldozerButton()
	{
		bool isBulldozerSelected = false;
		if (ToolsModifierControl.toolController != null)
		{
			isBulldozerSelected = ToolsModifierControl.toolController.CurrentTool == ToolsModifierControl.GetTool<BulldozeTool>();
		}
		m_BulldozerButton.activeStateIndex = isBulldozerSelected ? 1 : 0;

        if (Singleton<InfoManager>.exists && Singleton<ToolManager>.exists)
        {
			if ((Singleton<InfoManager>.instance.NextMode == InfoManager.InfoMode.Water || 
				Singleton<InfoManager>.instance.NextMode == InfoManager.InfoMode.Heating) &&
				Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.Game)
			{
				// Sprite set 0 is the unselected state and set 1 the selected one; set 1 changes
				// only its normal and disabled sprites.
				m_BulldozerButton.foregroundSprites[0].normal = "ToolbarIconBulldozerPipes";
				m_BulldozerButton.foregroundSprites[0].hovered = "ToolbarIconBulldozerPipesHovered";
				m_BulldozerButton.foregroundSprites[0].pressed = "ToolbarIconBulldozerPipesPressed";
				m_BulldozerButton.foregroundSprites[1].normal = "ToolbarIconBulldozerPipesFocused";
				m_BulldozerButton.foregroundSprites[0].disabled = "ToolbarIconBulldozerPipesDisabled";
				m_BulldozerButton.foregroundSprites[1].disabled = "ToolbarIconBulldozerPipesDisabled";
				if (m_BulldozerUndergroundToggle != null)
					m_BulldozerUndergroundToggle.isVisible = false;
			}
			else
			{
				m_BulldozerButton.foregroundSprites[0].normal = "ToolbarIconBulldozer";
				m_BulldozerButton.foregroundSprites[0].hovered = "ToolbarIconBulldozerHovered";
				m_BulldozerButton.foregroundSprites[0].pressed = "ToolbarIconBulldozerPressed";
				m_BulldozerButton.foregroundSprites[1].normal = "ToolbarIconBulldozerFocused";
				m_BulldozerButton.foregroundSprites[0].disabled = "ToolbarIconBulldozerDisabled";
				m_BulldozerButton.foregroundSprites[1].disabled = "ToolbarIconBulldozerDisabled";
				if (m_BulldozerUndergroundToggle != null)
					m_BulldozerUndergroundToggle.isVisible = isBulldozerSelected;
			}
        }
	}

	private void Update()
	{
		UpdateBulldozerButton();

		if (m_GameAreaButton != null)
		{
			UpdateGameAreaButton();
		}
	}

	/// <summary>
	/// Left empty; RefreshPanel calls it before anything else.
	/// </summary>
	public override void CleanPanel()
	{
	}

	/// <summary>
	/// Closes everything first, then drops the instances of all five templates.
	/// </summary>
	protected void ResetPanel()
	{
		CloseEverything();
		UITemplateManager.ClearInstances(kEmptyContainer);
		UITemplateManager.ClearInstances(kMainToolbarSeparatorTemplate);
		UITemplateManager.ClearInstances(kMainToolbarButtonTemplate);
		UITemplateManager.ClearInstances(kScrollablePanelTemplate);
		UITemplateManager.ClearInstances(kScrollableSubPanelTemplate);
	}

	/// <summary>
	/// Maps a toolbar name to a background colour group; unknown names get "Base". For example,
	/// "Police" gives "Group3", and "Money", "Policies" and "Landscaping" all give "Group6".
	/// </summary>
	private string GetBackgroundIconGroup(string name)
	{
		if (name == "Roads" || name == "Zoning" || name == "District") return "Group1";
		if (name == "Electricity" || name == "WaterAndSewage" || name == "Garbage") return "Group2";
		if (name == "Healthcare" || name == "FireDepartment" || name == "Police") return "Group3";
		if (name == "Government" || name == "Education" || name == "PublicTransport") return "Group4";
		if (name == "Beautification" || name == "Monuments" || name == "Wonders") return "Group5";
		if (name == "Money" || name == "Policies") return "Group6";
		if (name == "Landscaping") return "Group6";
		return "Base";
	}

	/// <summary>
	/// With spriteBase "ToolbarIcon", name "Police" and state "Hovered", this returns
	/// "ToolbarIconGroup3Hovered" if the button's atlas has that sprite, and
	/// "ToolbarIconBaseHovered" if not.
	/// </summary>
	private string GetBackgroundSprite(UIButton button, string spriteBase, string name, string state)
	{
		string spriteName = spriteBase + GetBackgroundIconGroup(name) + state;
		string sprite = spriteBase + "Base" + state;

		if (button.atlas[spriteName] != null)
		{
			sprite = spriteName;
		}

		return sprite;
	}

	/// <summary>
	/// Forwards with no unlock text.
	/// </summary>
	protected UIButton SpawnButtonEntry(UITabstrip strip, string name, string localeID, string spriteBase = "ToolbarIcon", bool enabled = true)
	{
		return SpawnButtonEntry(strip, name, localeID, null, spriteBase, enabled);
	}

	/// <summary>
	/// Forwards with forceFillContainer false.
	/// </summary>
	protected UIButton SpawnButtonEntry(UITabstrip strip, string name, string localeID, string unlockText, string spriteBase, bool enabled)
	{
		return SpawnButtonEntry(strip, name, localeID, unlockText, spriteBase, enabled, false);
	}

	/// <summary>
	/// Uses reflection on the name plus "GroupPanel" plus "Panel"; "Roads" looks up
	/// "RoadsGroupPanel". If no such type exists, or it does not derive from GeneratedGroupPanel,
	/// the method returns null before touching the strip or m_ObjectIndex.
	/// </summary>
	protected UIButton SpawnSubEntry(UITabstrip strip, string name, string localeID, string unlockText = null, string spriteBase = "ToolbarIcon", bool enabled = true)
	{
		string groupPanelName = name + "Group";
		Type groupPanelType = Type.GetType(groupPanelName + "Panel");

		if (groupPanelType != null && !groupPanelType.IsSubclassOf(typeof(GeneratedGroupPanel)))
		{
			groupPanelType = null;
		}

		if (groupPanelType == null)
		{
			return null;
		}

		UIButton tsComponent = null;
		// Reuses the child at the current position if there is one; otherwise adds a tab built
		// from the button and sub-panel templates.
		if (strip.childCount > m_ObjectIndex)
		{
			tsComponent = strip.components[m_ObjectIndex] as UIButton;
		}
		else
		{
			GameObject buttonTemplate = UITemplateManager.GetAsGameObject(kMainToolbarButtonTemplate);
			GameObject scrollTemplate = UITemplateManager.GetAsGameObject(kScrollableSubPanelTemplate);

			tsComponent = strip.AddTab(name, buttonTemplate, scrollTemplate, groupPanelType) as UIButton;
		}

		tsComponent.isEnabled = enabled;
		// Expects the button template to carry a TutorialUITag.
		tsComponent.gameObject.GetComponent<TutorialUITag>().tutorialTag = name;

		GeneratedGroupPanel groupPanel = strip.GetComponentInContainer(tsComponent, groupPanelType) as GeneratedGroupPanel;
		if (groupPanel != null)
		{
			groupPanel.component.isInteractive = true;
			groupPanel.m_OptionsBar = m_OptionsBar;
			groupPanel.m_DefaultInfoTooltipAtlas = m_DefaultInfoTooltipAtlas;

			// Disabled entries are configured but not filled.
			if (enabled)
				groupPanel.RefreshPanel();
		}

		tsComponent.normalBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Normal");
		tsComponent.focusedBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Focused");
		tsComponent.hoveredBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Hovered");
		tsComponent.pressedBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Pressed");
		tsComponent.disabledBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Disabled");

		string spriteName = spriteBase + name;
		// Without the Industry DLC, Garbage uses its older icon.
		if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC) && name == "Garbage")
		{
			spriteName = "OldToolbarIconGarbage";
		}

		tsComponent.normalFgSprite = spriteName;
		tsComponent.focusedFgSprite = spriteName + "Focused";
		tsComponent.hoveredFgSprite = spriteName + "Hovered";
		tsComponent.pressedFgSprite = spriteName + "Pressed";
		tsComponent.disabledFgSprite = spriteName + "Disabled";

		// When unlock text is given, it follows the localized name after a dash.
		if (unlockText != null)
		{
			tsComponent.tooltip = Locale.Get(localeID, name) + " - " + unlockText;
		}
		else
		{
			tsComponent.tooltip = Locale.Get(localeID, name);
		}

		m_ObjectIndex++;

		return tsComponent;
	}

	/// <summary>
	/// Works like SpawnSubEntry but looks up the name plus "Panel", which must derive from
	/// GeneratedScrollPanel. If no type matches, the tab is still created or reused, m_ObjectIndex
	/// still advances, and only the panel setup is skipped.
	/// </summary>
	protected UIButton SpawnButtonEntry(UITabstrip strip, string name, string localeID, string unlockText, string spriteBase, bool enabled, bool forceFillContainer)
	{
		Type scrollPanelType = Type.GetType(name + "Panel");
		if (scrollPanelType != null && !scrollPanelType.IsSubclassOf(typeof(GeneratedScrollPanel)))
		{
			scrollPanelType = null;
		}

		UIButton tsComponent = null;
		if (strip.childCount > m_ObjectIndex)
		{
			tsComponent = strip.components[m_ObjectIndex] as UIButton;
		}
		else
		{
			GameObject buttonTemplate = UITemplateManager.GetAsGameObject(kMainToolbarButtonTemplate);
			GameObject scrollTemplate = UITemplateManager.GetAsGameObject(kScrollablePanelTemplate);

			tsComponent = strip.AddTab(name, buttonTemplate, scrollTemplate, scrollPanelType) as UIButton;
		}

		tsComponent.isEnabled = enabled;
		tsComponent.gameObject.GetComponent<TutorialUITag>().tutorialTag = name;

		GeneratedScrollPanel scrollPanel = strip.GetComponentInContainer(tsComponent, scrollPanelType) as GeneratedScrollPanel;
		if (scrollPanel != null)
		{
			scrollPanel.component.isInteractive = true;
			scrollPanel.m_OptionsBar = m_OptionsBar;
			scrollPanel.m_DefaultInfoTooltipAtlas = m_DefaultInfoTooltipAtlas;

			// forceFillContainer fills the panel even when the entry is disabled.
			if (forceFillContainer || enabled)
				scrollPanel.RefreshPanel();

			// Selects the first item when nothing is selected yet.
			if (scrollPanel.selectedIndex == -1)
				scrollPanel.selectedIndex = 0;
		}

		tsComponent.normalBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Normal");
		tsComponent.focusedBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Focused");
		tsComponent.hoveredBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Hovered");
		tsComponent.pressedBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Pressed");
		tsComponent.disabledBgSprite = GetBackgroundSprite(tsComponent, spriteBase, name, "Disabled");

		string spriteName = spriteBase + name;
		tsComponent.normalFgSprite = spriteName;
		tsComponent.focusedFgSprite = spriteName + "Focused";
		tsComponent.hoveredFgSprite = spriteName + "Hovered";
		tsComponent.pressedFgSprite = spriteName + "Pressed";
		tsComponent.disabledFgSprite = spriteName + "Disabled";

		if (unlockText != null)
		{
			tsComponent.tooltip = Locale.Get(localeID, name) + " - " + unlockText;
		}
		else
		{
			tsComponent.tooltip = Locale.Get(localeID, name);
		}

		m_ObjectIndex++;

		return tsComponent;
	}

	/// <summary>
	/// Stretches the width to 1.5 times only when the separator is created, so a reused child keeps
	/// its width. It is disabled either way so it cannot be selected.
	/// </summary>
	protected UIComponent SpawnSeparator(UITabstrip strip)
	{
		UIComponent tsComponent = null;
		if (strip.childCount > m_ObjectIndex)
		{
			tsComponent = strip.components[m_ObjectIndex];
		}
		else
		{
			GameObject separatorTemplate = UITemplateManager.GetAsGameObject(kMainToolbarSeparatorTemplate);
			GameObject containerTemplate = UITemplateManager.GetAsGameObject(kEmptyContainer);
			tsComponent = strip.AddTab("Separator", separatorTemplate, containerTemplate);
			tsComponent.width = tsComponent.width * 1.5f;
		}

		tsComponent.isEnabled = false;

		m_ObjectIndex++;

		return tsComponent;
	}

	/// <summary>
	/// Same as SpawnSeparator, except a new separator gets half the template width.
	/// </summary>
	protected UIComponent SpawnSmallSeparator(UITabstrip strip)
	{
		UIComponent tsComponent = null;
		if (strip.childCount > m_ObjectIndex)
		{
			tsComponent = strip.components[m_ObjectIndex];
		}
		else
		{
			GameObject separatorTemplate = UITemplateManager.GetAsGameObject(kMainToolbarSeparatorTemplate);
			GameObject containerTemplate = UITemplateManager.GetAsGameObject(kEmptyContainer);
			tsComponent = strip.AddTab("SmallSeparator", separatorTemplate, containerTemplate);
			tsComponent.width = tsComponent.width * 0.5f;
		}

		tsComponent.isEnabled = false;

		m_ObjectIndex++;

		return tsComponent;
	}

	/// <summary>
	/// Runs RefreshPanel and logs how many milliseconds it took.
	/// </summary>
	private void ProfiledRefreshPanel()
	{
		Stopwatch stopwatch = new Stopwatch();
		stopwatch.Start();

		RefreshPanel();

		stopwatch.Stop();
		UnityEngine.Debug.Log("Refreshed panel in " + stopwatch.ElapsedMilliseconds + "ms");
	}

	/// <summary>
	/// Resets m_ObjectIndex for the spawn sequence. In any editor mode (an Editors bit set in the
	/// tool manager's mode) the bulldozer is always enabled; elsewhere it follows the bulldozer
	/// unlock.
	/// </summary>
	public override void RefreshPanel()
	{
		CleanPanel();

		m_ObjectIndex = 0;

		if (Singleton<ToolManager>.exists && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Editors) != ItemClass.Availability.None)
		{
			m_BulldozerButton.isEnabled = true;
		}
		else
		{
			m_BulldozerButton.isEnabled = ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Bulldozer);
		}
		m_BulldozerButton.tooltip = Locale.Get("MAIN_TOOL", "Bulldozer");
	}

	/// <summary>
	/// Each subscription here is removed in OnDisable, so enabling and disabling again does not add
	/// handlers twice.
	/// </summary>
	protected override void OnEnable()
	{
		base.OnEnable();

		if (Singleton<UnlockManager>.exists)
		{
			Singleton<UnlockManager>.instance.m_milestonesUpdated += RefreshPanel;
		}
		if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
		}
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		if (Singleton<UnlockManager>.exists)
		{
			Singleton<UnlockManager>.instance.m_milestonesUpdated -= RefreshPanel;
		}
		if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
		}
		LocaleManager.eventLocaleChanged -= OnLocaleChanged;
	}

	/// <summary>
	/// Tooltips come from Locale, so a language change rebuilds the panel.
	/// </summary>
	protected virtual void OnLocaleChanged()
	{
		RefreshPanel();
	}

	private void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		RefreshPanel();
	}

	/// <summary>
	/// No-op here; overrides supply the behaviour.
	/// </summary>
	public virtual void ShowPoliciesPanel(byte district)
	{
	}

	public virtual void ShowEconomyPanel(int tabIndex)
	{
	}
}
