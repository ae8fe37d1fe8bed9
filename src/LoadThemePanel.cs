/*
 * Lists installed map theme assets, shows the selected one's name, localized environment and
 * snapshot, and loads it into the theme editor. Refresh rebuilds the listing from enabled package
 * assets and restores the last loaded selection; the list box's selected index then drives both
 * the detail display and OnLoad. OnLoad records the choice in static fields on SaveMapPanel,
 * builds simulation metadata for a map load and starts the level on a built-in terrain map before
 * hiding the panel.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using ColossalFramework.Packaging;

using UnityEngine;

public class LoadThemePanel : LoadSavePanelBase<MapThemeMetaData>
{
    /// <summary>
    /// When set, replaces the theme's own environment in the metadata passed to the loader.
    /// </summary>
    public string m_forceEnvironment;

    /// <summary>
    /// Static, so the last loaded theme stays selected across refreshes and panel instances.
    /// </summary>
    private static string m_LastSaveName;
    private UILabel m_MapName;
    private UITextureSprite m_SnapShot;
    private UIListBox m_SaveList;
    private UIButton m_LoadButton;
    private UILabel m_Theme;

    protected override void Awake()
    {
        base.Awake();
        m_SaveList = base.Find<UIListBox>("SaveList");
        m_SaveList.eventSelectedIndexChanged += OnListingSelectionChanged;

        m_Theme = base.Find<UILabel>("MapTheme");
        m_MapName = base.Find<UILabel>("MapName");
        m_SnapShot = base.Find<UITextureSprite>("SnapShot");
        m_LoadButton = base.Find<UIButton>("Load");
    }


    private void OnListingSelectionChanged(UIComponent comp, int sel)
    {
        // -1 means no selection; the details are then left as they were.
        if (sel > -1)
        {
            MapThemeMetaData data = this.GetListingMetaData(sel);
            this.m_MapName.text = data.name;
            string text = data.environment;
            // Falls back to the raw environment string when no localized theme name exists.
            if (Locale.Exists("THEME_NAME", text))
            {
                text = Locale.Get("THEME_NAME", text);
            }
            this.m_Theme.text = text;
            if (this.m_SnapShot.texture != null)
            {
                // Each selection instantiates a new texture, so the previous one is destroyed
                // before it is replaced.
                UnityEngine.Object.Destroy(this.m_SnapShot.texture);
            }
            if (data.imageRef != null)
            {
                this.m_SnapShot.texture = data.imageRef.Instantiate<Texture>();
                if (this.m_SnapShot.texture != null)
                {
                    this.m_SnapShot.texture.wrapMode = TextureWrapMode.Clamp;
                }
            }
            else
            {
                this.m_SnapShot.texture = null;
            }
        }
    }

    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            if (Singleton<LoadingManager>.exists)
            {
                // Autosave is paused while the panel is open and resumed when it closes.
                Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
            }
            this.Refresh();
            base.component.CenterToParent();
            base.component.Focus();
            return;
        }
        if (Singleton<LoadingManager>.exists)
        {
            Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
        }
        ToolsMenu.SetFocus();
    }

    private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
    {
        base.component.CenterToParent();
    }

    private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
    {
        // Only focus landing on the panel itself is forwarded, so the list receives keyboard
        // input.
        if (p.gotFocus == base.component)
        {
            this.m_SaveList.Focus();
        }
    }

    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        // Events already consumed by another handler are ignored.
        if (!p.used)
        {
            if (p.keycode == KeyCode.Escape)
            {
                this.OnClosed();
                p.Use();
                return;
            }
            if (p.keycode == KeyCode.Return)
            {
                // Return is consumed even with nothing selected; loading needs a selected row.
                p.Use();
                if (this.m_SaveList.selectedIndex != -1)
                {
                    this.OnLoad();
                }
            }
        }
    }

    private void OnItemDoubleClick(UIComponent comp, int sel)
    {
        if (comp == this.m_SaveList && sel != -1)
        {
            // OnLoad reads the list's selected index, so the double-clicked row is selected first.
            if (this.m_SaveList.selectedIndex != sel)
            {
                this.m_SaveList.selectedIndex = sel;
            }
            this.OnLoad();
        }
    }

    protected override void Refresh()
    {
        using (AutoProfile.Start("LoadMapPanel.Refresh()"))
        {
            this.ClearListing();
            // Themes whose environment is "Winter" are listed only when this ownership check
            // passes.
            bool flag = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
            foreach (Package.Asset asset in PackageManager.FilterAssets(new Package.AssetType[]
            {
                UserAssetType.MapThemeMetaData
            }))
            {
                if (asset != null && asset.isEnabled)
                {
                    try
                    {
                        MapThemeMetaData mapThemeMetaData = asset.Instantiate<MapThemeMetaData>();
                        mapThemeMetaData.SetSelfRef(asset);
                        if (mapThemeMetaData.environment != "Winter" || flag)
                        {
                            this.AddToListing(asset.name, mapThemeMetaData.timeStamp, asset, mapThemeMetaData, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A theme that fails to instantiate is logged and skipped; the rest still
                        // get listed.
                        CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + ex.ToString());
                    }
                }
            }
            this.m_SaveList.items = this.GetListingItems();
            if (this.GetListingCount() > 0)
            {
                int selectedIndex = this.FindIndexOf(m_LastSaveName);
                // Example: if the last loaded name is not found, FindIndexOf gives -1 and the
                // first entry is selected.
                this.m_SaveList.selectedIndex = ((selectedIndex != -1) ? selectedIndex : 0);
                this.m_LoadButton.isEnabled = true;
            }
            else
            {
                // Load stays disabled with an empty listing.
                this.m_LoadButton.isEnabled = false;
            }
        }
    }

    public void OnLoad()
    {
        base.CloseEverything();
        LoadThemePanel.m_LastSaveName = this.GetListingName(this.m_SaveList.selectedIndex);
        SaveMapPanel.lastLoadedName = LoadThemePanel.m_LastSaveName;
        MapThemeMetaData listingMetaData = this.GetListingMetaData(this.m_SaveList.selectedIndex);
        PrintModsInfo(listingMetaData.mods);
        SaveMapPanel.lastLoadedAsset = listingMetaData.name;
        SaveMapPanel.lastPublished = listingMetaData.isPublished;
        string listingPackageName = this.GetListingPackageName(this.m_SaveList.selectedIndex);
        PublishedFileId workshopPublishedFileId = PublishedFileId.invalid;
        ulong value;
        // A numeric package name is taken as a workshop file id; any other name leaves the id
        // invalid.
        if (ulong.TryParse(listingPackageName, out value))
        {
            workshopPublishedFileId = new PublishedFileId(value);
        }
        SimulationMetaData simulationMetaData = new SimulationMetaData();
        simulationMetaData.m_WorkshopPublishedFileId = workshopPublishedFileId;
        simulationMetaData.m_updateMode = SimulationManager.UpdateMode.LoadMap;
        simulationMetaData.m_MapThemeMetaData = listingMetaData;
        simulationMetaData.m_environment = listingMetaData.environment;
        if (!string.IsNullOrEmpty(m_forceEnvironment))
        {
            simulationMetaData.m_environment = m_forceEnvironment;
        }
        // A fixed built-in terrain map is used when present; otherwise the built-in map named
        // after the theme's environment is loaded.
        Package.Asset mapAsset = PackageManager.FindAssetByName("System.BuiltinTerrainMap-1aa5g6dfs748sf_Data");
        if (mapAsset != null)
        {
            Singleton<LoadingManager>.instance.LoadLevel(mapAsset, "ThemeEditor", "InThemeEditor", simulationMetaData, false);
        }
        else
        {
            Package.Asset systemMapAsset = PackageManager.FindAssetByName("System.BuiltinTerrainMap-" + listingMetaData.environment);
            SystemMapMetaData systemMapMetaData = systemMapAsset.Instantiate<SystemMapMetaData>();
            Singleton<LoadingManager>.instance.LoadLevel(systemMapMetaData.assetRef, "ThemeEditor", "InThemeEditor", simulationMetaData, false);
        }

        UIView.library.Hide(this.GetType().Name, 1);
    }
}
