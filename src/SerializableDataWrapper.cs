/*
 * Connects mod extensions that implement ISerializableDataExtension to the simulation's shared
 * byte-array storage and to whole-game save and load. The constructor collects the extensions from
 * the plugin manager and subscribes to its plugin events, so each plugin change releases the
 * current set and creates the new one; Release unsubscribes and releases them. Lifecycle and
 * load/save callbacks run one extension at a time, catching and reporting exceptions so one
 * failing mod does not stop the others. The keyed data methods lock the dictionary held by the
 * SimulationManager before reading or writing it.
 */
using ColossalFramework;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class SerializableDataWrapper : ISerializableData
{
	private SimulationManager m_simulationManager;

	/// <summary>
	/// Replaced as a whole on every plugin change; it starts empty, so the release pass in the
	/// first GetImplementations call iterates nothing.
	/// </summary>
	private List<ISerializableDataExtension> m_SerializableDataExtensions = new List<ISerializableDataExtension>();

	public SerializableDataWrapper(SimulationManager simulationManager)
	{
		m_simulationManager = simulationManager;
		// The first load runs before subscribing, so the extensions are present even if no plugin
		// event ever fires.
		GetImplementations();
		Singleton<PluginManager>.instance.eventPluginsChanged += GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged += GetImplementations;
	}

	/// <summary>
	/// Releasing before fetching means every extension that received OnCreated gets OnReleased
	/// before the list drops it.
	/// </summary>
	private void GetImplementations()
	{
		OnSerializableDataExtensionsReleased();
		m_SerializableDataExtensions = Singleton<PluginManager>.instance.GetImplementations<ISerializableDataExtension>();
		OnSerializableDataExtensionsCreated();
	}

	public void Release()
	{
		Singleton<PluginManager>.instance.eventPluginsChanged -= GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged -= GetImplementations;
		OnSerializableDataExtensionsReleased();
	}

	/// <summary>
	/// Reads the SimulationManager singleton, not the instance passed to the constructor.
	/// </summary>
	public IManagers managers => Singleton<SimulationManager>.instance.m_ManagersWrapper;

	private void OnSerializableDataExtensionsCreated()
	{
		for (int i = 0; i < m_SerializableDataExtensions.Count; i++)
		{
			try
			{
				m_SerializableDataExtensions[i].OnCreated(this);
			}
			catch (Exception ex)
			{
				// The assembly of the failing extension is used to find its plugin; if one is
				// found, the message names the mod, otherwise a generic message is used, and both
				// cases are logged and forwarded to the UI.
				Type type = m_SerializableDataExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", ex);
					UIView.ForwardException(ex2);
					Debug.LogException(ex2);
				}
				else
				{
					Debug.LogException(ex);
					UIView.ForwardException(new ModException("A Mod caused an error", ex));
				}
			}
		}
	}

	private void OnSerializableDataExtensionsReleased()
	{
		for (int i = 0; i < m_SerializableDataExtensions.Count; i++)
		{
			try
			{
				m_SerializableDataExtensions[i].OnReleased();
			}
			catch (Exception ex)
			{
				Type type = m_SerializableDataExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", ex);
					UIView.ForwardException(ex2);
					Debug.LogException(ex2);
				}
				else
				{
					Debug.LogException(ex);
					UIView.ForwardException(new ModException("A Mod caused an error", ex));
				}
			}
		}
	}

	/// <summary>
	/// Each extension's OnLoadData is called in list order, with the same per-extension error
	/// reporting as the lifecycle callbacks.
	/// </summary>
	public void OnLoadData()
	{
		for (int i = 0; i < m_SerializableDataExtensions.Count; i++)
		{
			try
			{
				m_SerializableDataExtensions[i].OnLoadData();
			}
			catch (Exception ex)
			{
				Type type = m_SerializableDataExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", ex);
					UIView.ForwardException(ex2);
					Debug.LogException(ex2);
				}
				else
				{
					Debug.LogException(ex);
					UIView.ForwardException(new ModException("A Mod caused an error", ex));
				}
			}
		}
	}

	public void OnSaveData()
	{
		for (int i = 0; i < m_SerializableDataExtensions.Count; i++)
		{
			try
			{
				m_SerializableDataExtensions[i].OnSaveData();
			}
			catch (Exception ex)
			{
				Type type = m_SerializableDataExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", ex);
					UIView.ForwardException(ex2);
					Debug.LogException(ex2);
				}
				else
				{
					Debug.LogException(ex);
					UIView.ForwardException(new ModException("A Mod caused an error", ex));
				}
			}
		}
	}

	public string[] EnumerateData()
	{
		// TryEnter is retried until it succeeds, so the call waits as long as another thread holds
		// the storage lock, in slices of SYNCHRONIZE_TIMEOUT.
		while (!Monitor.TryEnter(m_simulationManager.m_serializableDataStorage, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		string[] result;
		try
		{
			// Copying the keys into a new array hands the caller a snapshot that does not depend
			// on the dictionary once the lock is released.
			Dictionary<string, byte[]>.KeyCollection keys = m_simulationManager.m_serializableDataStorage.Keys;
			string[] array = new string[keys.Count];
			keys.CopyTo(array, 0);
			result = array;
		}
		finally
		{
			Monitor.Exit(m_simulationManager.m_serializableDataStorage);
		}
		return result;
	}

	public byte[] LoadData(string id)
	{
		while (!Monitor.TryEnter(m_simulationManager.m_serializableDataStorage, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			// An unknown id returns null instead of throwing.
			if (m_simulationManager.m_serializableDataStorage.TryGetValue(id, out var value))
			{
				return value;
			}
			return null;
		}
		finally
		{
			Monitor.Exit(m_simulationManager.m_serializableDataStorage);
		}
	}

	public void SaveData(string id, byte[] data)
	{
		while (!Monitor.TryEnter(m_simulationManager.m_serializableDataStorage, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			// The indexer adds a new id or replaces the bytes stored under an existing one.
			m_simulationManager.m_serializableDataStorage[id] = data;
		}
		finally
		{
			Monitor.Exit(m_simulationManager.m_serializableDataStorage);
		}
	}

	public void EraseData(string id)
	{
		while (!Monitor.TryEnter(m_simulationManager.m_serializableDataStorage, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			// Erasing an id that is not present does nothing.
			if (m_simulationManager.m_serializableDataStorage.ContainsKey(id))
			{
				m_simulationManager.m_serializableDataStorage.Remove(id);
			}
		}
		finally
		{
			Monitor.Exit(m_simulationManager.m_serializableDataStorage);
		}
	}

	/// <summary>
	/// Returns false when the UI library holds no SavePanel; otherwise returns the panel's own
	/// result.
	/// </summary>
	public bool SaveGame(string saveName)
	{
		SavePanel savePanel = UIView.library.Get<SavePanel>("SavePanel");
		if (savePanel != null)
		{
			return savePanel.SaveGame(saveName);
		}
		return false;
	}

	public bool LoadGame(string saveName)
	{
		// A load starts only when no save is in progress, a LoadingManager exists and no level is
		// already loading; in any other case false is returned.
		if (!SavePanel.isSaving && Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			Package package = PackageManager.GetPackage(saveName);
			Package.Asset[] array = package.FilterAssets(UserAssetType.SaveGameMetaData);
			// The first enabled metadata asset that is not a demo-mode save is loaded and true is
			// returned; if none qualifies, false is returned.
			foreach (Package.Asset asset in array)
			{
				if (PackageHelper.IsDemoModeSave(asset))
				{
					continue;
				}
				if (asset != null && asset.isEnabled)
				{
					SaveGameMetaData saveGameMetaData = asset.Instantiate<SaveGameMetaData>();
					SimulationMetaData simulationMetaData = new SimulationMetaData
					{
						m_CityName = saveGameMetaData.cityName,
						m_updateMode = SimulationManager.UpdateMode.LoadGame
					};
					// Packages with a valid published file id load with achievements disabled.
					if (package.GetPublishedFileID() != ColossalFramework.PlatformServices.PublishedFileId.invalid)
					{
						simulationMetaData.m_disableAchievements = SimulationMetaData.MetaBool.True;
					}
					Singleton<LoadingManager>.instance.LoadLevel(saveGameMetaData.assetRef, "Game", "InGame", simulationMetaData, forceEnvironmentReload: false);
					return true;
				}
			}
		}
		return false;
	}
}
