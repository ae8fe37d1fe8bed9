/*
 * Answers whether save games, maps, scenarios, themes and custom assets are available from the
 * package manager, and lists save and map files found in their data folders on disk. Most queries
 * walk the enabled assets of one metadata type and stop at the first that passes their test.
 * GetLatestSaveGame instead scans every save to find the newest timestamp. The disk listings go
 * through GetFileInfo and match file names against the two extension fields, which are the only
 * state the class holds.
 */
#define PROFILER_ON
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using ColossalFramework.Packaging;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.UI;



public static class SaveHelper
{
    public static string SaveExtension
    {
        get
        {
            return m_SaveExtension;
        }
    }

    public static string MapExtension
    {
        get
        {
            return m_MapExtension;
        }
    }

    public static Package.Asset GetLatestSaveGame()
    {
        // Starting at MinValue with a >= test means any save with readable metadata can win, and
        // on equal timestamps the one enumerated later replaces the earlier, e.g. two saves both
        // stamped at the same instant leave the second as the result.
        System.DateTime latestDateTime = System.DateTime.MinValue;
        Package.Asset latestSaveAsset = null;

        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
            {
                UserAssetType.SaveGameMetaData
            })) 
        {
            // Demo-mode saves are excluded, so they are neither returned here nor counted by
            // AreThereSaveGames.
            var isDemo = PackageHelper.IsDemoModeSave(current);
            if (isDemo)
                continue;

            if (current != null && current.isEnabled)
            {
                // A save whose metadata does not instantiate is skipped, so the result stays null
                // when no save has usable metadata.
                SaveGameMetaData saveGameMetaData = current.Instantiate<SaveGameMetaData>();
                System.DateTime timeStamp;
                if (saveGameMetaData != null && (timeStamp = saveGameMetaData.timeStamp) >= latestDateTime)
                {
                    latestDateTime = timeStamp;
                    latestSaveAsset = current;
                }
            }
        }

        return latestSaveAsset;
    }

    public static List<Package.Asset> GetMapsOnDisk()
    {
        List<Package.Asset> maps = new List<Package.Asset>();

        // GetFileInfo returns null for an empty location, a missing folder or a failed listing,
        // and each of these cases yields an empty list rather than null.
        FileInfo[] fi = GetFileInfo(DataLocation.mapLocation);
        if (fi != null)
        {
            foreach (var f in fi)
            {
                // Path.GetExtension keeps the dot and the original case, so "Harbor.CCT" gives
                // ".CCT", which matches ".cct" under the ordinal ignore-case comparison.
                if (string.Compare(Path.GetExtension(f.Name), m_MapExtension, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    string name = Path.GetFileNameWithoutExtension(f.Name);
                    // The asset is built directly from the file, not taken from the package
                    // manager, so no enabled or metadata check applies; "Harbor.cct" becomes an
                    // asset named "Harbor" pointing at the full path.
                    Package.Asset asset = new Package.Asset(name, f.FullName);
                    maps.Add(asset);
                }
            }
        }

        return maps;
    }

    public static List<Package.Asset> GetSavesOnDisk()
    {
        List<Package.Asset> saves = new List<Package.Asset>();

        FileInfo[] fi = GetFileInfo(DataLocation.saveLocation);
        if (fi != null)
        {
            foreach (var f in fi)
            {
                // Same extension test as for maps, against the save extension instead.
                if (string.Compare(Path.GetExtension(f.Name), m_SaveExtension, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    string name = Path.GetFileNameWithoutExtension(f.Name);
                    Package.Asset asset = new Package.Asset(name, f.FullName);
                    saves.Add(asset);
                }
            }
        }

        return saves;
    }

    /// <summary>
    /// Uses the same filter as GetLatestSaveGame but does not instantiate metadata, so a save whose
    /// metadata fails to load still makes this true while GetLatestSaveGame may return null.
    /// </summary>
    public static bool AreThereSaveGames()
    {
        bool returnVal = false;

        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
		    {
			    UserAssetType.SaveGameMetaData
		    })) 
        {
            var isDemo = PackageHelper.IsDemoModeSave(current);
            if (isDemo)
                continue;

            if (current != null && current.isEnabled)
            {
                returnVal = true;
                break;
            }
        }

        return returnVal;
    }

    public static bool AreThereUserMaps()
    {
        bool returnVal = false;
        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
            {
                UserAssetType.MapMetaData
            }))
        {
            if (current != null && current.isEnabled)
            {
                MapMetaData mapMetaData = current.Instantiate<MapMetaData>();
                // Maps that report themselves as built-in for their package path are ignored, so
                // only user-made maps count.
                if (mapMetaData != null && !mapMetaData.IsBuiltinMap(current.package.packagePath))
                {
                    returnVal = true;
                    break;
                }
            }
        }

        return returnVal;
    }

    public static bool AreThereUserAssets()
    {
        bool returnVal = false;
        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
            {
                UserAssetType.CustomAssetMetaData
            }))
        {
            if (current != null && current.isEnabled)
            {
                returnVal = true;
                break;
            }
        }

        return returnVal;
    }

    public static bool AreThereUserThemes()
    {
        bool returnVal = false;
        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
            {
                UserAssetType.MapThemeMetaData
            }))
        {
            if (current != null && current.isEnabled)
            {
                returnVal = true;
                break;
            }
        }

        return returnVal;
    }

    public static bool AreThereUserScenarios()
    {
        bool returnVal = false;

        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
		    {
			    UserAssetType.ScenarioMetaData
		    })) 
        {
            if (current != null && current.isEnabled)
            {
                ScenarioMetaData scenarioMetaData = current.Instantiate<ScenarioMetaData>();
                if (scenarioMetaData != null && !scenarioMetaData.IsBuiltinScenario(current.package.packagePath))
                {
                    returnVal = true;
                    break;
                }
            }
        }

        return returnVal;
    }

    public static bool AreThereMaps()
    {
        bool returnVal = false;
        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
            {
                UserAssetType.MapMetaData
            }))
        {
            if (current != null && current.isEnabled)
            {
                MapMetaData mapMetaData = current.Instantiate<MapMetaData>();
                // Unlike AreThereUserMaps, built-in maps count here as long as they are published.
                if (mapMetaData != null && mapMetaData.isPublished)
                {
                    returnVal = true;
                    break;
                }
            }
        }

        return returnVal;
    }

    public static bool AreThereScenarios()
    {
        bool returnVal = false;

        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
		    {
			    UserAssetType.ScenarioMetaData
		    })) 
        {
            if (current != null && current.isEnabled)
            {
                // Any enabled scenario counts, with no metadata, built-in or publish check.
                returnVal = true;
                break;
            }
        }

        return returnVal;
    }

    public static bool AreTherePublishedScenarios()
    {
        bool returnVal = false;

        foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
            {
                UserAssetType.ScenarioMetaData
            }))
        {
            if (current != null && current.isEnabled)
            {
                ScenarioMetaData scenarioMetaData = current.Instantiate<ScenarioMetaData>();
                if (scenarioMetaData != null && scenarioMetaData.isPublished)
                {
                    // A published built-in scenario counts only when its required DLC is owned;
                    // user scenarios count as soon as they are published.
                    if (scenarioMetaData.builtin)
                    {
                        // The DLC lookup key joins package name and asset name with a dot, e.g.
                        // package "P" and asset "S" give "P.S".
                        string packageName = StringUtils.SafeFormat("{0}.{1}", scenarioMetaData.assetRef.package.packageName, scenarioMetaData.assetRef.name);
                        bool dlcActive = SteamHelper.IsDLCOwned(NewScenarioGamePanel.GetRequiredDLC(packageName));
                        if (dlcActive)
                        {
                            returnVal = true;
                            break;
                        }
                    }
                    else
                    {
                        returnVal = true;
                        break;
                    }
                }
            }
        }

        return returnVal;
    }

    /// <summary>
    /// Lists only the files directly inside the folder; null means there is nothing to list or the
    /// listing failed.
    /// </summary>
    public static FileInfo[] GetFileInfo(string location)
    {
        if (string.IsNullOrEmpty(location))
            return null;

        DirectoryInfo dir = new DirectoryInfo(location);
        if (dir.Exists)
        {
            FileInfo[] files = null;
            try
            {
                files = dir.GetFiles();
            }
            catch (Exception e)
            {
                // A failure while listing is logged and passed to the UI, and files stays null so
                // callers treat it like a missing folder.
                UnityEngine.Debug.LogError("An exception occured " + e);
                UIView.ForwardException(e);
            }
            return files;
        }

        return null;
    }

    /// <summary>
    /// The leading dot is required because it is compared with Path.GetExtension output, which
    /// includes the dot.
    /// </summary>
    private static readonly string m_SaveExtension = ".ccs";
    private static readonly string m_MapExtension = ".cct";
}
