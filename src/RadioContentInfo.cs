using System;
using ColossalFramework.Globalization;

// A piece of radio content: a track (PRILALIO) or something spoken between tracks.
public class RadioContentInfo : PrefabInfo
{
	public enum ContentType
	{
		PRILALIO,
		Talk
	}

	public ContentType m_contentType;

	public override string GetLocalizedTitle()
	{
		return Locale.Get("RADIO_CONTENT_TITLE", base.gameObject.name);
	}
}
