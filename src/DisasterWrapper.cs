/*
 * Adapts the game's DisasterManager to the IDisaster modding interface, creating and driving
 * disasters directly in the manager's disaster buffer and relaying disaster lifecycle events to
 * every IDisasterExtension the PluginManager reports. The extension list is rebuilt whenever
 * plugins change or change state. Each rebuild calls OnReleased on the old set and then OnCreated
 * on the new one, and any exception from either is wrapped and sent to the UI and the log. IDs of
 * disasters created with the Custom type are kept in a list so they can be reported as Custom; an
 * ID leaves that list when OnDisasterFinished runs. Release must be called to unhook the plugin
 * events and release the current extensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;


public class DisasterWrapper : IDisaster
{
	private DisasterManager m_DisasterManager;
	/// <summary>
	/// IDs of disasters made by CreateDisaster with type Custom; because it is a List, Contains and
	/// Remove scan it linearly.
	/// </summary>
	private List<ushort> m_CustomDisasters;
	/// <summary>
	/// Maps each built-in DisasterType to the DisasterInfo found for its AI class. CreateDisaster
	/// reads it by key, and GetDisasterSettings searches it by value.
	/// </summary>
	private Dictionary<DisasterType, DisasterInfo> m_DisasterTypeToInfoConversion;
	/// <summary>
	/// Starts as an empty list so the release loop in GetImplementations, run first from the
	/// constructor, has nothing to release.
	/// </summary>
	private List<IDisasterExtension> m_DisasterExtensions = new List<IDisasterExtension>();

	public DisasterWrapper(DisasterManager disasterManager)
	{
		m_DisasterManager = disasterManager;
		m_CustomDisasters = new List<ushort>();

		// Get any disaster extensions that exist
		GetImplementations();

		// Args I don't care about params that are empty
		Singleton<PluginManager>.instance.eventPluginsChanged += GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged += GetImplementations;

		m_DisasterTypeToInfoConversion = new Dictionary<DisasterType, DisasterInfo>();
		// Each entry stores whatever FindDisasterInfo returns for that AI type; CreateDisaster
		// treats a null entry the same as a missing key and returns 0.
		m_DisasterTypeToInfoConversion[DisasterType.Earthquake] = DisasterManager.FindDisasterInfo<EarthquakeAI>();
		m_DisasterTypeToInfoConversion[DisasterType.ForestFire] = DisasterManager.FindDisasterInfo<ForestFireAI>();
		m_DisasterTypeToInfoConversion[DisasterType.MeteorStrike] = DisasterManager.FindDisasterInfo<MeteorStrikeAI>();
		m_DisasterTypeToInfoConversion[DisasterType.ThunderStorm] = DisasterManager.FindDisasterInfo<ThunderStormAI>();
		m_DisasterTypeToInfoConversion[DisasterType.Tornado] = DisasterManager.FindDisasterInfo<TornadoAI>();
		m_DisasterTypeToInfoConversion[DisasterType.Tsunami] = DisasterManager.FindDisasterInfo<TsunamiAI>();
		m_DisasterTypeToInfoConversion[DisasterType.StructureCollapse] = DisasterManager.FindDisasterInfo<StructureCollapseAI>();
		m_DisasterTypeToInfoConversion[DisasterType.StructureFire] = DisasterManager.FindDisasterInfo<StructureFireAI>();
		m_DisasterTypeToInfoConversion[DisasterType.Sinkhole] = DisasterManager.FindDisasterInfo<SinkholeAI>();
	}

	/// <summary>
	/// The events are unhooked before the extensions are released, so a plugin change during
	/// teardown cannot fetch and create a new set. Removing a freshly built delegate works because
	/// delegates compare equal by target and method.
	/// </summary>
	public void Release()
	{
		Singleton<PluginManager>.instance.eventPluginsChanged -= new PluginManager.PluginsChangedHandler(this.GetImplementations);
		Singleton<PluginManager>.instance.eventPluginsStateChanged -= new PluginManager.PluginsChangedHandler(this.GetImplementations);

		OnDisasterExtensionsReleased();
	}

	public IManagers managers
	{
		get
		{
			return Singleton<SimulationManager>.instance.m_ManagersWrapper;
		}
	}

	/// <summary>
	/// Handler for both plugin events. It releases the current extensions, replaces the list with
	/// what PluginManager returns, then calls OnCreated on each extension in the new list.
	/// </summary>
	private void GetImplementations()
	{
		// Relase old
		OnDisasterExtensionsReleased();

		// Fetch, Create new
		this.m_DisasterExtensions = Singleton<PluginManager>.instance.GetImplementations<IDisasterExtension>();
		OnDisasterExtensionsCreated();
	}

	/// <summary>
	/// Each OnCreated call sits in its own try, so one failing mod does not stop the others. The
	/// error is wrapped in a ModException naming the plugin that owns the extension's assembly, or
	/// a generic message is used when no plugin matches.
	/// </summary>
	private void OnDisasterExtensionsCreated()
	{
		for (int i = 0; i < this.m_DisasterExtensions.Count; i++)
		{
			IDisasterExtension disasterExtension = this.m_DisasterExtensions[i];
			try
			{
				disasterExtension.OnCreated(this);
			}
			catch (Exception exception)
			{
				Type type = disasterExtension.GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException exception2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", exception);
					UIView.ForwardException(exception2);
					Debug.LogException(exception2);
				}
				else
				{
					Debug.LogException(exception);
					UIView.ForwardException(new ModException("A Mod caused an error", exception));
				}
			}
		}
	}

	/// <summary>
	/// Same per-extension isolation as the creation loop, applied to OnReleased.
	/// </summary>
	private void OnDisasterExtensionsReleased()
	{
		for (int i = 0; i < this.m_DisasterExtensions.Count; i++)
		{
			IDisasterExtension disasterExtension = this.m_DisasterExtensions[i];
			try
			{
				disasterExtension.OnReleased();
			}
			catch (Exception exception)
			{
				Type type = disasterExtension.GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException exception2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", exception);
					UIView.ForwardException(exception2);
					Debug.LogException(exception2);
				}
				else
				{
					Debug.LogException(exception);
					UIView.ForwardException(new ModException("A Mod caused an error", exception));
				}
			}
		}
	}

	public bool IsCustomDisaster(ushort disasterID)
	{
		return m_CustomDisasters.Contains(disasterID);
	}

	/// <summary>
	/// These relays have no try/catch, so an exception from one extension stops the loop and
	/// reaches the caller.
	/// </summary>
	public void OnDisasterCreated(ushort disasterID)
	{
		for (int i = 0; i < this.m_DisasterExtensions.Count; i++)
		{
			this.m_DisasterExtensions[i].OnDisasterCreated(disasterID);
		}
	}

	public void OnDisasterStarted(ushort disasterID)
	{
		for (int i = 0; i < this.m_DisasterExtensions.Count; i++)
		{
			this.m_DisasterExtensions[i].OnDisasterStarted(disasterID);
		}
	}

	public void OnDisasterDetected(ushort disasterID)
	{
		for (int i = 0; i < this.m_DisasterExtensions.Count; i++)
		{
			this.m_DisasterExtensions[i].OnDisasterDetected(disasterID);
		}
	}

	public void OnDisasterActivated(ushort disasterID)
	{
		for (int i = 0; i < this.m_DisasterExtensions.Count; i++)
		{
			this.m_DisasterExtensions[i].OnDisasterActivated(disasterID);
		}
	}

	public void OnDisasterDeactivated(ushort disasterID)
	{
		for (int i = 0; i < this.m_DisasterExtensions.Count; i++)
		{
			this.m_DisasterExtensions[i].OnDisasterDeactivated(disasterID);
		}
	}

	public void OnDisasterFinished(ushort disasterID)
	{
		for (int i = 0; i < this.m_DisasterExtensions.Count; i++)
		{
			this.m_DisasterExtensions[i].OnDisasterFinished(disasterID);
		}

		// The ID is removed only after every extension has been notified, so extensions still see
		// it as custom inside OnDisasterFinished.
		if (IsCustomDisaster(disasterID))
		{
			this.m_CustomDisasters.Remove(disasterID);
		}
	}

	public bool DisastersEnabled()
	{
		return false;
	}

	/// <summary>
	/// Returns the new disaster ID, or 0 when the type has no info or the manager refuses. For
	/// example, with type Tornado the table gives the TornadoAI info. If the manager hands back ID
	/// 5, the intensity, target and angle are written into slot 5, SelfTrigger is set, StartNow
	/// runs, and 5 is returned. A Custom disaster uses the StructureCollapseAI info and is only
	/// recorded, not started, so it waits for StartDisaster.
	/// </summary>
	public ushort CreateDisaster(DisasterSettings settings)
	{
		DisasterInfo disasterInfo = new DisasterInfo();

		// Custom disasters are created with the structure collapse info
		switch (settings.type)
		{
			case DisasterType.Custom:
				disasterInfo = DisasterManager.FindDisasterInfo<StructureCollapseAI>();
				break;
			default:
				// TryGetValue sets disasterInfo to null when the type has no entry, so the check
				// below rejects unknown types.
				m_DisasterTypeToInfoConversion.TryGetValue(settings.type, out disasterInfo);
				break;
		}

		if (disasterInfo != null)
		{
			ushort disasterId = 0;
			if (m_DisasterManager.CreateDisaster(out disasterId, disasterInfo))
			{
				m_DisasterManager.m_disasters.m_buffer[disasterId].m_intensity = settings.intensity;
				// The target height is always written as 0; only X and Z come from the settings.
				m_DisasterManager.m_disasters.m_buffer[disasterId].m_targetPosition = new Vector3(settings.targetX, 0f, settings.targetZ);
				m_DisasterManager.m_disasters.m_buffer[disasterId].m_angle = settings.angle;

				if (!string.IsNullOrEmpty(settings.name))
				{				
					// The name is queued through SimulationManager.AddAction rather than set on
					// the spot.
					Singleton<SimulationManager>.instance.AddAction(m_DisasterManager.SetDisasterName(disasterId, settings.name));
				}

				if (settings.type == DisasterType.Custom)
				{
					// This controls if the disaster shows up in the disaster tab (and allows it to be viewed when in disaster view)
					this.m_CustomDisasters.Add(disasterId);
				}
				else
				{
					// SelfTrigger causes the buildings on fire do not be extinguished by default firemanager
					this.m_DisasterManager.m_disasters.m_buffer[disasterId].m_flags |= DisasterData.Flags.SelfTrigger;
					// The buffer slot is passed by ref, so StartNow works on the stored disaster
					// entry.
					disasterInfo.m_disasterAI.StartNow(disasterId, ref m_DisasterManager.m_disasters.m_buffer[disasterId]);
				}

				return disasterId;
			}
		}
		return 0;
	}

	public DisasterSettings GetDisasterSettings(ushort disasterID)
	{
		DisasterSettings settings = new DisasterSettings();
		// Reads whatever the slot holds; the ID is not checked against the buffer.
		DisasterData info = m_DisasterManager.m_disasters.m_buffer[(int)disasterID];

		// Check if user created disaster (Custom type)
		if (m_CustomDisasters.Contains(disasterID))
		{
			settings.type = DisasterType.Custom;
		}
		else
		{
			// Find disaster type based on info
			DisasterInfo disasterInfo = info.Info;
			// Reverse lookup by comparing DisasterInfo references. If no entry matches,
			// FirstOrDefault yields a default pair, and the type comes out as the enum value 0.
			settings.type = m_DisasterTypeToInfoConversion.FirstOrDefault(x => x.Value == disasterInfo).Key;
		}
		settings.name = m_DisasterManager.GetDisasterName(disasterID);
		Vector3 position = info.m_targetPosition;
		settings.targetX = position.x;
		// Returns the stored height, while CreateDisaster always stores 0 there.
		settings.targetY = position.y;
		settings.targetZ = position.z;
		settings.angle = info.m_angle;
		settings.intensity = info.m_intensity;
		return settings;
	}

	public void SetDisasterName(ushort disasterID, string name)
	{
		Singleton<SimulationManager>.instance.AddAction(m_DisasterManager.SetDisasterName(disasterID, name));
	}

	public void StartDisaster(ushort disasterID)
	{
		// Calls the disaster's own AI StartNow on its buffer slot by ref, the same step
		// CreateDisaster performs for non-custom types.
		m_DisasterManager.m_disasters.m_buffer[(int)disasterID].Info.m_disasterAI.StartNow(disasterID, ref m_DisasterManager.m_disasters.m_buffer[(int)disasterID]);
	}

	public void DetectDisaster(ushort disasterID)
	{
		// Delegates to the manager with the second argument set to true.
		m_DisasterManager.DetectDisaster(disasterID, true);
	}

	public void ActivateDisaster(ushort disasterID)
	{
		m_DisasterManager.m_disasters.m_buffer[(int)disasterID].Info.m_disasterAI.ActivateNow(disasterID, ref m_DisasterManager.m_disasters.m_buffer[(int)disasterID]);
	}

	public void DeactivateDisaster(ushort disasterID)
	{
		m_DisasterManager.m_disasters.m_buffer[(int)disasterID].Info.m_disasterAI.DeactivateNow(disasterID, ref m_DisasterManager.m_disasters.m_buffer[(int)disasterID]);
	}

	/// <summary>
	/// Only the flags change, and no extensions are notified here. For example, Emerging|Active
	/// plus other bits becomes those other bits plus Finished: Emerging, Active and Clearing are
	/// cleared and Finished is set.
	/// </summary>
	public void EndDisaster(ushort disasterID)
	{
		m_DisasterManager.m_disasters.m_buffer[(int)disasterID].m_flags = (m_DisasterManager.m_disasters.m_buffer[(int)disasterID].m_flags & ~(DisasterData.Flags.Emerging | DisasterData.Flags.Active | DisasterData.Flags.Clearing) | DisasterData.Flags.Finished);
	}

	/// <summary>
	/// The search radius is the largest of the three outer radii, and it is passed twice. For
	/// example, remove 10, destruction 20–40 and burn 30–60 give 60. The group comes from a default
	/// InstanceID and the first argument is 0.
	/// </summary>
	public void DestroyStuff(float positionX, float positionY, float positionZ, float removeRadius, float destructionRadiusMin, float destructionRadiusMax, float burnRadiusMin, float burnRadiusMax)
	{
		InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(default(InstanceID));
		Vector3 location = new Vector3(positionX, positionY, positionZ);
		float max = Mathf.Max(removeRadius, destructionRadiusMax, burnRadiusMax);
		DisasterHelpers.DestroyStuff(0, group, location, max, max, removeRadius, destructionRadiusMin, destructionRadiusMax, burnRadiusMin, burnRadiusMax);
	}
}
