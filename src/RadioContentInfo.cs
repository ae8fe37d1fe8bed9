using System;
using ColossalFramework.Globalization;
using UnityEngine;

// A piece of radio content: a music track or something spoken between tracks.
public class RadioContentInfo : PrefabInfo
{
	public enum ContentType
	{
		Music,
		Talk
	}

	public ContentType m_contentType;

	// The stations that play it, and its sound.
	public RadioChannelInfo[] m_radioChannels;

	public AudioClip m_clip;

	public override string GetLocalizedTitle()
	{
		return Locale.Get("RADIO_CONTENT_TITLE", base.gameObject.name);
	}
}
