/*
 * Keeps the list of colour lookup tables the player can pick from and applies the chosen one to
 * the main camera. The list is a "None" entry, then the built-in LUTs, then every enabled user
 * asset of the colour-correction type. UpdateItems wraps .png files from the ColorCorrections
 * folder into transient packages; it runs on Awake and again through the dispatcher whenever a
 * file watcher started in Start reports a change. A selection is one index over that combined
 * list, saved as either a builtin index or an asset name, and lastSelection turns the saved pair
 * back into an index. Reading items rebuilds the user-asset list that lastSelection and
 * currentSelection both index into, so items has to be read before either is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using UnityEngine;

public class ColorCorrectionManager : SingletonResource<ColorCorrectionManager>
{
    /// <summary>
    /// One file watcher is created per entry here, so m_FileSystemReporter takes its length from
    /// this array.
    /// </summary>
    private static string[] m_Extensions = Image.GetExtensions(Image.SupportedFileFormat.PNG | Image.SupportedFileFormat.JPG | Image.SupportedFileFormat.TGA);

    public Texture3DWrapper[] m_BuiltinLUTs;

    /// <summary>
    /// A single wrapper is shared by every non-null LUT; SetLUT swaps its texture instead of
    /// creating a new object. It is created in Awake.
    /// </summary>
    private Texture3DWrapper m_LUTWrapper;

    private static string m_ColorCorrectionsPath;

    /// <summary>
    /// Filled in Start, one watcher per extension; OnDestroy stops, disposes and nulls each slot.
    /// </summary>
    private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_Extensions.Length];

    /// <summary>
    /// Packages built from loose files. UpdateItems removes them from the package manager and
    /// clears this list before scanning again, so a file is never registered twice.
    /// </summary>
    private List<Package> m_TransientPackages = new List<Package>();

    /// <summary>
    /// Enabled user assets in the same order they follow the builtins in items. It is refilled only
    /// when items is read.
    /// </summary>
    private List<Package.Asset> m_UserAssets = new List<Package.Asset>();

    /// <summary>
    /// Saved builtin index: 0 for None, 1 to N for m_BuiltinLUTs, and -1 while a user asset is
    /// selected.
    /// </summary>
    private SavedInt m_SavedBuiltin = new SavedInt(Settings.builtinLUT, Settings.gameSettingsFile, DefaultSettings.builtinLUT, true);

    /// <summary>
    /// Saved user asset name; empty while None or a builtin is selected.
    /// </summary>
    private SavedString m_SavedAsset = new SavedString(Settings.userLUT, Settings.gameSettingsFile, DefaultSettings.userLUT, true);

    public static string colorCorrectionsPath
    {
        get
        {
            if (m_ColorCorrectionsPath == null)
            {
                m_ColorCorrectionsPath = Path.Combine(DataLocation.addonsPath, "ColorCorrections");
            }
            // Checked on every read, so the folder is created again if it has been removed.
            if (!Directory.Exists(m_ColorCorrectionsPath))
            {
                Directory.CreateDirectory(m_ColorCorrectionsPath);
            }
            return m_ColorCorrectionsPath;
        }
    }

    /// <summary>
    /// Maps the saved pair back to an index in items and falls back to 0 (None) when the pair is
    /// inconsistent or the named asset is no longer listed.
    /// </summary>
    public int lastSelection
    {
        get
        {
            if (m_SavedBuiltin != -1 && string.IsNullOrEmpty(m_SavedAsset))
            {
                return m_SavedBuiltin;
            }
            if (m_SavedBuiltin == -1 && !string.IsNullOrEmpty(m_SavedAsset))
            {
                for (int i = 0; i < m_UserAssets.Count; i++)
                {
                    if (m_UserAssets[i].name == m_SavedAsset.value)
                    {
                        // Example: with 3 builtins and the asset found at i = 1, the result is 1 +
                        // 3 + 1 = 5, because items holds None at 0, the builtins at 1 to 3 and the
                        // first user asset at 4.
                        return i + m_BuiltinLUTs.Length + 1;
                    }
                }
            }
            return 0;
        }
    }

    public int currentSelection
    {
        set
        {
            // Counts the None entry plus the builtins. Example: with 3 builtins this is 4, so
            // value 2 selects m_BuiltinLUTs[1] and value 5 selects m_UserAssets[1].
            int builtinCount = m_BuiltinLUTs.Length + 1;
            if (value < builtinCount)
            {
                m_SavedBuiltin.value = value;
                m_SavedAsset.value = string.Empty;
                // Index 0 passes null, and SetLUT then restores the render properties' default
                // LUT.
                SetLUT((value != 0) ? m_BuiltinLUTs[value - 1].texture : null);
            }
            else
            {
                m_SavedBuiltin.value = -1;
                m_SavedAsset.value = m_UserAssets[value - builtinCount].name;
                ColorCorrectionMetaData colorCorrectionMetaData = m_UserAssets[value - builtinCount].Instantiate<ColorCorrectionMetaData>();
                // assetRef.data is read on the next line, so the referenced data asset is cached
                // first.
                colorCorrectionMetaData.assetRef.Cache();
                Image image = new Image(colorCorrectionMetaData.assetRef.data);
                SetLUT(Texture3DWrapper.Convert(image));
            }
        }
    }

    private void Awake()
    {
        // The wrapper must exist before UpdateItems, which can reach SetLUT through
        // currentSelection.
        m_LUTWrapper = ScriptableObject.CreateInstance<Texture3DWrapper>();
        UpdateItems();
    }

    private void Start()
    {
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            // Each watcher filters the folder by one extension and reports to Refresh.
            m_FileSystemReporter[i] = new FileSystemReporter("*" + m_Extensions[i], colorCorrectionsPath, Refresh);
            m_FileSystemReporter[i].Start();
        }
    }

    private void OnDestroy()
    {
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            if (m_FileSystemReporter[i] != null)
            {
                m_FileSystemReporter[i].Stop();
                m_FileSystemReporter[i].Dispose();
                m_FileSystemReporter[i] = null;
            }
        }
    }

    /// <summary>
    /// Runs UpdateItems through ThreadHelper.dispatcher instead of inside the watcher callback
    /// itself.
    /// </summary>
    private void Refresh(object sender, ReporterEventArgs e)
    {
        ThreadHelper.dispatcher.Dispatch(delegate
        {
            UpdateItems();
        });
    }

    /// <summary>
    /// Looks for the camera tagged MainCamera and its CameraController's m_MainLUT. A non-null
    /// texture goes through the shared wrapper. Null restores RenderManager's LUT, and only if that
    /// singleton exists. With no tagged camera or no LUT component, nothing changes.
    /// </summary>
    public void SetLUT(Texture3D desired)
    {
        GameObject gameObject = GameObject.FindGameObjectWithTag("MainCamera");
        if (gameObject != null)
        {
            ColorCorrectionLut component = gameObject.GetComponent<CameraController>().m_MainLUT;
            if (component != null)
            {
                if (desired != null)
                {
                    component.m_LUT = m_LUTWrapper;
                    m_LUTWrapper.texture = desired;
                }
                else if (Singleton<RenderManager>.exists)
                {
                    component.m_LUT = Singleton<RenderManager>.instance.m_properties.m_ColorCorrectionLUT;
                }
            }
        }
    }

    /// <summary>
    /// The list holds "None", each builtin's name, then "packageName.assetName" for each enabled
    /// user asset. As a side effect it clears and refills m_UserAssets so positions after the
    /// builtins line up with it; disabled assets are left out of both.
    /// </summary>
    public string[] items
    {
        get
        {
            List<string> list = new List<string>();
            list.Add("None");
            for (int i = 0; i < m_BuiltinLUTs.Length; i++)
            {
                string item = m_BuiltinLUTs[i].name;
                list.Add(item);
            }
            m_UserAssets.Clear();
            foreach (Package.Asset asset in PackageManager.FilterAssets(UserAssetType.ColorCorrection))
            {
                if (asset.isEnabled)
                {
                    list.Add(asset.package.packageName + "." + asset.name);
                    m_UserAssets.Add(asset);
                }
            }
            return list.ToArray();
        }
    }

    private void UpdateItems()
    {
        try
        {
            // Package events stay off during the rebuild; the finally block turns them back on
            // even when something throws.
            PackageManager.DisableEvents();
            foreach (Package transientPackage in m_TransientPackages)
            {
                PackageManager.Remove(transientPackage, true);
            }
            m_TransientPackages.Clear();
            bool found = false;
            DirectoryInfo directoryInfo = new DirectoryInfo(colorCorrectionsPath);
            if (directoryInfo.Exists)
            {
                try
                {
                    FileInfo[] files = directoryInfo.GetFiles();
                    foreach (FileInfo fileInfo in files)
                    {
                        // Only .png is accepted, compared without case. Files with the other
                        // watched extensions still trigger a rebuild but are skipped here.
                        if (string.Compare(Path.GetExtension(fileInfo.Name), ".png", StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            continue;
                        }
                        string name = Path.GetFileNameWithoutExtension(fileInfo.Name);
                        // The data asset points at the file on disk under name + "_Data", and the
                        // metadata's assetRef refers to it.
                        Package.Asset asset = new Package.Asset(name + "_Data", fileInfo.FullName, Package.AssetType.Data, false);
                        ColorCorrectionMetaData colorCorrectionMetaData = new ColorCorrectionMetaData();
                        Package package = new Package(name);
                        colorCorrectionMetaData.name = name;
                        colorCorrectionMetaData.assetRef = package.AddAsset(asset);
                        asset.Cache();
                        package.AddAsset(name, colorCorrectionMetaData, UserAssetType.ColorCorrection, false);
                        // Adds a locale entry under BUILTIN_COLORCORRECTION, keyed by the file
                        // name, whose text is the file name itself.
                        Locale locale = new Locale();
                        locale.AddLocalizedString(new Locale.Key
                        {
                            m_Identifier = "BUILTIN_COLORCORRECTION",
                            m_Key = name
                        }, name);
                        package.AddAsset(name + "_Locale", locale, false, false);
                        m_TransientPackages.Add(package);
                        found = true;
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the scan. Packages already added stay in
                    // m_TransientPackages, and found keeps its value.
                    UnityEngine.Debug.LogError("An exception occured while loading custom color corrections" + ex);
                }
            }
            // Runs only when at least one .png was loaded. With an empty folder, the saved
            // selection is not reapplied here.
            if (found)
            {
                PackageManager.ForcePackagesChanged();
                // Reading items fills the user list that lastSelection searches.
                _ = items;
                // Reapplies the saved choice against the rebuilt asset list.
                currentSelection = lastSelection;
            }
        }
        finally
        {
            PackageManager.EnabledEvents();
        }
    }
}
