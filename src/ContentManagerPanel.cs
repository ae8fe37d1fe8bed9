using System;
using ColossalFramework.UI;
using UnityEngine;

// The content manager window: a tab per kind of content, each with its list of entries.
public class ContentManagerPanel : UICustomControl
{
	public enum ContentType
	{
		Assets,
		Maps,
		Saves,
		Scenarios,
		Mods,
		Styles,
		MapThemes,
		ColorCorrections,
		DLC
	}

	// Set when the workshop cannot be used; the panels then hide their workshop buttons.
	public static bool noWorkshop;

	// Opens the tab of the content type.
	public void SetCategory(ContentType type)
	{
		UITabstrip tabstrip = Find<UITabstrip>("Categories");
		if ((object)tabstrip != null)
		{
			tabstrip.selectedIndex = (int)type;
		}
	}
}
