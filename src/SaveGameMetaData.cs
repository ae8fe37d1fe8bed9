/*
 * Holds what is stored with a saved game and exposes the time stamp, population and environment
 * through the base MetaData getters.
 */
using System;
using ColossalFramework.Packaging;
using UnityEngine;

// The description saved beside a saved game, shown in the load list.
public class SaveGameMetaData : MetaData
{
	public string cityName;

	public string environment;

	public string mapThemeRef;

	/// <summary>
	/// Population and cash are kept as text and returned as they are.
	/// </summary>
	public string population;

	public string cash;

	public DateTime timeStamp;

	public Package.Asset imageRef;

	public Package.Asset steamPreviewRef;

	public bool achievementsDisabled;

	public ModInfo[] mods;

	public ModInfo[] assets;

	public override DateTime getTimeStamp
	{
		get
		{
			return timeStamp;
		}
	}

	public override string getPopulation
	{
		get
		{
			return population;
		}
	}

	public override string getEnvironment
	{
		get
		{
			return environment;
		}
	}
}
