/*
 * The public methods each build one event. Each passes a fixed event name and alternating key and
 * value strings to Entry, which pairs them into a TelemetryEntry. The private Format overloads
 * turn bools, integers, floats and in-game time into text that does not depend on the player's
 * locale. Session events carry the game id and game time they are given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using PopsApi;
using UnityEngine;

/// <summary>
/// Builds the telemetry entries that PopsManager sends or buffers: an event name and its key/value
/// pairs, every value written as an invariant-culture string.
/// </summary>
public static class PopsTelemetryEventFormatting
{
	public static PopsApiWrapper.TelemetryEntry HardwareReport()
	{
		Resolution resolution = Screen.currentResolution;
		// The resolution is sent as one value, for example "1920x1080".
		return Entry("hardware_report", "gpu", SystemInfo.graphicsDeviceName, "gpu_version", SystemInfo.graphicsDeviceVersion, "gpu_memory", Format(SystemInfo.graphicsMemorySize), "shader_level", Format(SystemInfo.graphicsShaderLevel), "os", SystemInfo.operatingSystem, "cpu", SystemInfo.processorType, "cpu_count", Format(SystemInfo.processorCount), "ram", Format(SystemInfo.systemMemorySize), "resolution", Format(resolution.width) + "x" + Format(resolution.height));
	}

	public static PopsApiWrapper.TelemetryEntry GameLanguage(string language, string systemLanguage)
	{
		return Entry("game_language", "language", language, "system_language", systemLanguage);
	}

	public static PopsApiWrapper.TelemetryEntry DLC(SteamHelper.DLC dlc, bool owned)
	{
		// Both the enum name and its number are sent.
		return Entry("dlc", "dlc", dlc.ToString(), "dlc_id", Format((uint)dlc), "owned", Format(owned));
	}

	public static PopsApiWrapper.TelemetryEntry BuildingPlaced(string gameId, SteamHelper.DLC_BitMask dlcRequired, bool isCustomContent, SimulationManager.UpdateMode mode, TimeSpan gameTime, string buildingName, float x, float z)
	{
		return Entry("building_placed", "game_id", gameId, "game_mode", mode.ToString(), "game_time", Format(gameTime), "building", buildingName, "dlc_required", dlcRequired.ToString(), "custom_content", Format(isCustomContent), "position_x", Format(x), "position_z", Format(z));
	}

	public static PopsApiWrapper.TelemetryEntry MilestoneReached(string gameId, MilestoneInfo info, TimeSpan gameTime)
	{
		return Entry("milestone_reached", "game_id", gameId, "game_time", Format(gameTime), "milestone", info.name);
	}

	// started is true when the playthrough begins and false when the level is left.
	public static PopsApiWrapper.TelemetryEntry Playthrough(string gameId, SimulationManager.UpdateMode mode, string mapName, TimeSpan gameTime, bool started)
	{
		return Entry("playthrough", "game_id", gameId, "game_mode", mode.ToString(), "map", mapName, "game_time", Format(gameTime), "state", started ? "start" : "end");
	}

	public static PopsApiWrapper.TelemetryEntry ModUsed(PluginManager.PluginInfo pluginInfo)
	{
		return Entry("mod_used", "mod", GetModName(pluginInfo), "builtin", Format(pluginInfo.isBuiltin));
	}

	// The mod's own name (from its single IUserMod, else its folder), prefixed with the workshop
	// id for a workshop mod, as EntryData names packages.
	public static string GetModName(PluginManager.PluginInfo pluginInfo)
	{
		ICities.IUserMod[] instances = pluginInfo.GetInstances<ICities.IUserMod>();
		// Zero or several IUserMod instances fall back to the plugin name. A workshop mod numbered
		// 123 named "Foo" gives "123.Foo".
		string name = (instances.Length == 1) ? instances[0].Name : pluginInfo.name;
		if (pluginInfo.publishedFileID != PublishedFileId.invalid)
		{
			return pluginInfo.publishedFileID.ToString() + "." + name;
		}
		return name;
	}

	public static PopsApiWrapper.TelemetryEntry ScenarioStarted(string gameId, SteamHelper.DLC dlc, bool custom, TimeSpan gameTime, string name)
	{
		return Entry("scenario_started", "game_id", gameId, "game_time", Format(gameTime), "scenario", name, "dlc", dlc.ToString(), "custom", Format(custom));
	}

	public static PopsApiWrapper.TelemetryEntry ScenarioEnded(string gameId, SteamHelper.DLC dlc, TimeSpan gameTime, string name, bool win, string trigger)
	{
		return Entry("scenario_ended", "game_id", gameId, "game_time", Format(gameTime), "scenario", name, "dlc", dlc.ToString(), "result", win ? "win" : "lose", "trigger", trigger);
	}

	public static PopsApiWrapper.TelemetryEntry UGCManaged(bool enabled, string name)
	{
		return Entry("ugc_managed", "ugc", name, "enabled", Format(enabled));
	}

	public static PopsApiWrapper.TelemetryEntry ShortcutUsed(string gameId, SimulationManager.UpdateMode mode, string shortcut)
	{
		return Entry("shortcut_used", "game_id", gameId, "game_mode", mode.ToString(), "shortcut", shortcut);
	}

	public static PopsApiWrapper.TelemetryEntry GuideMessageReceived(string gameId, string name)
	{
		return Entry("guide_message_received", "game_id", gameId, "guide", name);
	}

	public static PopsApiWrapper.TelemetryEntry RadioChannel(string gameId, string channel, int seconds)
	{
		return Entry("radio_channel", "game_id", gameId, "channel", channel, "seconds", Format(seconds));
	}

	public static PopsApiWrapper.TelemetryEntry NewsFeedClicked(string message, uint appId)
	{
		return Entry("news_feed_clicked", "message", message, "app_id", Format(appId));
	}

	public static PopsApiWrapper.TelemetryEntry DayNightCycle(bool enabled)
	{
		return Entry("day_night_cycle", "enabled", Format(enabled));
	}

	public static PopsApiWrapper.TelemetryEntry DisasterProbability(float probability)
	{
		return Entry("disaster_probability", "probability", Format(probability));
	}

	// keysAndValues alternates key, value; a null value is sent as an empty string.
	private static PopsApiWrapper.TelemetryEntry Entry(string eventName, params string[] keysAndValues)
	{
		// Capacity is one pair for every two strings given.
		List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>(keysAndValues.Length / 2);
		// The condition stops before an unpaired last string, so a trailing key without a value is
		// dropped.
		for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
		{
			data.Add(new KeyValuePair<string, string>(keysAndValues[i], keysAndValues[i + 1] ?? string.Empty));
		}
		return new PopsApiWrapper.TelemetryEntry(eventName, data);
	}

	private static string Format(bool value)
	{
		// Lowercase, unlike bool.ToString, which gives "True" and "False".
		return value ? "true" : "false";
	}

	/// <summary>
	/// int and uint arguments convert to long and land here, so all whole numbers use this one
	/// overload.
	/// </summary>
	private static string Format(long value)
	{
		return value.ToString(CultureInfo.InvariantCulture);
	}

	private static string Format(float value)
	{
		// At most two decimals and no trailing zeros: 3f gives "3" and 0.5f gives "0.5".
		return value.ToString("0.##", CultureInfo.InvariantCulture);
	}

	// In-game time since the city was founded, in whole hours.
	private static string Format(TimeSpan gameTime)
	{
		// The cast truncates, so 90 minutes gives "1".
		return Format((long)gameTime.TotalHours);
	}
}
