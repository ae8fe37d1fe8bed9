/*
 * Holds the data behind one content-manager row, built from a package asset, a plugin or a bare
 * workshop id. Each constructor records its source and calls GenerateData, which derives the
 * display name, metadata and required DLC mask. Workshop details arrive later through
 * OnDetailsReceived, which clears the pending flag, fills in the author and refreshes the attached
 * PackageEntry. SetActive switches the asset or mod on or off, gated by a disclaimer dialog for
 * styles and mods and by DLC ownership for other assets. The static Sort comparers order rows,
 * each falling back to SortByName on ties.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using System.IO;
using UnityEngine;

public class EntryData
{
    /// <summary>
    /// The constructor sets at most one of m_Asset and m_PluginInfo. When neither is set, the entry
    /// stands only for m_PublishedFileId.
    /// </summary>
    private Package.Asset m_Asset;
    private PluginManager.PluginInfo m_PluginInfo;
    /// <summary>
    /// Date, sort and telemetry code branch on whether this is invalid.
    /// </summary>
    private PublishedFileId m_PublishedFileId = PublishedFileId.invalid;
    /// <summary>
    /// Meaningful only once OnDetailsReceived has run for this id, that is, when m_DetailsPending
    /// is false.
    /// </summary>
    private UGCDetails m_WorkshopDetails; 
    private bool m_DetailsPending;
    private string m_EntryName = string.Empty;
    private string m_AuthorName = string.Empty;
    /// <summary>
    /// DLC bits this entry needs. A value of 0 needs none and passes IsDLCEnabled whatever is
    /// owned.
    /// </summary>
    private SteamHelper.DLC_BitMask m_RequiredMask = 0;
    private MetaData m_MetaData;
    private Texture2D m_PreviewImage;
    /// <summary>
    /// Row currently showing this entry. It is told to redraw on selection, detail and name
    /// changes, and is cleared through ResetAttachedEntry.
    /// </summary>
    private PackageEntry m_AttachedEntry;
    private bool m_Selected;

    public EntryData(Package.Asset asset)
    {
        m_Asset = asset;
        m_PublishedFileId = asset.package.GetPublishedFileID();
        GenerateData();
    }

    public EntryData(PluginManager.PluginInfo info)
    {
        m_PluginInfo = info;
        m_PublishedFileId = info.publishedFileID;
        GenerateData();
    }

    /// <summary>
    /// Workshop-only entry: GenerateData names it by the numeric id until details supply a title.
    /// </summary>
    public EntryData(PublishedFileId id)
    {
        m_PublishedFileId = id;
        GenerateData();
    }

    public bool selected
    {
        get { return m_Selected; }
        set 
        { 
            m_Selected = value;
            // The row's background reflects selection, so it is redrawn on every change.
            if (m_AttachedEntry != null)
            {
                m_AttachedEntry.UpdateBackground();
            }
        }
    }

    public Package.Asset asset
    {
        get 
        { 
            return m_Asset; 
        }
    }

    public Package package
    {
        get 
        { 
            return m_Asset != null ? m_Asset.package : null; 
        }
    }

    public PluginManager.PluginInfo pluginInfo
    {
        get 
        { 
            return m_PluginInfo; 
        }
    }

    public UGCDetails workshopDetails
    {
        get 
        { 
            return m_WorkshopDetails; 
        }
    }

    public PublishedFileId publishedFileId
    {
        get 
        { 
            return m_PublishedFileId; 
        }
    }

    public bool detailsPending
    {
        get
        { 
            return m_DetailsPending;
        }
    }

    public PackageEntry attachedEntry
    {
        get 
        { 
            return m_AttachedEntry; 
        }
        set 
        { 
            m_AttachedEntry = value; 
        }
    }

    public string entryName
    {
        get 
        { 
            return m_EntryName; 
        }
    }

    public string authorName
    {
        get 
        { 
            return m_AuthorName; 
        }
    }

    public SteamHelper.DLC_BitMask requiredMask
    {
        get 
        { 
            return m_RequiredMask; 
        }
    }

    public Texture2D previewImage
    {
        get 
        { 
            return m_PreviewImage; 
        }
        set 
        { 
            m_PreviewImage = value; 
        }
    }

    public MetaData metaData
    {
        get 
        { 
            return m_MetaData; 
        }
    }

    public System.DateTime updated
    {
        get
        {
            // Sources are tried in order: workshop update time once details are in, then asset
            // metadata, then package file time, then mod folder time, and finally the current
            // time. timeUpdated counts seconds since the Unix epoch, so 86400 gives 1970-01-02
            // 00:00 UTC before conversion to local time.
            if (m_PublishedFileId != PublishedFileId.invalid && !m_DetailsPending)
            {
                return new System.DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(m_WorkshopDetails.timeUpdated).ToLocalTime();
            }
            else if (m_Asset != null)
            {
                // Color corrections and the two European district styles skip their metadata
                // timestamp and fall through to the package file's time.
                if (m_MetaData != null && !(m_MetaData is ColorCorrectionMetaData) && m_Asset.name != DistrictStyle.kEuropeanStyleName && m_Asset.name != DistrictStyle.kEuropeanSuburbiaStyleName)
                {
                    return m_MetaData.getTimeStamp.ToLocalTime();
                }
                else if (package != null && !string.IsNullOrEmpty(package.packagePath))
                {
                    // Cloud-stored packages take the cloud service's timestamp when the cloud is
                    // enabled; otherwise the local file's last write time is used.
                    if (PackageManager.IsCloudPath(package.packagePath) && PlatformService.cloud.enabled)
                        return PlatformService.cloud.GetTimeStamp(PackageManager.GetCloudPath(package.packagePath)).ToLocalTime();

                    return File.GetLastWriteTimeUtc(package.packagePath).ToLocalTime();
                }
            }
            else if (m_PluginInfo != null)
            {
                return PackageEntry.GetLocalModTimeUpdated(m_PluginInfo.modPath).ToLocalTime();
            }
            // Reached by bare-id entries still waiting for details, and by assets whose metadata
            // and package-path checks both fail.
            return System.DateTime.Now;
        }
    }

    public bool IsMatch(CategoryContentPanel.SearchTokens tokens)
    {
        // Tag filters apply only to assets with metadata. At least one filter must occur,
        // case-insensitively, inside at least one tag, so the filter "road" matches the tag
        // "Roads".
        if (m_Asset != null && metaData != null && tokens.filters.Count > 0) 
        {
            bool found = false;
            foreach (var filter in tokens.filters) 
            {
                foreach (var tag in metaData.getTags) 
                {
                    if (tag.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) != -1) 
                    {
                        found = true; break;
                    }
                }
                if (found) break;
            }
            if (!found)
                return false;
        }
        // Any search term found in the name or author accepts the entry. With no terms, anything
        // that passed the tag check matches.
        if (tokens.searchTerms.Count > 0) 
        {
            foreach (var search in tokens.searchTerms) 
            {
                if (m_EntryName.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) != -1) 
                {
                    return true;
                }
                if (m_AuthorName.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) != -1) 
                {
                    return true;
                }
            }
            return false;
        }
        return true;
    }

    public bool IsActive()
    {
        if (m_Asset != null)
        {
            return m_Asset.isEnabled;
        }
        else if (m_PluginInfo != null)
        {
            return m_PluginInfo.isEnabled;
        }
        // Bare workshop-id entries are never active.
        return false;
    }

    public bool IsBuiltin()
    {
        // Metadata wins over plugin info; entries with neither count as not built in.
        if (m_MetaData != null)
        {
            return m_MetaData.getBuiltin;
        }
        else if (m_PluginInfo != null)
        {
            return m_PluginInfo.isBuiltin;
        }
        return false;
    }

    public void SetActive(bool active)
    {
        if (m_Asset != null)
        {
            // District styles need the styles disclaimer accepted before they can be turned on;
            // turning them off needs no consent.
            if (m_Asset.type == UserAssetType.DistrictStyleMetaData)
            {
                // SavedBool reads the stored agreement from the game settings file and defaults to
                // false.
                SavedBool agreed = new SavedBool(Settings.agreedStylesDisclaimer, Settings.gameSettingsFile, false);
                if (agreed)
                {
                    m_Asset.isEnabled = active;
                }
                else if (active)
                {
                    // The dialog's result arrives later: 0 declines, 1 accepts without don't-show,
                    // and 2 accepts with it. The asset stays unchanged until the callback runs.
                    DisclaimerPanel.ShowModal(Settings.agreedStylesDisclaimer, agreed, delegate (UIComponent cp, int r)
                    {
                        if (r > 0)
                        {   
                            agreed.value = true;
                            m_Asset.isEnabled = active;
                            // On 1 the stored agreement is deleted right after being set, so only
                            // result 2 leaves it saved.
                            if (r == 1)
                            {
                                agreed.Delete();
                            }
                        }
                        else
                        {
                            // With the agreement still false and active false, this call lands in
                            // the branch below, which disables the asset and reverts the row's
                            // checkbox.
                            SetActive(false);
                        }
                    });
                }
                else
                {
                    m_Asset.isEnabled = active;
                    if (m_AttachedEntry != null)
                    {
                        m_AttachedEntry.RevertChecked();
                    }
                }
            }
            else if (IsDLCEnabled())
            {
                m_Asset.isEnabled = active;

                if (m_Asset.type == UserAssetType.CustomAssetMetaData)
                {
                    // Custom assets have side assets in the same package that are switched
                    // together with them.
                    ActivateSideAssets(active);
                }

                PackageManager.ForceAssetStateChanged();
            }
        }
        else if (m_PluginInfo != null)
        {
            SavedBool agreed = new SavedBool(Settings.agreedModsDisclaimer, Settings.gameSettingsFile, false);
            if (agreed)
            {
                m_PluginInfo.isEnabled = active;
            }
            else if (active)
            {
                // Built-in mods skip the mods disclaimer.
                if (m_PluginInfo.isBuiltin)
                {
                    m_PluginInfo.isEnabled = true;
                }
                else
                {
                    DisclaimerPanel.ShowModal(Settings.agreedModsDisclaimer, agreed, delegate (UIComponent cp, int r)
                    {
                        if (r > 0)
                        {
                            agreed.value = true;
                            m_PluginInfo.isEnabled = true;
                            if (r == 1)
                            {
                                agreed.Delete();
                            }
                        }
                        else
                        {
                            // The recursive call with active false reaches the final else and
                            // disables the mod; the row's checkbox is then reverted separately.
                            SetActive(false);

                            if (m_AttachedEntry != null)
                            {
                                m_AttachedEntry.RevertChecked();
                            }
                        }
                    });
                }
            }
            else
            {
                m_PluginInfo.isEnabled = false;
            }
        }
    }

    /// <summary>
    /// Called only for CustomAssetMetaData assets. Each custom asset in the same package is
    /// instantiated to read its type. Prop variations, sub-buildings, trailers, pillars and road
    /// elevations take the new state; other types are left alone.
    /// </summary>
    private void ActivateSideAssets(bool active)
    {
        var customMetaData = m_MetaData != null ? (CustomAssetMetaData)m_MetaData : null;
        if (customMetaData != null)
        {
            var packageAssets = package.FilterAssets(UserAssetType.CustomAssetMetaData);
            foreach (var asset in packageAssets)
            {
                var metaData = asset.Instantiate<CustomAssetMetaData>();
                if (metaData != null)
                {
                    if (metaData.type == CustomAssetMetaData.Type.PropVariation ||
                        metaData.type == CustomAssetMetaData.Type.SubBuilding ||
                        metaData.type == CustomAssetMetaData.Type.Trailer ||
                        metaData.type == CustomAssetMetaData.Type.Pillar ||
                        metaData.type == CustomAssetMetaData.Type.RoadElevation)
                    {
                        asset.isEnabled = active;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Passes when none of the required bits are missing from the owned set. Required 0b0110 with
    /// owned 0b0100 leaves 0b0010, so it fails; a zero mask always passes.
    /// </summary>
    public bool IsDLCEnabled()
    {
        SteamHelper.DLC_BitMask mask = SteamHelper.GetOwnedDLCMask();
        return (m_RequiredMask & ~mask) == 0;
    }

    public void ResetAttachedEntry(PackageEntry source)
	{
		// Clears only when the caller is still the attached row, so a stale row cannot detach a
		// newer one.
		if (m_AttachedEntry == source)
		{
			m_AttachedEntry = null;
		}
	}

    public void OnDetailsReceived(UGCDetails details, bool ioError)
    {
        // Details for other ids are ignored, so details meant for other entries can be passed here
        // without effect.
        if (m_PublishedFileId == details.publishedFileId) 
        {
            m_WorkshopDetails = details;
            // Only bare-id entries take the workshop title; asset and mod names from GenerateData
            // are kept.
            if (m_Asset == null && m_PluginInfo == null)
            {
                m_EntryName = m_WorkshopDetails.title;
            }
            m_AuthorName = new Friend(m_WorkshopDetails.creatorID).personaName;

            // The author's persona name may not be known yet, so the entry listens for persona
            // updates and OnNameReceived refreshes it.
            PlatformService.eventPersonaStateChange += OnNameReceived;

            m_DetailsPending = false;

            if (m_AttachedEntry != null)
            {
                // Redraws the whole row now that details are present.
                m_AttachedEntry.SetEntry(this);
            }
        }
    }

    private void OnNameReceived(UserID id, PersonaChange flags)
    {
        // Reacts only to the creator's update, then unsubscribes so the handler acts once per
        // subscription.
        if (m_WorkshopDetails.creatorID != UserID.invalid && id == m_WorkshopDetails.creatorID)
        {
            PlatformService.eventPersonaStateChange -= OnNameReceived;

            m_AuthorName = new Friend(m_WorkshopDetails.creatorID).personaName;

            if (m_AttachedEntry != null)
            {
                m_AttachedEntry.SetNameLabel(m_EntryName, m_AuthorName);
            }
        }
    }

    /// <summary>
    /// Keys have the form "package.asset", as built in GenerateData for scenarios. Unlisted keys
    /// need no DLC and return 0.
    /// </summary>
    private SteamHelper.DLC_BitMask GetScenarioDLCMask(string assetName)
    {
        switch (assetName)
        {
            // Natural Disasters
            case "Alpine Villages.Alpine Villages_Data":
            case "By The Dam.By The Dam_Data":
            case "Floodland.Floodland_Data":
            case "Island Hopping.Island Hopping_Data":
            case "Tornado Country.Tornado Country_Data":
                return SteamHelper.DLC_BitMask.NaturalDisastersDLC;

            // In Motion
            case "Ferry Empire.Ferry Empire_Data":
            case "Fix the Traffic.Fix the Traffic_Data":
            case "Trains.Trains_Data":
                return SteamHelper.DLC_BitMask.InMotionDLC;

            // Green Cities
            case "City of Gardens.City of Gardens_Data":
            case "Clean Up Crew.Clean Up Crew_Data":
            case "Green Power.Green Power_Data":
                return SteamHelper.DLC_BitMask.GreenCitiesDLC;
        }
        return 0;
    }

    private SteamHelper.DLC_BitMask GetMapDLCMask(MapMetaData mmd)
    {
        // The Winter environment is checked first and applies to any map. The named map lists are
        // consulted only for built-in maps, and anything else returns 0.
        if (mmd.getEnvironment == "Winter")
        {
            return SteamHelper.DLC_BitMask.SnowFallDLC;
        }
        if (mmd.builtin)
        {
            if (NewGamePanel.HasNDScenarioMapName(mmd.mapName))
            {
                return SteamHelper.DLC_BitMask.NaturalDisastersDLC;
            }
            if (NewGamePanel.HasMTScenarioMapName(mmd.mapName))
            {
                return SteamHelper.DLC_BitMask.InMotionDLC;
            }
            if (NewGamePanel.HasGCScenarioMapName(mmd.mapName))
            {
                return SteamHelper.DLC_BitMask.GreenCitiesDLC;
            }
            if (NewGamePanel.HasPezMapName(mmd.mapName))
            {
                return SteamHelper.DLC_BitMask.ParksDLC;
            }
            if (NewGamePanel.HasIBMapName(mmd.mapName))
            {
                return SteamHelper.DLC_BitMask.IndustryDLC;
            }
        }
        return 0;
    }

    private void GenerateData()
    {
        // A valid id marks details as pending until OnDetailsReceived arrives.
        if (m_PublishedFileId != PublishedFileId.invalid)
        {
            m_DetailsPending = true;
        }

        if (m_Asset != null)
        {
            // Asset names get the package file name appended, so a map named Harbor in a package
            // file Harbor.crp shows as "Harbor (Harbor.crp)".
            string packageName = System.IO.Path.GetFileName(asset.package.packagePath);
            if (m_Asset.type == UserAssetType.MapMetaData)
            {
                var metaData = m_Asset.Instantiate<MapMetaData>();
                m_MetaData = metaData;
                if (metaData != null)
                {
                    // The metadata name falls back to the asset name, then is replaced by a
                    // localized map name when one exists.
                    string mapName = string.IsNullOrEmpty(metaData.mapName) ? asset.name : metaData.mapName;
                    if (Locale.Exists("MAPNAME", mapName))
                    {
                        mapName = Locale.Get("MAPNAME", mapName);
                    }
                    m_EntryName = mapName + " (" + packageName + ")";
                    m_RequiredMask = GetMapDLCMask(metaData);
                }
            }
            else if (m_Asset.type == UserAssetType.SaveGameMetaData)
            {
                var metaData = m_Asset.Instantiate<SaveGameMetaData>();
                m_MetaData = metaData;
                if (metaData != null)
                {
                    string cityName = string.IsNullOrEmpty(metaData.cityName) ? asset.name : metaData.cityName;
                    m_EntryName = cityName + " (" + packageName + ")";
                }
            }
            else if (m_Asset.type == UserAssetType.CustomAssetMetaData)
            {
                var metaData = m_Asset.Instantiate<CustomAssetMetaData>();
                m_MetaData = metaData;
                if (metaData != null)
                {
                    string name = string.IsNullOrEmpty(metaData.name) ? asset.name : metaData.name;
                    m_EntryName = name + " (" + packageName + ")";
                    m_RequiredMask = AssetImporterAssetTemplate.GetAssetDLCMask(metaData);
                }
            }
            else if (m_Asset.type == UserAssetType.ColorCorrection)
            {
                var metaData = m_Asset.Instantiate<ColorCorrectionMetaData>();
                m_MetaData = metaData;
                if (metaData != null)
                {
                    string name = string.IsNullOrEmpty(metaData.name) ? asset.name : metaData.name;
                    m_EntryName = name + " (" + packageName + ")";
                }
            }
            else if (m_Asset.type == UserAssetType.MapThemeMetaData)
            {
                var metaData = m_Asset.Instantiate<MapThemeMetaData>();
                m_MetaData = metaData;
                if (metaData != null)
                {
                    string name = string.IsNullOrEmpty(metaData.name) ? asset.name : metaData.name;
                    m_EntryName = name + " (" + packageName + ")";
                }
            }
            else if (m_Asset.type == UserAssetType.ScenarioMetaData)
            {
                var metaData = m_Asset.Instantiate<ScenarioMetaData>();
                m_MetaData = metaData;
                if (metaData != null)
                {
                    string scenarioName = string.IsNullOrEmpty(metaData.scenarioName) ? asset.name : metaData.scenarioName;
                    // This package.asset key drives both the localized scenario name and the
                    // scenario DLC lookup.
                    string nameId = StringUtils.SafeFormat("{0}.{1}", metaData.assetRef.package.packageName, metaData.assetRef.name);
                    if (Locale.Exists("SCENARIO_NAME", nameId))
                    {
                        scenarioName = Locale.Get("SCENARIO_NAME", nameId);
                    }
                    m_EntryName = scenarioName + " (" + packageName + ")";
                    // Only built-in scenarios require DLC.
                    m_RequiredMask = metaData.builtin ? GetScenarioDLCMask(nameId) : 0;
                }
            }
        }
        else if (m_PluginInfo != null)
        {
            // The plugin name is the fallback, kept when the mod exposes no IUserMod instance.
            m_EntryName = m_PluginInfo.name;
            // Mod code runs here and may throw. The exception is logged and forwarded, and the
            // entry keeps whatever name was assembled before it.
            try
            {
                var instances = m_PluginInfo.GetInstances<ICities.IUserMod>();
                // With exactly one instance the name becomes "Name - Description", each part
                // localized when a key exists. With more, the first instance is used unlocalized
                // and a warning is shown.
                if (instances.Length == 1)
                {
                    if (Locale.Exists("MOD_NAME", instances[0].Name))
                    {
                        m_EntryName = Locale.Get("MOD_NAME", instances[0].Name);
                    }
                    else
                    {
                        m_EntryName = instances[0].Name;
                    }
                    m_EntryName += " - ";
                    if (Locale.Exists("MOD_DESCRIPTION", instances[0].Name))
                    {
                        m_EntryName += Locale.Get("MOD_DESCRIPTION", instances[0].Name); 
                    }
                    else
                    {
                        m_EntryName += instances[0].Description;
                    }
                }
                else if (instances.Length > 1)
                {
                    m_EntryName = instances[0].Name + " - " + instances[0].Description;
                    DebugOutputPanel.AddMessage(PluginManager.MessageType.Warning, "Multiple IUserMod implemented for the same mod. Only one IUserMod is accepted per mod. " + m_PluginInfo);
                }
            }
            catch (UnityException ex)
            {
                Debug.LogException(ex);
                UIView.ForwardException(new ModException("A Mod caused an error", ex));
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                UIView.ForwardException(new ModException("A Mod caused an error", e));
            }
        }
        else if (m_PublishedFileId != PublishedFileId.invalid)
        {
            // Placeholder name until OnDetailsReceived supplies the title.
            m_EntryName = m_PublishedFileId.AsUInt64.ToString();
        }
    }

    /// <summary>
    /// Returns the asset's full name, a formatted mod name, or, for bare ids, "id.mainAsset" from
    /// the first package with that id. Returns null when nothing matches.
    /// </summary>
    public string GetNameForTelemetry()
    {
        string name = null;
        if (asset != null)
        {
            name = asset.fullName;
        }
        else if (pluginInfo != null)
        {
            name = PopsTelemetryEventFormatting.GetModName(pluginInfo);
        }
        else if (m_PublishedFileId != PublishedFileId.invalid)
        {
            foreach (Package package in PackageManager.allPackages)
            {
                if (package.GetPublishedFileID() == m_PublishedFileId)
                {
                    string mainAsset = package.packageMainAsset;
                    name = publishedFileId.ToString() + (!string.IsNullOrEmpty(mainAsset) ? "." + mainAsset : string.Empty);
                    break;
                }
            }
        }
        return name;
    }

    /// <summary>
    /// Base tie-breaker for every other comparer.
    /// </summary>
    public static int SortByName(EntryData a, EntryData b)
    {
        return string.Compare(a.entryName, b.entryName);
    }

    /// <summary>
    /// Local entries come before workshop entries. Workshop entries sort by author then name; local
    /// ones put built-ins first, then sort by name.
    /// </summary>
    public static int SortByAuthor(EntryData a, EntryData b)
    {
        if (a.publishedFileId != PublishedFileId.invalid && b.publishedFileId == PublishedFileId.invalid)
        {
            return 1;
        }
        if (a.publishedFileId == PublishedFileId.invalid && b.publishedFileId != PublishedFileId.invalid)
        {
            return -1;
        }
        if (a.publishedFileId != PublishedFileId.invalid && b.publishedFileId != PublishedFileId.invalid)
        {
            if (a.authorName == b.authorName)
            {
                return SortByName(a, b);
            }
            return a.authorName.CompareTo(b.authorName);
        }
        if (a.publishedFileId == PublishedFileId.invalid && b.publishedFileId == PublishedFileId.invalid)
        {
            if (a.IsBuiltin() && !b.IsBuiltin())
            {
                return -1;
            }
            if (!a.IsBuiltin() && b.IsBuiltin())
            {
                return 1;
            }
        }
        return SortByName(a, b);
	}

    /// <summary>
    /// Active entries first, then by name.
    /// </summary>
    public static int SortByActive(EntryData a, EntryData b)
    {
        if (a.IsActive() && !b.IsActive())
        {
            return -1;
        }
        if (!a.IsActive() && b.IsActive())
        {
            return 1;
        }
        return SortByName(a, b);
    }

    /// <summary>
    /// Newest first, since the arguments are swapped in CompareTo; equal times fall back to name.
    /// updated is recomputed on each call.
    /// </summary>
    public static int SortByUpdated(EntryData a, EntryData b)
	{
        System.DateTime dtA = a.updated;
        System.DateTime dtB = b.updated;
		if (dtA == dtB)
		{
            return SortByName(a, b);
		}
		return dtB.CompareTo(dtA);
	}

	/// <summary>
	/// Entries with loaded workshop details go after those without. Among them, an earlier
	/// timeAddedToUserList sorts first, with ties broken by name.
	/// </summary>
	public static int SortBySubscribed(EntryData a, EntryData b)
	{
		bool aSubscribed = a.publishedFileId != PublishedFileId.invalid && !a.detailsPending;
		bool bSubscribed = b.publishedFileId != PublishedFileId.invalid && !b.detailsPending;
		if (!(aSubscribed || bSubscribed))
		{
            return SortByName(a, b);
		}
		if (aSubscribed && !bSubscribed)
		{
			return 1;
		}
		else if (!aSubscribed && bSubscribed)
		{
			return -1;
		}
        uint stampA = a.workshopDetails.timeAddedToUserList;
		uint stampB = b.workshopDetails.timeAddedToUserList;
        if (stampA == stampB)
        {
            return SortByName(a,b);
        }
        return (stampA > stampB) ? 1 : -1;
	}

    /// <summary>
    /// Built-ins come first by name, then workshop entries by name, then the remaining entries by
    /// package path and name.
    /// </summary>
    public static int SortByPath(EntryData a, EntryData b)
	{
		if (a.IsBuiltin() && !b.IsBuiltin())
		{
			return -1;
		}
		if (!a.IsBuiltin() && b.IsBuiltin())
		{
			return 1;
		}
		if (a.IsBuiltin() && b.IsBuiltin())
		{
            return SortByName(a, b);
		}
		if (a.publishedFileId == PublishedFileId.invalid && b.publishedFileId != PublishedFileId.invalid)
		{
			return 1;
		}
		if (a.publishedFileId != PublishedFileId.invalid && b.publishedFileId == PublishedFileId.invalid)
		{
			return -1;
		}
		if (a.publishedFileId != PublishedFileId.invalid && b.publishedFileId != PublishedFileId.invalid)
		{
            return SortByName(a, b);
		}
		string packagePathA = a.package.packagePath;
		string packagePathB = b.package.packagePath;
		if (packagePathA == packagePathB)
		{
            return SortByName(a, b);
		}
		return string.Compare(packagePathA, packagePathB);
	}
}
