/*
 * Titles a radio channel prefab from localized "RADIO_CHANNEL_TITLE" text, keyed by its game
 * object's name.
 */
using System;
using ColossalFramework.Globalization;

// A radio channel prefab.
public class RadioChannelInfo : PrefabInfo
{
	public override string GetLocalizedTitle()
	{
		return Locale.Get("RADIO_CHANNEL_TITLE", base.gameObject.name);
	}
}
