/*
 * Base for panels that list saved assets with metadata of type T. Built-in items and other items
 * are kept in two lists but read through one index, with built-ins first, and both lists are
 * re-sorted after each add using a comparison picked from the SortBy dropdown's localized label.
 * Theme assets are grouped by environment to fill an override dropdown, whose entries line up with
 * the index SelectThemeOverride picks. Enabled plugins and custom assets can be collected as
 * ModInfo arrays, and a mods list can be logged. While the component is enabled it listens for
 * package and locale changes; Refresh is the hook for subclasses to rebuild the listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

public abstract class LoadSavePanelBase<T> : ToolsModifierControl where T : MetaData
{
	protected UIPanel m_ThemeOverridePanel;
	protected UIDropDown m_ThemeOverrideDropDown;
	protected UIDropDown m_SortBy;

	/// <summary>
	/// Built-ins are stored apart so they always come before other items in the combined index,
	/// whatever the sort; each list is sorted on its own.
	/// </summary>
	private List<ListItem> m_BuiltinItems;
	private List<ListItem> m_Items;
	/// <summary>
	/// Keys are localized sort labels, so they must match the dropdown text in the current
	/// language; the dictionary is rebuilt on locale change.
	/// </summary>
	private Dictionary<string, Comparison<ListItem>> m_SortTypeToImplDict;

	/// <summary>
	/// Environment name to the themes for it; while this is null, every theme method returns
	/// without acting.
	/// </summary>
	protected Dictionary<string, List<MapThemeMetaData>> m_Themes;
	protected string m_SelectedEnvironment;
	/// <summary>
	/// Set only by SelectThemeOverride, when a theme was asked for but none in the selected
	/// environment matched it.
	/// </summary>
	private bool m_ShowMissingThemeWarning;
	/// <summary>
	/// Null means no sorting, so items keep the order they were added in.
	/// </summary>
	private Comparison<ListItem> SortImpl;

	public bool showMissingThemeWarning
	{
		get { return m_ShowMissingThemeWarning; }
	}
        
	/// <summary>
	/// The lists and the sort dictionary are created before UpdateSorting runs, because it looks up
	/// the dropdown's current label in that dictionary.
	/// </summary>
	protected virtual void Awake()
	{
		m_Items = new List<ListItem>();
		m_BuiltinItems = new List<ListItem>();
		RefreshSortTypeToImplDict();
		SortImpl = null;
		m_SortBy = Find<UIDropDown>("SortBy");
		if (m_SortBy != null)
		{
			m_SortBy.eventSelectedIndexChanged += OnSortSelectionChanged;
			UpdateSorting();
		}
	}

	public struct ListItem
	{
		public string text;
		public Package.Asset asset;
		public T mmd;
		public DateTime timeStamp;

		public ListItem(string aText, Package.Asset aAsset, T aMmd, DateTime aTimeStamp)
		{
			text = aText;
			asset = aAsset;
			mmd = aMmd;
			timeStamp = aTimeStamp;
		}
	}

	/// <summary>
	/// Accepts only the form "steamid:&lt;number&gt;". For example, "steamid:42" splits into two
	/// parts, parses 42 and returns that user's persona name. Empty parts are dropped, so
	/// "steamid::42" resolves too, while "abc" or "steamid:4:2" gives "Unknown".
	/// </summary>
	protected static string ResolveName(string str)
	{
		var split = str.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
		ulong steamID;
		if (split.Length == 2 && split[0] == "steamid" && ulong.TryParse(split[1], out steamID))
		{
			var result = new Friend(new UserID(steamID)).personaName;
			return result;
		}
		return "Unknown";
	}

	/// <summary>
	/// Three cases. With a null reference, the environment name is localized under THEME_NAME when
	/// a key exists. If the reference names no installed asset, the text after the first dot is
	/// shown. If the asset is found, its instantiated name is shown plus the package author.
	/// </summary>
	protected static string GetThemeString(string metaDataRef, string environment, string formatting = null)
	{
		string text;
		if (metaDataRef != null)
		{
			var mapThemeMetaDataRef = PackageManager.FindAssetByName(metaDataRef, UserAssetType.MapThemeMetaData);
			if (mapThemeMetaDataRef == null)
			{
				// For example, "123.Winter" yields "Winter", and a reference without a dot is kept
				// whole.
				var indexOf = metaDataRef.IndexOf(".");
				text = indexOf != -1 ? metaDataRef.Substring(indexOf + 1) : metaDataRef;

				if (!string.IsNullOrEmpty(formatting))
				{
					text = LocaleFormatter.FormatGeneric(formatting, text);
				}
				else
				{
					// With no formatting given, a reference whose asset is not installed is shown
					// in red.
					text = "<color #ff3232>" + text + "</color>";
				}
			}
			else
			{
				// Load the themes DisplayName from its mapThemeMetaDataRef asset 
				var res = mapThemeMetaDataRef.Instantiate<MapThemeMetaData>();
				text = (res != null) ? res.name : mapThemeMetaDataRef.name;

				if (!string.IsNullOrEmpty(formatting))
				{
					text = LocaleFormatter.FormatGeneric(formatting, text);
				}

				if (!string.IsNullOrEmpty(mapThemeMetaDataRef.package.packageAuthor))
				{
					text += " (" + LocaleFormatter.FormatGeneric("PACKAGEAUTHOR", ResolveName(mapThemeMetaDataRef.package.packageAuthor)) + ")";
				}
			}
		}
		else
		{
			text = environment;
			if (Locale.Exists("THEME_NAME", text))
			{
				text = Locale.Get("THEME_NAME", text);
			}
			if (!string.IsNullOrEmpty(formatting))
			{
				text = LocaleFormatter.FormatGeneric(formatting, text);
			}
		}
		return text;
	}

	protected void RebuildThemeDictionary()
	{
		if (m_Themes == null)
		{
			return;
		}
		// The lists are emptied but the keys stay, so an environment that loses all its themes
		// remains in the dictionary with an empty list.
		foreach (string key in m_Themes.Keys)
		{
			m_Themes[key].Clear();
		}
		var themeAssets = PackageManager.FilterAssets(UserAssetType.MapThemeMetaData).ToArray();
		foreach (Package.Asset item in themeAssets)
		{
			if (!(item == null) && item.isEnabled)
			{
				MapThemeMetaData theme = item.Instantiate<MapThemeMetaData>();
				theme.SetSelfRef(item);
				// Environments are created the first time a theme for them appears.
				if (!m_Themes.ContainsKey(theme.environment))
				{
					List<MapThemeMetaData> themeList = new List<MapThemeMetaData>();
					m_Themes[theme.environment] = themeList;
				}
				m_Themes[theme.environment].Add(theme);
			}
		}
		// Rebuilds the dropdown so its entries match the new lists.
		RefreshOverrideThemes();
	}

	protected void RefreshOverrideThemes()
	{
		if (m_Themes == null || m_ThemeOverrideDropDown == null)
		{
			return;
		}
		// Entry 0 is the "none" label, and the theme at list position i goes to entry i + 1;
		// SelectThemeOverride relies on this offset.
		if (!string.IsNullOrEmpty(m_SelectedEnvironment))
		{
			if (!m_Themes.ContainsKey(m_SelectedEnvironment))
			{
				// Adding an empty list lets an environment with no themes still show a dropdown
				// holding only the "none" entry.
				m_Themes[m_SelectedEnvironment] = new List<MapThemeMetaData>();
			}
			List<MapThemeMetaData> list = m_Themes[m_SelectedEnvironment];
			string[] array = new string[list.Count + 1];
			array[0] = Locale.Get("MAPTHEME_NONE");
			for (int i = 0; i < list.Count; i++)
			{
				string name = list[i].name;
				if (list[i] != null)
				{
					array[i + 1] = name;
				}
			}
			m_ThemeOverrideDropDown.items = array;
		}
		else
		{
			m_ThemeOverrideDropDown.items = null;
		}
	}

	/// <summary>
	/// The warning flag is cleared first and set again only when a name was given but no theme in
	/// the selected environment has that mapThemeRef. For example, with themes [A, B] and a name
	/// equal to B's reference, entry 2 is selected.
	/// </summary>
	protected void SelectThemeOverride(string name)
	{
		m_ShowMissingThemeWarning = false;
		if (m_Themes == null || m_ThemeOverrideDropDown == null)
		{
			return;
		}
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(m_SelectedEnvironment))
		{
			m_ThemeOverrideDropDown.selectedIndex = 0;
		}
		else if (!m_Themes.ContainsKey(m_SelectedEnvironment) || m_Themes[m_SelectedEnvironment].Count == 0)
		{
			m_ThemeOverrideDropDown.selectedIndex = 0;
			m_ShowMissingThemeWarning = true;
		}
		else
		{
			List<MapThemeMetaData> list = m_Themes[m_SelectedEnvironment];
			for (int i = 0; i < list.Count; i++)
			{
				if (name == list[i].mapThemeRef)
				{
					m_ThemeOverrideDropDown.selectedIndex = i + 1;
					return;
				}
			}
			m_ThemeOverrideDropDown.selectedIndex = 0;
			m_ShowMissingThemeWarning = true;
		}
	}

	/// <summary>
	/// Only enabled plugins are included; each records its name and its published file ID as a
	/// 64-bit number.
	/// </summary>
	protected ModInfo[] EmbedModInfo()
	{
		List<ModInfo> list = new List<ModInfo>();
		PluginManager.PluginInfo[] pluginsInfo = Singleton<PluginManager>.instance.GetPluginsInfo();
		foreach (PluginManager.PluginInfo pluginInfo in pluginsInfo)
		{
			if (pluginInfo.isEnabled)
			{
				ModInfo modInfo = new ModInfo();
				modInfo.modName = pluginInfo.name;
				modInfo.modWorkshopID = pluginInfo.publishedFileID.AsUInt64;
				list.Add(modInfo);
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Same shape as EmbedModInfo, but for enabled custom assets, using the asset's full name and
	/// its package's published file ID.
	/// </summary>
	protected ModInfo[] EmbedAssetInfo()
	{
		List<ModInfo> list = new List<ModInfo>();
		Package.Asset[] customAssets = PackageManager.FilterAssets(UserAssetType.CustomAssetMetaData).ToArray();
		Package.Asset[] array = customAssets;
		foreach (Package.Asset asset in array)
		{
			if (asset.isEnabled)
			{
				ModInfo modInfo = new ModInfo();
				modInfo.modName = asset.fullName;
				modInfo.modWorkshopID = asset.package.GetPublishedFileID().AsUInt64;
				list.Add(modInfo);
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// A null array means the data was saved without a mods field, which is told apart from an
	/// empty array, meaning no mods were used.
	/// </summary>
	protected void PrintModsInfo(ModInfo[] mods)
	{
		if (mods == null)
		{
			CODebugBase<LogChannel>.Log(LogChannel.Modding, "Asset version is too old and does not contain mods info");
			return;
		}
		if (mods.Length == 0)
		{
			CODebugBase<LogChannel>.Log(LogChannel.Modding, "No mods were used when this asset was created");
			return;
		}
		string text = string.Empty;
		for (int i = 0; i < mods.Length; i++)
		{
			text = text + mods[i].modName + "\n";
		}
		CODebugBase<LogChannel>.Log(LogChannel.Modding, "The following mods were used when this asset was created: \n" + text);
	}

	/// <summary>
	/// Same logic as the array overload, applied to the asset metadata's mods field.
	/// </summary>
	protected void PrintModsInfo(CustomAssetMetaData meta)
	{
		if (meta.mods == null)
		{
			CODebugBase<LogChannel>.Log(LogChannel.Modding, "Asset version is too old and does not contain mods info");
			return;
		}
		if (meta.mods.Length == 0)
		{
			CODebugBase<LogChannel>.Log(LogChannel.Modding, "No mods were used when this asset was created");
			return;
		}
		string text = string.Empty;
		for (int i = 0; i < meta.mods.Length; i++)
		{
			text = text + meta.mods[i].modName + "\n";
		}
		CODebugBase<LogChannel>.Log(LogChannel.Modding, "The following mods were used when this asset was created: \n" + text);
	}

	/// <summary>
	/// Same logic again, for map metadata.
	/// </summary>
	protected void PrintModsInfo(MapMetaData meta)
	{
		if (meta.mods == null)
		{
			CODebugBase<LogChannel>.Log(LogChannel.Modding, "Asset version is too old and does not contain mods info");
			return;
		}
		if (meta.mods.Length == 0)
		{
			CODebugBase<LogChannel>.Log(LogChannel.Modding, "No mods were used when this asset was created");
			return;
		}
		string text = string.Empty;
		for (int i = 0; i < meta.mods.Length; i++)
		{
			text = text + meta.mods[i].modName + "\n";
		}
		CODebugBase<LogChannel>.Log(LogChannel.Modding, "The following mods were used when this asset was created: \n" + text);
	}

	public virtual void OnClosed()
	{
		// Hides the panel by its runtime class name, so each subclass is looked up under its own
		// name.
		UIView.library.Hide(GetType().Name, -1);
	}

	protected virtual void OnLocaleChanged()
	{
		RefreshSortTypeToImplDict();
	}

	/// <summary>
	/// Subscribing here and unsubscribing in OnDisable means package and locale events reach the
	/// panel only while it is enabled.
	/// </summary>
	private void OnEnable()
	{
		PackageManager.eventPackagesChanged += Refresh;
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}

	private void OnDisable()
	{
		PackageManager.eventPackagesChanged -= Refresh;
		LocaleManager.eventLocaleChanged -= OnLocaleChanged;
	}

	/// <summary>
	/// Called on package changes and after the sort choice changes; subclasses refill the listing
	/// here.
	/// </summary>
	protected virtual void Refresh()
	{
	}

	protected void OnDelete(string saveName)
	{
		// The file is deleted only when the confirm dialog returns 1.
		ConfirmPanel.ShowModal("CONFIRM_SAVEDELETE", delegate (UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				DoDelete(saveName);
			}
		});
	}

	/// <summary>
	/// Any exception from the delete is logged and forwarded to the UI, and the method returns
	/// false instead of throwing.
	/// </summary>
	private bool DoDelete(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch (Exception ex)
		{
			Debug.LogError("An exception occured " + ex);
			UIView.ForwardException(ex);
			return false;
		}
		return true;
	}

	protected void ClearListing()
	{
		m_Items.Clear();
		m_BuiltinItems.Clear();
	}

	protected void AddToListing(string name, Package.Asset asset, T mmd)
	{
		// No timestamp line is added, and the default DateTime is stored, so these items compare
		// as equal under the modified sort.
		AddToListing(name, default(DateTime), asset, mmd, false);
	}

	/// <summary>
	/// Builds the display text from platform-specific cloud and workshop sprite tags, the name and
	/// an optional coloured timestamp line. The item then goes to the built-in or the normal list
	/// according to getBuiltin, and both lists are re-sorted after every add.
	/// </summary>
	protected void AddToListing(string name, DateTime timeStamp, Package.Asset asset, T mmd, bool addTimeStamp = true)
	{
		var itemName = string.Empty;

		//Add cloud icon
		if (asset.isCloudAsset)
		{
			if (PlatformService.platformType == PlatformType.Rail)
			{
				itemName += "<sprite TGPCloud> ";
			}
			else if (PlatformService.platformType == PlatformType.QQGame)
			{
				itemName += "<sprite QQCloud> ";
			}
			else
			{
				itemName += "<sprite SteamCloud> ";
			}
		}

		//Add workshop icon if necessary
		if (asset.isWorkshopAsset)
		{
			if (PlatformService.platformType == PlatformType.Rail)
			{
				itemName += "<sprite TGPSpaceWork> ";
			}
			else if (PlatformService.platformType == PlatformType.QQGame)
			{
				itemName += "<sprite QQSpaceWork> ";
			}
			else
			{
				itemName += "<sprite SteamWorkshop> ";
			}
		}

		itemName += name;

		if (addTimeStamp)
		{
			itemName += Environment.NewLine;
			if (asset.isCloudAsset || asset.isWorkshopAsset)
			{
				// The leading spaces indent the timestamp line for items whose first line starts
				// with an icon.
				itemName += "        <color #50869a>" + timeStamp + "</color>";
			}
			else
			{
				itemName += "<color #50869a>" + timeStamp + "</color>";
			}
		}

		ListItem item = new ListItem(itemName, asset, mmd, timeStamp);
		if (mmd.getBuiltin)
		{
			m_BuiltinItems.Add(item);
		}
		else
		{
			m_Items.Add(item);
		}

		SortItems();
	}

	/// <summary>
	/// Maps the combined index onto the two lists. For example, with 3 built-ins, index 1 reads
	/// m_BuiltinItems[1] and index 4 reads m_Items[1].
	/// </summary>
	private ListItem GetItem(int index)
	{
		int count = m_BuiltinItems.Count;
		if (index < count)
		{
			return m_BuiltinItems[index];
		}
		return m_Items[index - count];
	}

	protected string[] GetListingItems()
	{
		int listingCount = GetListingCount();
		string[] array = new string[listingCount];
		for (int i = 0; i < listingCount; i++)
		{
			array[i] = GetItem(i).text;
		}
		return array;
	}

	protected string GetListingItem(int index)
	{
		return GetItem(index).text;
	}

	/// <summary>
	/// Matches the asset name case-insensitively, not the display text, and returns -1 when nothing
	/// matches.
	/// </summary>
	protected int FindIndexOf(string text)
	{
		int count = GetListingCount();
		for (int i = 0; i < count; i++)
		{
			if (string.Compare(GetItem(i).asset.name, text, true) == 0)
			{
				return i;
			}
		}
		return -1;
	}

	protected string GetListingName(int index)
	{
		return GetItem(index).asset.name;
	}

	/// <summary>
	/// Returns the metadata's assetRef, not the listed asset itself.
	/// </summary>
	protected Package.Asset GetListingData(int index)
	{
		return GetItem(index).mmd.assetRef;
	}

	protected T GetListingMetaData(int index)
	{
		return GetItem(index).mmd;
	}

	protected string GetListingPath(int index)
	{
		return GetItem(index).asset.package.packagePath;
	}

	protected bool IsListingItemFromWorkshop(int index)
	{
		return GetItem(index).asset.isWorkshopAsset;
	}

	protected string GetListingPackageName(int index)
	{
		return GetItem(index).asset.package.packageName;
	}

	protected int GetListingCount()
	{
		return m_BuiltinItems.Count + m_Items.Count;
	}

	private void SortItems()
	{
		if (SortImpl != null)
		{
			m_BuiltinItems.Sort(SortImpl);
			m_Items.Sort(SortImpl);
		}
	}

	/// <summary>
	/// Compares the full display text, so items that start with sprite tags are ordered by the tag
	/// text before the name.
	/// </summary>
	private int SortByName(ListItem a, ListItem b)
	{
		return a.text.CompareTo(b.text);
	}

	/// <summary>
	/// Arguments are swapped so the newest items come first.
	/// </summary>
	private int SortByModified(ListItem a, ListItem b)
	{
		return b.timeStamp.CompareTo(a.timeStamp);
	}

	private int SortByTheme(ListItem a, ListItem b)
	{
		return a.mmd.getEnvironment.CompareTo(b.mmd.getEnvironment);
	}

	private int SortByBuildable(ListItem a, ListItem b)
	{
		// Largest buildable area first.
		return b.mmd.getBuildableArea.CompareTo(a.mmd.getBuildableArea);
	}

	/// <summary>
	/// Highest population first; values that cannot be parsed become -1 and sort last.
	/// </summary>
	private int SortByPopulation(ListItem a, ListItem b)
	{
		var intA = ParsePopulation(a.mmd.getPopulation);
		return ParsePopulation(b.mmd.getPopulation).CompareTo(intA);
	}

	/// <summary>
	/// Keeps only the digits, so "12,345" becomes 12345. An empty string, a string without digits,
	/// or digits too large for an int give -1.
	/// </summary>
	private int ParsePopulation(string popStr)
	{
		if (!string.IsNullOrEmpty(popStr))
		{
			int num;

			if (int.TryParse(new string(popStr.Where(char.IsDigit).ToArray()), out num))
			{
				return num;
			}
		}

		return -1;
	}

	/// <summary>
	/// Finds the dropdown entry whose text matches the localized label, ignoring case; if none
	/// matches, the sorting is left unchanged.
	/// </summary>
	protected void SetSorting(string id)
	{
		var str = Locale.Get(id);

		var length = m_SortBy.items.Length;
		for (int i = 0; i < length; i++)
		{
			if (string.Compare(m_SortBy.items[i], str, true) == 0)
			{
				SetSorting(i);
				break;
			}
		}
	}

	/// <summary>
	/// The handler is detached while the index is set, so this change does not call Refresh;
	/// UpdateSorting is called directly instead. Items already listed are re-sorted only on the
	/// next add.
	/// </summary>
	private void SetSorting(int index)
	{
		m_SortBy.eventSelectedIndexChanged -= OnSortSelectionChanged;
		m_SortBy.selectedIndex = index;
		m_SortBy.eventSelectedIndexChanged += OnSortSelectionChanged;
		UpdateSorting();
	}

	/// <summary>
	/// A label with no entry in the dictionary leaves SortImpl null, which turns sorting off.
	/// </summary>
	private void UpdateSorting()
	{
		string value = m_SortBy.selectedValue;
		if (!m_SortTypeToImplDict.TryGetValue(value, out SortImpl))
		{
			SortImpl = null;
		}
	}

	/// <summary>
	/// Uses Add, so two sort keys that localize to the same text would throw.
	/// </summary>
	private void RefreshSortTypeToImplDict()
	{
		m_SortTypeToImplDict = new Dictionary<string, Comparison<ListItem>>();
		m_SortTypeToImplDict.Add(Locale.Get("PANEL_SORT_NAME"), SortByName);
		m_SortTypeToImplDict.Add(Locale.Get("PANEL_SORT_MODIFIED"), SortByModified);
		m_SortTypeToImplDict.Add(Locale.Get("PANEL_SORT_THEME"), SortByTheme);
		m_SortTypeToImplDict.Add(Locale.Get("PANEL_SORT_BUILDABLE"), SortByBuildable);
		m_SortTypeToImplDict.Add(Locale.Get("PANEL_SORT_POPULATION"), SortByPopulation);
	}

	/// <summary>
	/// After the comparison is updated, Refresh lets the subclass rebuild the listing, and each
	/// AddToListing call sorts it with the new comparison.
	/// </summary>
	protected void OnSortSelectionChanged(UIComponent comp, int index)
	{
		UpdateSorting();
		Refresh();
	}
}
