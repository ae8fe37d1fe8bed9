/*
 * Builds and runs the pause menu for the game and for each editor mode. Refresh reads the tool
 * mode, picks one of the string lists, creates a button or separator per entry and resizes the
 * panel to fit; it runs on Initialize and again on every locale change. Clicks are routed by name
 * through OnClick to the private handler methods, most of which open a modal panel and close this
 * menu when that panel returns 1. Update keeps the save or test-map button disabled while a
 * load/save task runs. Showing the menu pauses the simulation and mutes audio; hiding it undoes
 * both.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using Cities.DemoMode;

public class PauseMenu : MenuPanel
{
	private const string kPauseMenuButtonTemplate = "PauseMenuButtonTemplate";

	private const string kPauseMenuSeparatorTemplate = "PauseMenuSeparatorTemplate";

	/// <summary>
	/// Menu entries for each mode, in display order; an entry of "-" becomes a separator and any
	/// other string becomes a button whose label is looked up under the "MENUITEM" locale key.
	/// </summary>
	public System.Collections.Generic.List<string> m_InGameMenuItems;

	public System.Collections.Generic.List<string> m_InMapEditorMenuItems;

	public System.Collections.Generic.List<string> m_DecorationEditorMenuItems;

	public System.Collections.Generic.List<string> m_ThemeEditorMenuItems;

	public System.Collections.Generic.List<string> m_ScenarioEditorMenuItems;

	public System.Collections.Generic.List<string> m_TestMapFromEditorMenuItems;

	public System.Collections.Generic.List<string> m_DemoModeGameMenuItems;

	/// <summary>
	/// Parent of every created menu item; OnClick only reacts to clicks whose source sits directly
	/// under it.
	/// </summary>
	private UIComponent m_MenuContainerPanel;

	/// <summary>
	/// Shared by the asset editor and the theme editor: Refresh stores the "SaveAsset" or
	/// "SaveTheme" button here depending on mode, and Update toggles it.
	/// </summary>
	private UIButton m_SaveAssetButton;

	private UIButton m_TestMapButton;

	public GameObject m_MenuItemPrefab;

	public GameObject m_MenuItemSeparatorPrefab;

	/// <summary>
	/// Set by the first controller pause-menu press seen in LateUpdate; the next press closes the
	/// menu. OnClosed clears it.
	/// </summary>
	private bool m_DelayFrame;

	protected override void Awake()
	{
		m_MenuContainerPanel = Find<UIPanel>("Menu");
	}

	protected override void Initialize()
	{
		base.Initialize();
		Refresh();
	}

	private void OnEnable()
	{
		// Subscribed only while enabled and removed in OnDisable, so a disabled menu does not
		// rebuild on locale changes.
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}

	private void OnDisable()
	{
		LocaleManager.eventLocaleChanged -= OnLocaleChanged;
	}

	private void OnLocaleChanged()
	{
		Refresh();
	}

	private void Refresh()
	{
		// Clears earlier instances of both templates first, so a repeated Refresh, such as after a
		// locale change, does not stack duplicate items under the menu.
		UITemplateManager.ClearInstances(kPauseMenuSeparatorTemplate);
		UITemplateManager.ClearInstances(kPauseMenuButtonTemplate);
		// Without a ToolManager, or in a mode with no branch below, only the clearing above
		// happens and the menu stays empty.
		if (Singleton<ToolManager>.exists)
		{
			// Game mode picks one of three lists: the demo list when a demo loader exists, the
			// test-map list when a map editor package is set (the game was started from the map
			// editor), otherwise the normal in-game list.
			if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.Game)
			{
				if (DemoModeLoader.instance != null)
				{
					UIPanel menu2 = Find<UIPanel>("Menu");
					float vertical2 = menu2.autoLayoutPadding.vertical;
					Vector2 size2 = base.component.size;
					// The height is rebuilt from the Menu panel's top offset and grows by each
					// item's height plus the vertical padding. Example: Menu at y 40, three items
					// 30 high with padding 5 gives 40 + 3 × 35 = 145. Width is kept as it was.
					size2.y = menu2.relativePosition.y;
					for (int k = 0; k < m_DemoModeGameMenuItems.Count; k++)
					{
						UIComponent component;
						if (m_DemoModeGameMenuItems[k] == "-")
						{
							component = CreateMenuItem(kPauseMenuSeparatorTemplate, string.Empty, string.Empty, m_MenuContainerPanel);
						}
						else
						{
							component = CreateMenuItem(kPauseMenuButtonTemplate, m_DemoModeGameMenuItems[k], Locale.Get("MENUITEM", m_DemoModeGameMenuItems[k]), m_MenuContainerPanel);
						}
						size2.y += component.size.y + vertical2;
					}
					base.component.size = size2;
				}
				else if (Singleton<SimulationManager>.instance.m_metaData.m_mapEditorMapPackage != null)
				{
					UIPanel menu = Find<UIPanel>("Menu");
					float vertical = menu.autoLayoutPadding.vertical;
					Vector2 size = base.component.size;
					size.y = menu.relativePosition.y;
					for (int j = 0; j < m_TestMapFromEditorMenuItems.Count; j++)
					{
						UIComponent component;
						if (m_TestMapFromEditorMenuItems[j] == "-")
						{
							component = CreateMenuItem(kPauseMenuSeparatorTemplate, string.Empty, string.Empty, m_MenuContainerPanel);
						}
						else
						{
							component = CreateMenuItem(kPauseMenuButtonTemplate, m_TestMapFromEditorMenuItems[j], Locale.Get("MENUITEM", m_TestMapFromEditorMenuItems[j]), m_MenuContainerPanel);
						}
						size.y += component.size.y + vertical;
					}
					base.component.size = size;
				}
				else
				{
					UIPanel menu3 = Find<UIPanel>("Menu");
					float vertical3 = menu3.autoLayoutPadding.vertical;
					Vector2 size3 = base.component.size;
					size3.y = menu3.relativePosition.y;
					for (int l = 0; l < m_InGameMenuItems.Count; l++)
					{
						UIComponent component;
						if (m_InGameMenuItems[l] == "-")
						{
							component = CreateMenuItem(kPauseMenuSeparatorTemplate, string.Empty, string.Empty, m_MenuContainerPanel);
						}
						else
						{
							component = CreateMenuItem(kPauseMenuButtonTemplate, m_InGameMenuItems[l], Locale.Get("MENUITEM", m_InGameMenuItems[l]), m_MenuContainerPanel);
						}
						size3.y += component.size.y + vertical3;
					}
					base.component.size = size3;
				}
			}
			else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.MapEditor)
			{
				UIPanel menu4 = Find<UIPanel>("Menu");
				float vertical4 = menu4.autoLayoutPadding.vertical;
				Vector2 size4 = base.component.size;
				size4.y = menu4.relativePosition.y;
				for (int m = 0; m < m_InMapEditorMenuItems.Count; m++)
				{
					UIComponent component;
					if (m_InMapEditorMenuItems[m] == "-")
					{
						component = CreateMenuItem(kPauseMenuSeparatorTemplate, string.Empty, string.Empty, m_MenuContainerPanel);
					}
					else
					{
						component = CreateMenuItem(kPauseMenuButtonTemplate, m_InMapEditorMenuItems[m], Locale.Get("MENUITEM", m_InMapEditorMenuItems[m]), m_MenuContainerPanel);
					}
					// The test-map button is kept so Update can enable it only once the map has a
					// saved package; disabled text and tint are set to opaque white (255, 255,
					// 255, 255).
					if (component.name == "TestMap")
					{
						m_TestMapButton = (component as UIButton);
						m_TestMapButton.disabledTextColor = new Color32(255, 255, 255, 255);
						m_TestMapButton.disabledColor = new Color32(255, 255, 255, 255);
					}
					size4.y += component.size.y + vertical4;
				}
				base.component.size = size4;
			}
			else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.AssetEditor)
			{
				UIPanel menu5 = Find<UIPanel>("Menu");
				float vertical5 = menu5.autoLayoutPadding.vertical;
				Vector2 size5 = base.component.size;
				size5.y = menu5.relativePosition.y;
				for (int n = 0; n < m_DecorationEditorMenuItems.Count; n++)
				{
					UIComponent component;
					if (m_DecorationEditorMenuItems[n] == "-")
					{
						component = CreateMenuItem(kPauseMenuSeparatorTemplate, string.Empty, string.Empty, m_MenuContainerPanel);
					}
					else
					{
						component = CreateMenuItem(kPauseMenuButtonTemplate, m_DecorationEditorMenuItems[n], Locale.Get("MENUITEM", m_DecorationEditorMenuItems[n]), m_MenuContainerPanel);
					}
					size5.y += component.size.y + vertical5;
					// The same save-button handling as the theme branch, but this branch looks for
					// "SaveAsset".
					if (component.name.Equals("SaveAsset"))
					{
						m_SaveAssetButton = (component as UIButton);
						m_SaveAssetButton.disabledTextColor = new Color32(255, 255, 255, 255);
						m_SaveAssetButton.disabledColor = new Color32(255, 255, 255, 255);
					}
				}
				base.component.size = size5;
			}
			else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.ThemeEditor)
			{
				UIPanel menu6 = Find<UIPanel>("Menu");
				float vertical6 = menu6.autoLayoutPadding.vertical;
				Vector2 size6 = base.component.size;
				size6.y = menu6.relativePosition.y;
				for (int num = 0; num < m_ThemeEditorMenuItems.Count; num++)
				{
					UIComponent component;
					if (m_ThemeEditorMenuItems[num] == "-")
					{
						component = CreateMenuItem(kPauseMenuSeparatorTemplate, string.Empty, string.Empty, m_MenuContainerPanel);
					}
					else
					{
						component = CreateMenuItem(kPauseMenuButtonTemplate, m_ThemeEditorMenuItems[num], Locale.Get("MENUITEM", m_ThemeEditorMenuItems[num]), m_MenuContainerPanel);
					}
					size6.y += component.size.y + vertical6;
					// Stores the theme's save button in the same field the asset editor uses,
					// since only one mode is active at a time.
					if (component.name.Equals("SaveTheme"))
					{
						m_SaveAssetButton = (component as UIButton);
						m_SaveAssetButton.disabledTextColor = new Color32(255, 255, 255, 255);
						m_SaveAssetButton.disabledColor = new Color32(255, 255, 255, 255);
					}
				}
				base.component.size = size6;
			}
			else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.ScenarioEditor)
			{
				UIPanel menu7 = Find<UIPanel>("Menu");
				float vertical7 = menu7.autoLayoutPadding.vertical;
				Vector2 size7 = base.component.size;
				size7.y = menu7.relativePosition.y;
				for (int num2 = 0; num2 < m_ScenarioEditorMenuItems.Count; num2++)
				{
					UIComponent component;
					if (m_ScenarioEditorMenuItems[num2] == "-")
					{
						component = CreateMenuItem(kPauseMenuSeparatorTemplate, string.Empty, string.Empty, m_MenuContainerPanel);
					}
					else
					{
						component = CreateMenuItem(kPauseMenuButtonTemplate, m_ScenarioEditorMenuItems[num2], Locale.Get("MENUITEM", m_ScenarioEditorMenuItems[num2]), m_MenuContainerPanel);
					}
					size7.y += component.size.y + vertical7;
				}
				base.component.size = size7;
			}
		}
	}

	public void Update()
	{
		// Runs every frame, but only while the item container is visible, and only touches a
		// button that Refresh found for the current mode.
		if (m_MenuContainerPanel.isVisible)
		{
			if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.AssetEditor || Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.ThemeEditor)
			{
				if (m_SaveAssetButton != null)
				{
					// While a load or save task is executing, the save button is disabled and its
					// tooltip shows the task name under "LOADSTATUS"; otherwise it is enabled with
					// no tooltip.
					if (LoadSaveStatus.activeTask != null && LoadSaveStatus.activeTask.isExecuting)
					{
						m_SaveAssetButton.isEnabled = false;
						m_SaveAssetButton.tooltip = Locale.Get("LOADSTATUS", LoadSaveStatus.activeTask.name);
					}
					else
					{
						m_SaveAssetButton.isEnabled = true;
						m_SaveAssetButton.tooltip = string.Empty;
					}
				}
			}
			else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.MapEditor && m_TestMapButton != null)
			{
				if (LoadSaveStatus.activeTask != null && LoadSaveStatus.activeTask.isExecuting)
				{
					m_TestMapButton.isEnabled = false;
					m_TestMapButton.tooltip = Locale.Get("LOADSTATUS", LoadSaveStatus.activeTask.name);
				}
				else
				{
					// Testing needs a saved map: with no package name, null or empty, the button
					// is disabled and the tooltip asks for the map to be saved first.
					bool flag = !string.IsNullOrEmpty(Singleton<SimulationManager>.instance.m_metaData.m_mapEditorMapPackage);
					m_TestMapButton.isEnabled = flag;
					m_TestMapButton.tooltip = ((!flag) ? Locale.Get("MAP_NEEDS_SAVING") : string.Empty);
				}
			}
		}
	}

	public override void OnClosed()
	{
		m_DelayFrame = false;
		base.OnClosed();
	}

	public void LateUpdate()
	{
		// The pause-menu controller action closes the menu only on its second press. The first
		// press after opening or closing only sets m_DelayFrame.
		if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.PauseMenu))
		{
			if (m_DelayFrame)
			{
				OnClosed();
			}
			else
			{
				m_DelayFrame = true;
			}
		}
	}

	public void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			base.component.Focus();
			// The pause is queued through AddAction rather than set directly. The scenario editor
			// is skipped, so its simulation keeps its own paused state while the menu is open.
			if (Singleton<SimulationManager>.exists && !isScenarioEditor)
			{
				Singleton<SimulationManager>.instance.AddAction(delegate
				{
					Singleton<SimulationManager>.instance.ForcedSimulationPaused = true;
				});
			}
			if (Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.MuteAll = true;
			}
			// The cursor is shown and unlocked so the menu can be used even if gameplay had hidden
			// or locked it. Hiding the menu does not restore the cursor.
			Cursor.visible = true;
			Cursor.lockState = CursorLockMode.None;
		}
		else
		{
			if (Singleton<SimulationManager>.exists && !isScenarioEditor)
			{
				Singleton<SimulationManager>.instance.AddAction(delegate
				{
					Singleton<SimulationManager>.instance.ForcedSimulationPaused = false;
				});
			}
			if (Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.MuteAll = false;
			}
		}
	}

	public bool isScenarioEditor
	{
		get
		{
			// Uses a flag test on the mode bits, unlike the equality checks in Refresh and Update;
			// false when no ToolManager exists.
			return Singleton<ToolManager>.exists ? HelperExtensions.IsFlagSet(Singleton<ToolManager>.instance.m_properties.m_mode, ItemClass.Availability.ScenarioEditor) : false;
		}
	}

	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		// Escape closes the menu only if no earlier handler has used the event, and marks it used
		// so later handlers ignore it.
		if (!p.used && p.keycode == KeyCode.Escape)
		{
			OnClosed();
			p.Use();
		}
	}

	protected virtual void OnClick(UIComponent comp, UIMouseEventParameter p)
	{
		// The clicked item's stringUserData is passed as a method name to Unity's Invoke with no
		// delay, which calls the method of that name on this component. Handlers such as Resume or
		// SaveGame are reached only this way, so renaming one breaks any item whose user data
		// holds the old name.
		if (p != null && p.source.parent == m_MenuContainerPanel)
		{
			Invoke(p.source.stringUserData, 0f);
		}
	}

	private void Resume()
	{
		OnClosed();
	}

	private void Options()
	{
		UIView.library.ShowModal("OptionsPanel");
	}

	private void Quit()
	{
		// The confirm text key depends on the mode bits: map editor first, then asset editor,
		// otherwise the generic "CONFIRMEXIT".
		string text = "CONFIRMEXIT";
		if (Singleton<ToolManager>.exists)
		{
			if ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.MapEditor) != 0)
			{
				text = "CONFIRMEXIT_MAPEDITOR";
			}
			else if ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != 0)
			{
				text = "CONFIRMEXIT_ASSETEDITOR";
			}
		}
		ExitConfirmPanel.ShowModal(text, delegate(UIComponent comp, int ret)
		{
			// The exit dialog's result picks the action: 0 unloads the level, 1 quits the
			// application, and any other value leaves the menu open.
			if (ret == 0)
			{
				OnClosed();
				Singleton<LoadingManager>.instance.UnloadLevel();
			}
			else if (ret == 1)
			{
				OnClosed();
				Singleton<LoadingManager>.instance.QuitApplication();
			}
		});
	}

	private void Statistics()
	{
		UIView.library.ShowModal("StatisticsPanel");
	}

	private void NewAsset()
	{
		AssetImporterWizard assetImporterWizard = UIView.library.ShowModal<AssetImporterWizard>("AssetImporterPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
		// The importer wizard returned by ShowModal is reset each time so it starts clean. The
		// menu closes only if the wizard returns 1.
		assetImporterWizard.Reset();
	}

	private void LoadAsset()
	{
		UIView.library.ShowModal("LoadAssetPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void SaveAsset()
	{
		UIView.library.ShowModal("SaveAssetPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void ReloadEditor()
	{
		NewAssetPanel newAssetPanel = UIView.library.ShowModal<NewAssetPanel>("NewAssetPanel");
		if (newAssetPanel != null)
		{
			// Puts the shown new-asset panel into NewAsset mode. If the library returns no panel,
			// nothing more happens and the menu stays open.
			newAssetPanel.SetMode(SimulationManager.UpdateMode.NewAsset);
		}
	}

	private void LoadGame()
	{
		UIView.library.ShowModal("LoadPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void SaveGame()
	{
		UIView.library.ShowModal("SavePanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void ReturnToMapEditor()
	{
		ConfirmPanel.ShowModal("CONFIRM_RETURN_TO_EDITOR", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				// Rebuilds the load settings from the current metadata so the map editor reopens
				// the same package with the same environment and theme.
				MapMetaData mapMetaData = GetMapMetaData(Singleton<SimulationManager>.instance.m_metaData.m_mapEditorMapPackage);
				PublishedFileId empty = PublishedFileId.invalid;
				// A numeric package name becomes the workshop file id. For example "123456" gives
				// id 123456, while a name such as "MyMap" leaves the id invalid.
				if (ulong.TryParse(mapMetaData.assetRef.package.packageName, out ulong result))
				{
					empty = new PublishedFileId(result);
				}
				SimulationMetaData loadingMetaData = new SimulationMetaData
				{
					m_WorkshopPublishedFileId = empty,
					m_updateMode = SimulationManager.UpdateMode.LoadMap,
					m_environment = Singleton<SimulationManager>.instance.m_metaData.m_environment,
					m_MapThemeMetaData = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData,
					m_mapEditorMapPackage = Singleton<SimulationManager>.instance.m_metaData.m_mapEditorMapPackage
				};
				// Passes true as the last LoadLevel argument, as TestMap does below.
				Singleton<LoadingManager>.instance.LoadLevel(mapMetaData.assetRef, "MapEditor", "InMapEditor", loadingMetaData, true);
			}
		});
	}

	private void NewTheme()
	{
		// The theme editor reuses the "CONFIRM_NEWMAP" prompt. Only a confirmed prompt opens
		// NewThemePanel, and only that panel returning 1 closes this menu.
		ConfirmPanel.ShowModal("CONFIRM_NEWMAP", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				UIView.library.ShowModal("NewThemePanel", delegate(UIComponent comp2, int ret2)
				{
					if (ret2 == 1)
					{
						OnClosed();
					}
				});
			}
		});
	}

	private void LoadTheme()
	{
		UIView.library.ShowModal("LoadThemePanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void SaveTheme()
	{
		UIView.library.ShowModal("SaveThemePanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void NewMap()
	{
		// Two-step flow: confirm, then NewMapPanel. Cancelling either step leaves the pause menu
		// open.
		ConfirmPanel.ShowModal("CONFIRM_NEWMAP", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				UIView.library.ShowModal("NewMapPanel", delegate(UIComponent comp2, int ret2)
				{
					if (ret2 == 1)
					{
						OnClosed();
					}
				});
			}
		});
	}

	private void LoadMap()
	{
		UIView.library.ShowModal("LoadMapPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void SaveMap()
	{
		UIView.library.ShowModal("SaveMapPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void TestMap()
	{
		ConfirmPanel.ShowModal("CONFIRM_TEST_MAP", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				// The menu closes before the load starts. The new game is named "Test", gets a
				// fresh GUID identifier, has achievements disabled and uses the current time as
				// both start and current date.
				OnClosed();
				MapMetaData mapMetaData = GetMapMetaData(Singleton<SimulationManager>.instance.m_metaData.m_mapEditorMapPackage);
				SimulationMetaData simulationMetaData = new SimulationMetaData
				{
					m_CityName = "Test",
					m_gameInstanceIdentifier = Guid.NewGuid().ToString(),
					m_invertTraffic = SimulationMetaData.MetaBool.False,
					m_disableAchievements = SimulationMetaData.MetaBool.True,
					m_startingDateTime = DateTime.Now,
					m_currentDateTime = DateTime.Now,
					m_newGameAppVersion = 180610064u,
					m_updateMode = SimulationManager.UpdateMode.NewGameFromMap,
					m_MapThemeMetaData = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData,
					m_mapEditorMapPackage = Singleton<SimulationManager>.instance.m_metaData.m_mapEditorMapPackage
				};
				simulationMetaData.m_MapName = mapMetaData.mapName;
				// If the map names a theme and a theme asset with that name is found, a new
				// instance of it replaces the theme copied from the editor metadata; otherwise the
				// editor's theme is kept.
				if (mapMetaData.mapThemeRef != null)
				{
					Package.Asset asset = PackageManager.FindAssetByName(mapMetaData.mapThemeRef, UserAssetType.MapThemeMetaData);
					if (asset != null)
					{
						simulationMetaData.m_MapThemeMetaData = asset.Instantiate<MapThemeMetaData>();
						simulationMetaData.m_MapThemeMetaData.SetSelfRef(asset);
					}
				}
				Singleton<LoadingManager>.instance.LoadLevel(mapMetaData.assetRef, "Game", "InGame", simulationMetaData, true);
			}
		});
	}

	private MapMetaData GetMapMetaData(string packageName)
	{
		// Linear scan of all map metadata assets, matching the full name exactly. It returns the
		// first match that instantiates to a non-null value, and null when none does.
		Package.Asset[] array = PackageManager.FilterAssets(UserAssetType.MapMetaData);
		foreach (Package.Asset asset in array)
		{
			if (asset.fullName == packageName)
			{
				MapMetaData mapMetaData = asset.Instantiate<MapMetaData>();
				if (mapMetaData != null)
				{
					return mapMetaData;
				}
			}
		}
		return null;
	}

	private void Restart()
	{
		OnClosed();
		// Needs DemoModeLoader.instance; Refresh shows the demo list only when that instance
		// exists.
		DemoModeLoader.instance.Restart();
	}

	private void NewScenario()
	{
		ConfirmPanel.ShowModal("CONFIRM_NEWSCENARIO", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				// Same confirm-then-panel pattern as NewMap, with the scenario prompt and
				// NewScenarioPanel.
				UIView.library.ShowModal("NewScenarioPanel", delegate(UIComponent comp2, int ret2)
				{
					if (ret2 == 1)
					{
						OnClosed();
					}
				});
			}
		});
	}

	private void LoadScenario()
	{
		UIView.library.ShowModal("LoadScenarioPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void SaveScenario()
	{
		UIView.library.ShowModal("SaveScenarioPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
	}

	private void UpdateMapOrSave()
	{
		UIView.library.ShowModal("NewScenarioPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
			}
		});
		// The panel is fetched after ShowModal and switched to update mode, so updateScenario is
		// set on the panel that is already shown.
		NewScenarioPanel newScenarioPanel = UIView.library.Get<NewScenarioPanel>("NewScenarioPanel");
		newScenarioPanel.updateScenario = true;
	}
}
