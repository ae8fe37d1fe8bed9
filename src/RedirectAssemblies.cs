/*
 * Exposes game managers to mod extensions that the PluginManager finds by interface. Each
 * extension-hosting wrapper gathers the implementations of one extension interface and calls
 * OnCreated on each. On every plugin change or plugin state change event it sends OnReleased to
 * the current list, fetches a fresh list and sends OnCreated again, until Release unsubscribes.
 * Hook methods either notify every extension or pass a value through the extensions in list order,
 * each receiving the previous one's result. ManagersWrapper hands out these wrappers by reading
 * fields on the manager singletons, and ResourceWrapper maps world positions onto a 512 by 512
 * natural-resource grid.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Threading;
using ICities;
using ColossalFramework;
using ColossalFramework.Plugins;
using UnityEngine;
using ColossalFramework.UI; // for UIView.ForwardException

public class LevelUpWrapper : ILevelUp
{
	/// <summary>
	/// Loads the extensions at once and then subscribes to both plugin events, so enabling,
	/// disabling or adding mods rebuilds the list. Release must be called to remove these
	/// subscriptions, or PluginManager keeps invoking GetImplementations on this instance.
	/// </summary>
	public LevelUpWrapper(BuildingManager buildingManager)
	{
		GetImplementations();
		PluginManager.instance.eventPluginsChanged += GetImplementations;
		PluginManager.instance.eventPluginsStateChanged += GetImplementations;
	}

	private void GetImplementations()
	{
		// On the first call the list is the empty initializer, so no extension receives
		// OnReleased; on later calls the previous extensions are released before the list is
		// replaced.
		OnLevelUpExtensionsReleased();
		m_LevelUpExtensions = PluginManager.instance.GetImplementations<ILevelUpExtension>();
		OnLevelUpExtensionsCreated();
	}

	public void Release()
	{
		PluginManager.instance.eventPluginsChanged -= GetImplementations;
		PluginManager.instance.eventPluginsStateChanged -= GetImplementations;
		// The list itself is not cleared, so hooks called after Release still reach the released
		// extensions.
		OnLevelUpExtensionsReleased();
	}

	public IManagers managers
	{
		get
		{
			return SimulationManager.instance.m_ManagersWrapper;
		}
	}

	/// <summary>
	/// Each call has its own try block, so one failing mod does not keep the later extensions from
	/// receiving OnCreated. The error is wrapped in a ModException, shown through
	/// UIView.ForwardException and logged.
	/// </summary>
	private void OnLevelUpExtensionsCreated()
	{
		for (int i = 0; i < m_LevelUpExtensions.Count; i++)
		{
			try
			{
				m_LevelUpExtensions[i].OnCreated(this);
			}
			catch (Exception e)
			{
				Type type = m_LevelUpExtensions[i].GetType();
				// The plugin is looked up by the assembly of the extension's type; when no plugin
				// owns it, a generic message is used instead of the plugin name.
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	private void OnLevelUpExtensionsReleased()
	{
		// Uses the same per-extension guard as the creation loop, so every extension in the list
		// is offered OnReleased even if an earlier one throws.
		for (int i = 0; i < m_LevelUpExtensions.Count; i++)
		{
			try
			{
				m_LevelUpExtensions[i].OnReleased();
			}
			catch (Exception e)
			{
				Type type = m_LevelUpExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	/// <summary>
	/// Chains the extensions: each receives the struct returned by the previous one. For example, a
	/// targetLevel of Level1 becomes Level2 if the first extension returns Level2, and the second
	/// extension then starts from Level2. The ref arguments are written only after the whole loop,
	/// so an exception thrown by an extension leaves them at their input values and skips the
	/// remaining extensions.
	/// </summary>
	public void OnCalculateResidentialLevelUp(ref ItemClass.Level targetLevel, ref int educationProgress, ref int landValueProgress, ref bool landValueTooLow, int averageEducation, int landValue, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel)
	{
		// With no extensions the ref values stay exactly as the game computed them.
		if (m_LevelUpExtensions.Count == 0)
		{
			return;
		}

		// The struct is declared without initialization, so all four fields must be assigned
		// before it can be passed as a whole value.
		ResidentialLevelUp levelUp;
		levelUp.targetLevel = targetLevel;
		levelUp.educationProgress = educationProgress;
		levelUp.landValueProgress = landValueProgress;
		levelUp.landValueTooLow = landValueTooLow;
		for (int i = 0; i < m_LevelUpExtensions.Count; i++)
		{
			levelUp = m_LevelUpExtensions[i].OnCalculateResidentialLevelUp(levelUp, averageEducation, landValue, buildingID, service, subService, currentLevel);
		}

		targetLevel = levelUp.targetLevel;
		educationProgress = levelUp.educationProgress;
		landValueProgress = levelUp.landValueProgress;
		landValueTooLow = levelUp.landValueTooLow;
	}

	/// <summary>
	/// Uses the same chaining as the residential hook, carrying wealth progress in place of
	/// education progress.
	/// </summary>
	public void OnCalculateCommercialLevelUp(ref ItemClass.Level targetLevel, ref int wealthProgress, ref int landValueProgress, ref bool landValueTooLow, int averageWealth, int landValue, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel)
	{
		if (m_LevelUpExtensions.Count == 0)
		{
			return;
		}

		CommercialLevelUp levelUp;
		levelUp.targetLevel = targetLevel;
		levelUp.wealthProgress = wealthProgress;
		levelUp.landValueProgress = landValueProgress;
		levelUp.landValueTooLow = landValueTooLow;
		for (int i = 0; i < m_LevelUpExtensions.Count; i++)
		{
			levelUp = m_LevelUpExtensions[i].OnCalculateCommercialLevelUp(levelUp, averageWealth, landValue, buildingID, service, subService, currentLevel);
		}

		targetLevel = levelUp.targetLevel;
		wealthProgress = levelUp.wealthProgress;
		landValueProgress = levelUp.landValueProgress;
		landValueTooLow = levelUp.landValueTooLow;
	}

	/// <summary>
	/// Uses the same chaining with education and service progress and the tooFewServices flag;
	/// serviceScore is passed unchanged to every extension.
	/// </summary>
	public void OnCalculateIndustrialLevelUp(ref ItemClass.Level targetLevel, ref int educationProgress, ref int serviceProgress, ref bool tooFewServices, int averageEducation, int serviceScore, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel)
	{
		if (m_LevelUpExtensions.Count == 0)
		{
			return;
		}

		IndustrialLevelUp levelUp;
		levelUp.targetLevel = targetLevel;
		levelUp.educationProgress = educationProgress;
		levelUp.serviceProgress = serviceProgress;
		levelUp.tooFewServices = tooFewServices;
		for (int i = 0; i < m_LevelUpExtensions.Count; i++)
		{
			levelUp = m_LevelUpExtensions[i].OnCalculateIndustrialLevelUp(levelUp, averageEducation, serviceScore, buildingID, service, subService, currentLevel);
		}

		targetLevel = levelUp.targetLevel;
		educationProgress = levelUp.educationProgress;
		serviceProgress = levelUp.serviceProgress;
		tooFewServices = levelUp.tooFewServices;
	}

	/// <summary>
	/// Matches the industrial hook field for field but calls each extension's office method and
	/// uses the OfficeLevelUp struct.
	/// </summary>
	public void OnCalculateOfficeLevelUp(ref ItemClass.Level targetLevel, ref int educationProgress, ref int serviceProgress, ref bool tooFewServices, int averageEducation, int serviceScore, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel)
	{
		if (m_LevelUpExtensions.Count == 0)
		{
			return;
		}

		OfficeLevelUp levelUp;
		levelUp.targetLevel = targetLevel;
		levelUp.educationProgress = educationProgress;
		levelUp.serviceProgress = serviceProgress;
		levelUp.tooFewServices = tooFewServices;
		for (int i = 0; i < m_LevelUpExtensions.Count; i++)
		{
			levelUp = m_LevelUpExtensions[i].OnCalculateOfficeLevelUp(levelUp, averageEducation, serviceScore, buildingID, service, subService, currentLevel);
		}

		targetLevel = levelUp.targetLevel;
		educationProgress = levelUp.educationProgress;
		serviceProgress = levelUp.serviceProgress;
		tooFewServices = levelUp.tooFewServices;
	}

	/// <summary>
	/// The empty initializer lets the first GetImplementations run its release loop without a null
	/// check.
	/// </summary>
	private List<ILevelUpExtension> m_LevelUpExtensions = new List<ILevelUpExtension>();
}

public class LoadingWrapper : ILoading
{
	public LoadingWrapper(LoadingManager loadingManager)
	{
		// LoadingWrapper keeps the manager passed in, and loadingComplete reads from that instance
		// rather than from a singleton.
		m_loadingManager = loadingManager;
		GetImplementations();
		PluginManager.instance.eventPluginsChanged += GetImplementations;
		PluginManager.instance.eventPluginsStateChanged += GetImplementations;
	}

	private void GetImplementations()
	{
		// The old extensions receive OnReleased, then the new list replaces them and every extension
		// receives OnCreated.
		OnLoadingExtensionsReleased();
		m_LoadingExtensions = PluginManager.instance.GetImplementations<ILoadingExtension>();
		OnLoadingExtensionsCreated();
	}

	public void Release()
	{
		PluginManager.instance.eventPluginsChanged -= GetImplementations;
		PluginManager.instance.eventPluginsStateChanged -= GetImplementations;
		OnLoadingExtensionsReleased();
	}

	public IManagers managers
	{
		get
		{
			return SimulationManager.instance.m_ManagersWrapper;
		}
	}

	private void OnLoadingExtensionsCreated()
	{
		for (int i = 0; i < m_LoadingExtensions.Count; i++)
		{
			try
			{
				m_LoadingExtensions[i].OnCreated(this);
			}
			catch (Exception e)
			{
				Type type = m_LoadingExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	private void OnLoadingExtensionsReleased()
	{
		for (int i = 0; i < m_LoadingExtensions.Count; i++)
		{
			try
			{
				m_LoadingExtensions[i].OnReleased();
			}
			catch (Exception e)
			{
				Type type = m_LoadingExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	/// <summary>
	/// The mode is converted by numeric value, so each UpdateMode maps to the LoadMode member with
	/// the same underlying number. Each extension is guarded separately, so a throwing mod does not
	/// stop the later ones from receiving the call.
	/// </summary>
	public void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		for (int i = 0; i < m_LoadingExtensions.Count; i++)
		{
			try
			{
				m_LoadingExtensions[i].OnLevelLoaded((LoadMode)mode);
			}
			catch (Exception e)
			{
				Type type = m_LoadingExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	/// <summary>
	/// Guarded per extension like OnLevelLoaded, so every extension is offered the unloading call.
	/// </summary>
	public void OnLevelUnloading()
	{
		for (int i = 0; i < m_LoadingExtensions.Count; i++)
		{
			try
			{
				m_LoadingExtensions[i].OnLevelUnloading();
			}
			catch (Exception e)
			{
				Type type = m_LoadingExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	public bool loadingComplete
	{
		get
		{
			return m_loadingManager.m_loadingComplete;
		}
	}

	public AppMode currentMode
	{
		get
		{
			// Maps the tool manager's availability mode to the public AppMode; any value not
			// listed falls through to Game.
			switch (ToolManager.instance.m_properties.m_mode)
			{
				case ItemClass.Availability.Game:
					return AppMode.Game;
				case ItemClass.Availability.MapEditor:
					return AppMode.MapEditor;
				case ItemClass.Availability.AssetEditor:
					return AppMode.AssetEditor;
				case ItemClass.Availability.ThemeEditor:
					return AppMode.ThemeEditor;
				case ItemClass.Availability.ScenarioEditor:
					return AppMode.ScenarioEditor;
			}
			return AppMode.Game;
		}
	}

	public string currentTheme
	{
		get
		{
			// Both getter and setter go straight to the environment field in the simulation
			// metadata, with no validation of the assigned string.
			return SimulationManager.instance.m_metaData.m_environment;
		}
		set
		{
			SimulationManager.instance.m_metaData.m_environment = value;
		}
	}


	private LoadingManager m_loadingManager; // wrapped manager
	private List<ILoadingExtension> m_LoadingExtensions = new List<ILoadingExtension>(); // list of extensions
}


/// <summary>
/// Each property reads the wrapper field from the matching manager singleton on every access, so
/// the result reflects whatever that field holds at the time.
/// </summary>
public class ManagersWrapper : IManagers
{
	public ManagersWrapper()
	{
	}
	public IApplication application
	{
		get
		{
			return SimulationManager.instance.m_ApplicationWrapper;
		}
	}

	public IAreas areas
	{
		get
		{
			return GameAreaManager.instance.m_AreasWrapper;
		}
	}

	public IDemand demand
	{
		get
		{
			return ZoneManager.instance.m_DemandWrapper;
		}
	}

	public IEconomy economy
	{
		get
		{
			return EconomyManager.instance.m_EconomyWrapper;
		}
	}

	public ILevelUp levelUp
	{
		get
		{
			return BuildingManager.instance.m_LevelUpWrapper;
		}
	}

	public IMilestones milestones
	{
		get
		{
			return UnlockManager.instance.m_MilestonesWrapper;
		}
	}

	public ISerializableData serializableData
	{
		get
		{
			return SimulationManager.instance.m_SerializableDataWrapper;
		}
	}

	public ITerrain terrain
	{
		get
		{
			return TerrainManager.instance.m_TerrainWrapper;
		}
	}

	public IThreading threading
	{
		get
		{
			return SimulationManager.instance.m_ThreadingWrapper;
		}
	}

	public ILoading loading
	{
		get
		{
			return LoadingManager.instance.m_LoadingWrapper;
		}
	}

	public IDisaster disaster
	{
		get
		{
			return DisasterManager.instance.m_DisasterWrapper;
		}
	}

	public IEffects effects
	{
		get
		{
			return EffectManager.instance.m_EffectsWrapper;
		}
	}

	public IBuilding building
	{
		get
		{
			return BuildingManager.instance.m_BuildingWrapper;
		}
	}

	public IResource resource
	{
		get
		{
			return NaturalResourceManager.instance.m_ResourceWrapper;
		}
	}

	public ICamera camera
	{
		get
		{
			// The camera is searched for by tag on every access, and the property returns null
			// when there is no MainCamera object or it has no CinematicCameraController.
			GameObject mainCam = GameObject.FindGameObjectWithTag("MainCamera");
			if (mainCam != null)
			{
				CinematicCameraController controller = mainCam.GetComponent<CinematicCameraController>();
				if (controller != null)
				{
					return controller.wrapper;
				}
			}

			return null;
		}
	}

	public IAssetData assetData
	{
		get
		{
			return LoadingManager.instance.m_AssetDataWrapper;
		}
	}
}

public class MilestonesWrapper : IMilestones
{
	public MilestonesWrapper(UnlockManager unlockManager)
	{
		// Keeps the unlock manager so milestone lookups can lock and read its m_allMilestones
		// dictionary.
		m_unlockManager = unlockManager;
		GetImplementations();
		PluginManager.instance.eventPluginsChanged += GetImplementations;
		PluginManager.instance.eventPluginsStateChanged += GetImplementations;
	}

	private void GetImplementations()
	{
		OnMilestonesExtensionsReleased();
		m_MilestonesExtensions = PluginManager.instance.GetImplementations<IMilestonesExtension>();
		OnMilestonesExtensionsCreated();
	}

	public void Release()
	{
		PluginManager.instance.eventPluginsChanged -= GetImplementations;
		PluginManager.instance.eventPluginsStateChanged -= GetImplementations;
		OnMilestonesExtensionsReleased();
	}

	public IManagers managers
	{
		get
		{
			return SimulationManager.instance.m_ManagersWrapper;
		}
	}

	private void OnMilestonesExtensionsCreated()
	{
		for (int i = 0; i < m_MilestonesExtensions.Count; i++)
		{
			try
			{
				m_MilestonesExtensions[i].OnCreated(this);
			}
			catch (Exception e)
			{
				Type type = m_MilestonesExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
					
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	private void OnMilestonesExtensionsReleased()
	{
		for (int i = 0; i < m_MilestonesExtensions.Count; i++)
		{
			try
			{
				m_MilestonesExtensions[i].OnReleased();
			}
			catch (Exception e)
			{
				Type type = m_MilestonesExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	/// <summary>
	/// There is no try block here, so an exception from one extension ends the loop and propagates
	/// to the caller.
	/// </summary>
	public void OnRefreshMilestones()
	{
		for (int i = 0; i < m_MilestonesExtensions.Count; i++)
		{
			m_MilestonesExtensions[i].OnRefreshMilestones();
		}
	}

	/// <summary>
	/// originalTarget stays fixed while scaledTarget is chained: with 1000 and 1200 passed in, if
	/// the first extension returns 1500, the second receives 1000 and 1500. With no extensions 1200
	/// is returned unchanged.
	/// </summary>
	public int OnGetPopulationTarget(int originalTarget, int scaledTarget)
	{
		for (int i = 0; i < m_MilestonesExtensions.Count; i++)
		{
			scaledTarget = m_MilestonesExtensions[i].OnGetPopulationTarget(originalTarget, scaledTarget);
		}

		return scaledTarget;
	}

	public string[] EnumerateMilestones()
	{
		string[] result;
		// The empty loop retries TryEnter with the simulation timeout until the lock is taken. It
		// locks the dictionary object itself, so it excludes other code that locks the same
		// object.
		while (!Monitor.TryEnter(m_unlockManager.m_allMilestones, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			Dictionary<string, MilestoneInfo>.KeyCollection keys = m_unlockManager.m_allMilestones.Keys;
			// The keys are copied into a new array while the lock is held, so the caller gets a
			// snapshot that later dictionary changes do not alter.
			string[] array = new string[keys.Count];
			keys.CopyTo(array, 0);
			result = array;
		}
		finally
		{
			Monitor.Exit(m_unlockManager.m_allMilestones);
		}

		return result;

	}

	public void UnlockMilestone(string name)
	{
		MilestoneInfo info = null;
		// Only the lookup runs under the lock; CheckMilestone is called after the lock has been
		// released.
		while (!Monitor.TryEnter(m_unlockManager.m_allMilestones, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			if (m_unlockManager.m_allMilestones.TryGetValue(name, out info) == false)
			{
				info = null;
			}
		}
		finally
		{
			Monitor.Exit(m_unlockManager.m_allMilestones);
		}

		if (info != null)
		{
			m_unlockManager.CheckMilestone(info, true, false);
		}
		else
		{
			// An unknown name is only logged, and no milestone changes.
			CODebugBase<LogChannel>.Error(LogChannel.Core, "Unknown milestone: " + name);
		}

	}

	private UnlockManager m_unlockManager; // wrapped manager
	private List<IMilestonesExtension> m_MilestonesExtensions = new List<IMilestonesExtension>(); // list of extensions
}

public class ResourceWrapper : IResource
{
	public ResourceWrapper(NaturalResourceManager resourceManager)
	{
		m_ResourceManager = resourceManager;
		GetImplementations();
		PluginManager.instance.eventPluginsChanged += GetImplementations;
		PluginManager.instance.eventPluginsStateChanged += GetImplementations;
	}

	public void Release()
	{
		PluginManager.instance.eventPluginsChanged -= GetImplementations;
		PluginManager.instance.eventPluginsStateChanged -= GetImplementations;
		OnResourceExtensionsReleased();
	}

	public IManagers managers
	{
		get
		{
			return SimulationManager.instance.m_ManagersWrapper;
		}
	}

	/// <summary>
	/// At 512 cells of 33.75 units, the grid spans 17280 world units, centered on the world origin.
	/// </summary>
	public int gridResolution
	{
		get
		{
			return 512;
		}
	}

	public float cellSize
	{
		get
		{
			return 33.75f;
		}
	}

	public int maxDirt
	{
		get
		{
			return 524288;
		}
	}

	public void WorldToGridPosition(Vector3 position, out int x, out int z)
	{
		// Positions outside the grid are clamped to the edge cells rather than rejected.
		x = ClampToGrid(W2G(position.x));
		z = ClampToGrid(W2G(position.z));
	}

	public Vector3 GridToWorldPosition(int x, int z)
	{
		// Out-of-range grid coordinates are clamped first, and y is always zero, so only the
		// horizontal position is meaningful.
		return new Vector3(G2W(ClampToGrid(x)), 0f, G2W(ClampToGrid(z)));
	}

	public byte GetResource(int x, int z, NaturalResource type)
	{
		// Clamping means x = 600 reads column 511 instead of throwing.
		x = ClampToGrid(x);
		z = ClampToGrid(z);

		NaturalResourceManager.ResourceCell rc = m_ResourceManager.m_naturalResources[CoordToIndex(x, z)];
		switch (type)
		{
			case NaturalResource.Ore:
				return rc.m_ore;
			case NaturalResource.Sand:
				return rc.m_sand;
			case NaturalResource.Oil:
				return rc.m_oil;
			case NaturalResource.Fertility:
				return rc.m_fertility;
			case NaturalResource.Forest:
				return rc.m_forest;
			case NaturalResource.Pollution:
				return rc.m_pollution;
			case NaturalResource.Burned:
				return rc.m_burned;
			case NaturalResource.Destroyed:
				return rc.m_destroyed;
			default:
				// An unlisted resource type reads as 0.
				return 0;
		}
	}

	private int CoordToIndex(int x, int z)
	{
		// Row-major layout: cell (3, 2) is at index 2 * 512 + 3 = 1027.
		return z * gridResolution + x;
	}

	private int W2G(float pos)
	{
		// Shifts by half the grid so the world origin lands on cell 256: x = 100 gives 2.96 + 256
		// = 258.96, truncated to 258, and x = -100 gives 253.03, truncated to 253.
		return (int)(pos / 33.75f + (float)gridResolution * 0.5f);
	}

	private float G2W(int pos)
	{
		// Returns the center of the cell: cell 256 maps to 16.875 and cell 0 to -8640 + 16.875 =
		// -8623.125.
		return ((float)pos - (float)gridResolution * 0.5f) * 33.75f + 0.5f * 33.75f;
	}

	private int ClampToGrid(int coordinate)
	{
		return Mathf.Clamp(coordinate, 0, gridResolution - 1);
	}

	public void SetResource(int x, int z, NaturalResource type, byte value, bool refresh)
	{
		x = ClampToGrid(x);
		z = ClampToGrid(z);

		int ind = CoordToIndex(x, z);
		// The cell is edited in the local t, and the grid sees the change only through the
		// assignments back into the array below.
		NaturalResourceManager.ResourceCell t = m_ResourceManager.m_naturalResources[ind];
		// Records which kind of change happened: 1 for ore, sand, oil, fertility and forest, 2 for
		// pollution, burned and destroyed, and 0 when the value is unchanged or the type is not
		// listed.
		byte changed = 0;

		switch (type)
		{
			case NaturalResource.Ore:
				changed = (byte)((t.m_ore != value) ? 1 : 0);
				t.m_ore = value;
				break;
			case NaturalResource.Sand:
				changed = (byte)((t.m_sand != value) ? 1 : 0);
				t.m_sand = value;
				break;
			case NaturalResource.Oil:
				changed = (byte)((t.m_oil != value) ? 1 : 0);
				t.m_oil = value;
				break;
			case NaturalResource.Fertility:
				changed = (byte)((t.m_fertility != value) ? 1 : 0);
				t.m_fertility = value;
				break;
			case NaturalResource.Forest:
				changed = (byte)((t.m_forest != value) ? 1 : 0);
				t.m_forest = value;
				break;
			case NaturalResource.Pollution:
				changed = (byte)((t.m_pollution != value) ? 2 : 0);
				t.m_pollution = value;
				break;
			case NaturalResource.Burned:
				changed = (byte)((t.m_burned != value) ? 2 : 0);
				t.m_burned = value;
				break;
			case NaturalResource.Destroyed:
				changed = (byte)((t.m_destroyed != value) ? 2 : 0);
				t.m_destroyed = value;
				break;
		}

		// When the value is unchanged or the type is unknown, nothing is written back and no area
		// is flagged.
		if (changed != 0)
		{
			if (refresh)
			{
				m_ResourceManager.m_naturalResources[ind] = t;
				// The change kind chooses which manager notification runs for that single cell.
				if (changed == 1)
				{
					m_ResourceManager.AreaModified(x, z, x, z);
				}
				else if (changed == 2)
				{
					m_ResourceManager.AreaModifiedB(x, z, x, z);
				}
			}
			else
			{
				// Without refresh the change kind is ORed into the cell's m_modified bits and the
				// cell is stored with no notification call.
				t.m_modified |= changed;
				m_ResourceManager.m_naturalResources[ind] = t;
			}
		}
	}

	public int GetDirt()
	{
		// Reading uses RawDirtBuffer while SetDirt assigns DirtBuffer, which are two different
		// TerrainManager properties.
		return TerrainManager.instance.RawDirtBuffer;
	}

	public void SetDirt(int dirt)
	{
		TerrainManager.instance.DirtBuffer = dirt;
	}

	private void GetImplementations()
	{
		OnResourceExtensionsReleased();
		m_ResourceExtensions = PluginManager.instance.GetImplementations<IResourceExtension>();
		OnResourceExtensionsCreated();
	}

	private void OnResourceExtensionsCreated()
	{
		for (int i = 0; i < m_ResourceExtensions.Count; i++)
		{
			try
			{
				m_ResourceExtensions[i].OnCreated(this);
			}
			catch (Exception e)
			{
				Type type = m_ResourceExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	private void OnResourceExtensionsReleased()
	{
		for (int i = 0; i < m_ResourceExtensions.Count; i++)
		{
			try
			{
				m_ResourceExtensions[i].OnReleased();
			}
			catch (Exception e)
			{
				Type type = m_ResourceExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = PluginManager.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex = new ModException("The Mod " + pluginInfo + " has caused an error", e);
					UIView.ForwardException(ex);
					Debug.LogException(ex);
				}
				else
				{
					Debug.LogException(e);
					UIView.ForwardException(new ModException("A Mod caused an error", e));
				}
			}
		}
	}

	/// <summary>
	/// Chains the amount through the extensions. If one throws, the error is only logged and the
	/// amount from the previous extension carries on to the next: 100 becomes 80 after the first,
	/// and if the second throws, the third still receives 80.
	/// </summary>
	public int OnGetDirt(int amount)
	{
		for (int i = 0; i < m_ResourceExtensions.Count; i++)
		{
			try
			{
				amount = m_ResourceExtensions[i].OnGetDirt(amount);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		return amount;
	}

	public void OnAfterResourcesModified(int x, int z, NaturalResourceManager.Resource internalType, int amount)
	{
		// Only resource types whose numeric value matches a NaturalResource member are reported;
		// other internal types reach no extension. The cast below relies on this numeric match.
		if (Enum.IsDefined(typeof(NaturalResource), (int) internalType)) // is the resource natural?
		{
			NaturalResource type = (NaturalResource)internalType;
			for (int i = 0; i < m_ResourceExtensions.Count; i++)
			{
				try
				{

					m_ResourceExtensions[i].OnAfterResourcesModified(x, z, type, amount);
				}
				catch (Exception e)
				{
					// Errors here are only logged, without the plugin lookup or the UI forwarding
					// used for lifecycle calls.
					Debug.LogException(e);
				}
			}
		}
	}

	public void OnBeforeResourcesModified(int x, int z, NaturalResourceManager.Resource internalType, int desiredAmount)
	{
		// Uses the same filter and numeric cast as the after-hook; extensions receive the desired
		// amount, and any return value is not used.
		if (Enum.IsDefined(typeof(NaturalResource), (int)internalType)) // is the resource natural?
		{
			NaturalResource type = (NaturalResource)internalType;
			for (int i = 0; i < m_ResourceExtensions.Count; i++)
			{
				try
				{
					m_ResourceExtensions[i].OnBeforeResourcesModified(x, z, type, desiredAmount);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}
	}

	private NaturalResourceManager m_ResourceManager; // wrapped manager
	private List<IResourceExtension> m_ResourceExtensions = new List<IResourceExtension>(); // list of extensions
}
