/*
 * Lists the enabled scenario assets, shows details of the selected one and starts loading it into
 * the scenario editor. Refresh rebuilds the listing and selects either the last loaded name or the
 * first entry, which fires OnListingSelectionChanged to fill the labels, snapshot, achievement
 * tooltip and theme override. OnLoad applies any theme override to the selected metadata and may
 * ask for confirmation. LoadRoutine then builds the simulation metadata and hands it to the
 * loading manager. The static m_LastSaveName outlives panel instances, so the previous selection
 * comes back on the next refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using ColossalFramework.Plugins;

public class LoadScenarioPanel : LoadSavePanelBase<ScenarioMetaData>
{
    private UIListBox m_SaveList;
    private UIButton m_LoadButton;
    private UITextureSprite m_SnapShotSprite;
    private UILabel m_CityName;
    private UILabel m_MapTheme;
    private UILabel m_MapThemeLabel;
    private UISprite m_AchNope;
    private UIComponent m_Ach;
    private UIComponent m_AchAvLabel;
    private UILabel m_Population;
    private UILabel m_PopulationLabel;
    private UILabel m_Cash;
    private UILabel m_CashLabel;
    /// <summary>
    /// Copied into the environment of the simulation metadata on every load, whatever environment
    /// the scenario itself has.
    /// </summary>
    public string m_forceEnvironment;
    /// <summary>
    /// When false, scenarios that report themselves as built-in for their package path are left out
    /// of the listing.
    /// </summary>
    public bool m_showBuiltinScenarios;
    /// <summary>
    /// Static, so the name survives across panel instances; LoadRoutine writes it and Refresh
    /// reselects it.
    /// </summary>
    private static string m_LastSaveName;

    /// <summary>
    /// Fetches the child controls by name and creates the theme dictionary. ClearInfo runs last
    /// because it needs the snapshot sprite and labels already resolved.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        m_SaveList = Find<UIListBox>("SaveList");
        // This is subscribed before anything sets a selection, so the first selection made by
        // Refresh already fills in the details.
        m_SaveList.eventSelectedIndexChanged += OnListingSelectionChanged;
        m_LoadButton = Find<UIButton>("Load");
        m_CityName = Find<UILabel>("CityName");
        m_MapTheme = Find<UILabel>("MapTheme");
        m_MapThemeLabel = Find<UILabel>("MapThemeLabel");
        m_SnapShotSprite = Find<UITextureSprite>("SnapShot");
        m_AchNope = Find<UISprite>("AchNope");
        m_Ach = Find("Ach");
        m_AchAvLabel = Find("AchAvLabel");
        m_Population = Find<UILabel>("Population");
        m_PopulationLabel = Find<UILabel>("PopulationLabel");
        m_Cash = Find<UILabel>("Money");
        m_CashLabel = Find<UILabel>("MoneyLabel");
        m_ThemeOverridePanel = Find<UIPanel>("OverridePanel");
        m_Themes = new Dictionary<string, List<MapThemeMetaData>>();
        m_ThemeOverrideDropDown = Find<UIDropDown>("OverrideMapTheme");
        ClearInfo();
    }

    /// <summary>
    /// Resets the detail area to the no-selection state. The old snapshot texture is destroyed
    /// because each selection assigns a texture instantiated from the asset.
    /// </summary>
    private void ClearInfo()
    {
        if (m_SnapShotSprite.texture != null)
        {
            UnityEngine.Object.Destroy(m_SnapShotSprite.texture);
        }
        m_CityName.text = "-";
        m_MapTheme.text = string.Empty;
        m_Ach.tooltip = string.Empty;
        m_AchAvLabel.tooltip = string.Empty;
    }

    private void OnListingSelectionChanged(UIComponent comp, int sel)
    {
        // A negative index means nothing is selected and clears the details.
        if (sel > -1)
        {
            var saveGameMetaData = GetListingMetaData(sel);

            var cityName = saveGameMetaData.cityName;
            m_CityName.text = cityName ?? "Unknown";

            var population = saveGameMetaData.population;
            // The population row and the cash row, each with its label, are hidden when the
            // metadata string is null or empty instead of showing a blank value.
            if (!String.IsNullOrEmpty(population))
            {
                m_Population.Show();
                m_PopulationLabel.Show();
                m_Population.text = population;
            }
            else
            {
                m_Population.Hide();
                m_PopulationLabel.Hide();
            }

            var cash = saveGameMetaData.cash;
            if (!String.IsNullOrEmpty(cash))
            {
                m_Cash.Show();
                m_CashLabel.Show();
                m_Cash.text = cash;
            }
            else
            {
                m_Cash.Hide();
                m_CashLabel.Hide();
            }

            // The theme string depends on the environment alone. When it is empty, the theme row
            // and the override panel are hidden and m_SelectedEnvironment keeps its previous
            // value.
            string themeString = GetThemeString(null, saveGameMetaData.environment, null);
            if (!String.IsNullOrEmpty(themeString))
            {
                m_MapTheme.Show();
                m_MapThemeLabel.Show();
                m_MapTheme.text = themeString;
                // OnLoad later uses this environment as the key into m_Themes when it applies the
                // override.
                m_SelectedEnvironment = saveGameMetaData.environment;
                if (m_ThemeOverridePanel != null)
                {
                    // The override choices are refilled for this environment before the scenario's
                    // own theme reference is selected in them.
                    RefreshOverrideThemes();
                    SelectThemeOverride(saveGameMetaData.mapThemeRef);
                    m_ThemeOverridePanel.Show();
                }
            }
            else
            {
                m_MapThemeLabel.Hide();
                m_MapTheme.Hide();
                if (m_ThemeOverridePanel != null)
                    m_ThemeOverridePanel.Hide();
            }

            // Destroying the previous texture before replacing it keeps textures from piling up as
            // the user moves through the list.
            if (m_SnapShotSprite.texture != null)
            {
                UnityEngine.Object.Destroy(m_SnapShotSprite.texture);
            }

            if (saveGameMetaData.imageRef != null)
            {
                m_SnapShotSprite.texture = saveGameMetaData.imageRef.Instantiate<Texture>();
                if (m_SnapShotSprite.texture != null)
                {
                    // Clamp keeps the edge pixels from wrapping around when the snapshot is drawn.
                    m_SnapShotSprite.texture.wrapMode = TextureWrapMode.Clamp;
                }
            }
            else
            {
                m_SnapShotSprite.texture = null;
            }

            var asset = GetListingData(sel);
            var md = GetListingMetaData(sel);
            // Achievements count as disabled when any mod is enabled, when the asset comes from
            // the workshop, or when the scenario metadata says so. For example, two enabled mods
            // on a local scenario give the disabled text plus one line for two mods.
            var flag = PluginManager.instance.enabledModCount > 0 || asset.isWorkshopAsset || md.achievementsDisabled;
            m_AchNope.isVisible = flag;
            var text = String.Empty;
            if (flag)
            {
                text = Locale.Get("LOADPANEL_ACHSTATUS_DISABLED");
                // Each reason is appended on its own line inside one colour tag, which is closed
                // after the last reason.
                text += "<color #50869a>";

                if (PluginManager.instance.enabledModCount > 0)
                {
                    text += Environment.NewLine;
                    text += LocaleFormatter.FormatGeneric("LOADPANEL_ACHSTATUS_MODSACTIVE", PluginManager.instance.enabledModCount);
                }

                if (asset.isWorkshopAsset)
                {
                    text += Environment.NewLine;
                    text += Locale.Get("LOADPANEL_ACHSTATUS_WORKSHOP");
                }

                if (md.achievementsDisabled)
                {
                    text += Environment.NewLine;
                    text += Locale.Get("LOADPANEL_ACHSTATUS_PREVMAP");
                }

                text += "</color>";
            }
            else
            {
                text = Locale.Get("LOADPANEL_ACHSTATUS_ENABLED");
            }
            // Both the icon area and its label show the same tooltip.
            m_AchAvLabel.tooltip = text;
            m_Ach.tooltip = text;
        }
        else
        {
            ClearInfo();
        }
    }

    /// <summary>
    /// The autosave timer is paused while the panel is shown and resumed when it is hidden. Showing
    /// the panel also reloads the listing, so newly added assets appear.
    /// </summary>
    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            if (LoadingManager.exists)
            {
                LoadingManager.instance.autoSaveTimer.Pause();
            }

            Refresh();
            component.CenterToParent();
            component.Focus();
        }
        else
        {
            if (LoadingManager.exists)
            {
                LoadingManager.instance.autoSaveTimer.UnPause();
            }

            MainMenu.SetFocus();
        }
    }

    private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
    {
        component.CenterToParent();
    }

    /// <summary>
    /// Focus is passed to the list only when the panel itself receives it, so keyboard navigation
    /// starts in the list.
    /// </summary>
    private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
    {
        if (p.gotFocus == component)
        {
            m_SaveList.Focus();
        }
    }

    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            if (p.keycode == KeyCode.Escape)
            {
                OnClosed();
                p.Use();
            }
            else if (p.keycode == KeyCode.Return)
            {
                // Return is marked as used before the enabled check, so it is swallowed even when
                // there is nothing to load.
                p.Use();
                if (m_LoadButton.isEnabled)
                {
                    OnLoad();
                }
            }
        }
    }

    private void OnItemDoubleClick(UIComponent comp, int sel)
    {
        if (comp == m_SaveList && sel != -1)
        {
            // Setting the index first fires the selection handler, so OnLoad reads the clicked row
            // and its details.
            if (m_SaveList.selectedIndex != sel)
            {
                m_SaveList.selectedIndex = sel;
            }
            OnLoad();
        }
    }

    protected override void Refresh()
    {
        using (AutoProfile.Start("LoadPanel.Refresh()"))
        {
            // The listing is rebuilt from scratch on every refresh.
            ClearListing();

            var flag = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);

            foreach (Package.Asset asset in PackageManager.FilterAssets(new Package.AssetType[]
            {
                UserAssetType.ScenarioMetaData
			}))
            {
                if (asset != null && asset.isEnabled)
                {
                    try
                    {
                        var saveGameMetaData = asset.Instantiate<ScenarioMetaData>();

                        // Scenarios with the Winter environment are skipped unless the DLC checked
                        // above is owned.
                        if (saveGameMetaData.environment == "Winter" && !flag)
                        {
                            continue;
                        }

                        if (!saveGameMetaData.IsBuiltinScenario(asset.package.packagePath) || m_showBuiltinScenarios)
                        {
                            AddToListing(asset.name, saveGameMetaData.timeStamp, asset, saveGameMetaData, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + ex.ToString());
                    }
                }
            }

            RebuildThemeDictionary();
            m_SaveList.items = GetListingItems();

            if (m_SaveList.items.Length > 0)
            {
                // The last loaded scenario is reselected if it is still listed, and otherwise the
                // first entry is. For example, if it was removed, FindIndexOf gives -1 and index 0
                // is selected. Setting the index fills the details through the selection handler.
                var num = FindIndexOf(m_LastSaveName);
                m_SaveList.selectedIndex = (num != -1) ? num : 0;
                m_LoadButton.isEnabled = true;
            }
            else
            {
                // An empty listing disables Load, and Return then does nothing either.
                m_LoadButton.isEnabled = false;
            }
        }
    }

    public void OnLoad()
    {
        ScenarioMetaData metaData = GetListingMetaData(m_SaveList.selectedIndex);
        // Drop-down index 0 stands for no override and clears mapThemeRef. An index n above 0
        // picks entry n-1 among the themes of the selected environment. With three themes, index 3
        // picks the last one and the Count check rejects index 4.
        if (m_ThemeOverrideDropDown != null && m_Themes != null)
        {
            if (m_ThemeOverrideDropDown.items.Length > 0 &&
                m_ThemeOverrideDropDown.selectedIndex > 0 &&
                !String.IsNullOrEmpty(m_SelectedEnvironment) &&
                m_Themes.ContainsKey(m_SelectedEnvironment) &&
                m_Themes[m_SelectedEnvironment].Count >= m_ThemeOverrideDropDown.selectedIndex)
            {
                metaData.mapThemeRef = m_Themes[m_SelectedEnvironment][m_ThemeOverrideDropDown.selectedIndex - 1].mapThemeRef;
            }
            else if (m_ThemeOverrideDropDown.selectedIndex == 0)
            {
                metaData.mapThemeRef = null;
            }
        }

        // When the missing-theme warning applies, loading waits for the confirm dialog and goes
        // ahead only when it returns 1.
        if (showMissingThemeWarning)
        {
            ConfirmPanel.ShowModal("CONFIRM_MAPTHEME_MISSING", delegate(UIComponent comp, int ret)
                {
                    if (ret == 1)
                    {
                        LoadRoutine();
                    }
                });
        }
        else
        {
            LoadRoutine();
        }
    }

    /// <summary>
    /// Selects the first entry whose name matches exactly and loads it, skipping the theme override
    /// and the warning steps of OnLoad. Returns false when no entry matches.
    /// </summary>
    public bool LoadByName(string name)
    {
        for (int i = 0; i < m_SaveList.items.Length; i++)
        {
            string value = GetListingName(i);
            if (value == name)
            {
                m_SaveList.selectedIndex = i;
                LoadRoutine();
                return true;
            }
        }
        return false;
    }

    protected void LoadRoutine()
    {
        // Nothing happens while a scenario save is in progress, while a level is already loading,
        // or when no loading manager exists.
        if (!SaveScenarioPanel.isSaving && LoadingManager.exists && !LoadingManager.instance.m_currentlyLoading)
        {
            CloseEverything();
            // The name is recorded for the next Refresh and shared with SaveScenarioPanel.
            m_LastSaveName = GetListingName(m_SaveList.selectedIndex);
            SaveScenarioPanel.lastLoadedName = m_LastSaveName;
            var saveGameMetaData = GetListingMetaData(m_SaveList.selectedIndex);
            PrintModsInfo(saveGameMetaData.mods);
            var asset = GetListingData(m_SaveList.selectedIndex);
            var saveInfo = new SimulationMetaData
                {
                    m_CityName = saveGameMetaData.cityName,
                    m_updateMode = SimulationManager.UpdateMode.LoadGame,
                    m_environment = m_forceEnvironment
                };
            // Assets from a package with a valid published file ID are loaded with achievements
            // disabled.
            if (asset.package != null && asset.package.GetPublishedFileID() != ColossalFramework.PlatformServices.PublishedFileId.invalid)
            {
                saveInfo.m_disableAchievements = SimulationMetaData.MetaBool.True;
            }
            // A theme reference with no matching asset is ignored, and the load goes on without
            // map theme metadata.
            if (saveGameMetaData.mapThemeRef != null)
            {
                var name = PackageManager.FindAssetByName(saveGameMetaData.mapThemeRef, UserAssetType.MapThemeMetaData);
                if (name != null)
                {
                    saveInfo.m_MapThemeMetaData = name.Instantiate<MapThemeMetaData>();
                    saveInfo.m_MapThemeMetaData.SetSelfRef(name);
                }
            }

            // LoadScenario is the update mode the loader receives; it replaces the LoadGame set in
            // the initializer.
            saveInfo.m_updateMode = SimulationManager.UpdateMode.LoadScenario;
            LoadingManager.instance.LoadLevel(asset, "ScenarioEditor", "InScenarioEditor", saveInfo, false);

            UIView.library.Hide(GetType().Name, 1);
        }
    }
}
