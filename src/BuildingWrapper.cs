/*
 * Connects mod building extensions to the building manager. Extensions are loaded from the plugin
 * manager and reloaded on plugin changes, with the old set released before the new one is created.
 * The wrapper also subscribes to the manager's building created, relocated and released events and
 * forwards each building id to the current extensions. It lets mods list loaded building prefabs
 * and create, relocate or release buildings. OnCalculateSpawn lets each extension in turn rewrite
 * the service, sub-service, level and style chosen for a spawn.
 */
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using System;
using System.Collections.Generic;
using ColossalFramework.UI;
using UnityEngine;

public class BuildingWrapper : ICities.IBuilding
{
    /// <summary>
    /// Current extension set; the event handlers read this field, so they always reach whichever
    /// set was loaded most recently.
    /// </summary>
    private List<ICities.IBuildingExtension> m_BuildingExtensions = new List<ICities.IBuildingExtension>();

    public BuildingWrapper(BuildingManager buildingManager)
    {
        GetImplementations();
        Singleton<PluginManager>.instance.eventPluginsChanged += GetImplementations;
        Singleton<PluginManager>.instance.eventPluginsStateChanged += GetImplementations;
        BindEvents();
    }

    private void GetImplementations()
    {
        // The previous set receives OnReleased before the list is replaced and the new set
        // receives OnCreated.
        OnBuildingExtensionsReleased();
        m_BuildingExtensions = Singleton<PluginManager>.instance.GetImplementations<ICities.IBuildingExtension>();
        OnBuildingExtensionsCreated();
    }

    public void Release()
    {
        Singleton<PluginManager>.instance.eventPluginsChanged -= GetImplementations;
        Singleton<PluginManager>.instance.eventPluginsStateChanged -= GetImplementations;
        // Events are unbound before the extensions are released, so released extensions get no
        // further building notifications.
        UnBindEvents();
        OnBuildingExtensionsReleased();
    }

    private void BindEvents()
    {
        // Unsubscribing first keeps the handlers from being attached twice if binding runs again;
        // removing a handler that is not attached has no effect on a delegate-backed event.
        UnBindEvents();
        Singleton<BuildingManager>.instance.EventBuildingCreated += OnBuildingCreated;
        Singleton<BuildingManager>.instance.EventBuildingRelocated += OnBuildingRelocated;
        Singleton<BuildingManager>.instance.EventBuildingReleased += OnBuildingReleased;
    }

    private void UnBindEvents()
    {
        Singleton<BuildingManager>.instance.EventBuildingCreated -= OnBuildingCreated;
        Singleton<BuildingManager>.instance.EventBuildingRelocated -= OnBuildingRelocated;
        Singleton<BuildingManager>.instance.EventBuildingReleased -= OnBuildingReleased;
    }

    public ICities.IManagers managers
    {
        get { return Singleton<SimulationManager>.instance.m_ManagersWrapper; }
    }

    /// <summary>
    /// Calls OnCreated on each extension; when one throws, the error is reported with the owning
    /// plugin if it can be found, and the loop continues.
    /// </summary>
    private void OnBuildingExtensionsCreated()
    {
        for (int i = 0; i < m_BuildingExtensions.Count; ++i)
        {
            try
            {
                m_BuildingExtensions[i].OnCreated(this);
            }
            catch (Exception e)
            {
                Type type = m_BuildingExtensions[i].GetType();
                PluginManager.PluginInfo plugin = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
                if (plugin != null)
                {
                    ModException me = new ModException("The Mod " + plugin + " has caused an error", e);

                    UIView.ForwardException(me);
                    Debug.LogException(me);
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
    /// Uses the same guarded loop, so one failing extension does not stop the others from being
    /// released.
    /// </summary>
    private void OnBuildingExtensionsReleased()
    {
        for (int i = 0; i < m_BuildingExtensions.Count; ++i)
        {
            try
            {
                m_BuildingExtensions[i].OnReleased();
            }
            catch (Exception e)
            {
                Type type = m_BuildingExtensions[i].GetType();
                PluginManager.PluginInfo plugin = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
                if (plugin != null)
                {
                    ModException me = new ModException("The Mod " + plugin + " has caused an error", e);

                    UIView.ForwardException(me);
                    Debug.LogException(me);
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
    /// Yields one entry for each loaded prefab index, with an empty string where no prefab is
    /// loaded, so each position matches its loaded index.
    /// </summary>
    public IEnumerable<string> BuildingTypes()
    {
        uint count = (uint)PrefabCollection<BuildingInfo>.LoadedCount();
        for (uint i = 0; i < count; ++i)
        {
            var info = PrefabCollection<BuildingInfo>.GetLoaded(i);
            yield return info != null ? PrefabCollection<BuildingInfo>.GetLoaded(i).name : string.Empty;
        }
    }

    public UInt16 CreateBuilding(Vector3 position, float angle, string name)
    {
        // The prefab lookup is dispatched to the main dispatcher, and this thread blocks on Wait
        // until the lookup result is available.
        var p = ThreadHelper.dispatcher.Dispatch(() => { return PrefabCollection<BuildingInfo>.FindLoaded(name); });
        p.Wait();
        BuildingInfo prefab = p.result;

        // An unknown name returns 0, the same value id keeps when creation fails.
        if (prefab == null)
        {
            return 0;
        }

        UInt16 id = 0;

        // Uses the shared simulation randomizer by reference and the current build index, and it
        // advances the build index only when creation succeeds.
        if (Singleton<BuildingManager>.instance.CreateBuilding(out id, ref Singleton<SimulationManager>.instance.m_randomizer, prefab, position, angle, 0, Singleton<SimulationManager>.instance.m_currentBuildIndex))
        {
            Singleton<SimulationManager>.instance.m_currentBuildIndex++;
        }

        return id;
    }

    public void RelocateBuilding(UInt16 building, Vector3 position, float angle)
    {
        Singleton<BuildingManager>.instance.RelocateBuilding(building, position, angle);
    }

    public void ReleaseBuilding(UInt16 building)
    {
        Singleton<BuildingManager>.instance.ReleaseBuilding(building);
    }

    public void OnCalculateSpawn(Vector3 position, ref ItemClass.Service service, ref ItemClass.SubService subService, ref ItemClass.Level level, ref ushort style)
    {
        // With no extensions the ref values are left untouched. Otherwise the four values are
        // packed into SpawnData, passed through each extension in list order, and written back
        // from the final result.
        if (m_BuildingExtensions != null && m_BuildingExtensions.Count > 0)
        {
            ICities.SpawnData spawnData = new ICities.SpawnData();
            spawnData.service = service;
            spawnData.subService = subService;
            spawnData.level = level;
            spawnData.style = style;

            foreach (ICities.IBuildingExtension ext in m_BuildingExtensions)
            {
                spawnData = (ext.OnCalculateSpawn(position, spawnData));
            }

            service = spawnData.service;
            subService = spawnData.subService;
            level = spawnData.level;
            style = spawnData.style;
        }
    }

    /// <summary>
    /// The created, relocated and released handlers each pass the building id to every current
    /// extension, in list order.
    /// </summary>
    private void OnBuildingCreated(ushort id)
    {
        foreach (ICities.IBuildingExtension ext in m_BuildingExtensions)
        {
            ext.OnBuildingCreated(id);
        }
    }

    private void OnBuildingRelocated(ushort id)
    {
        foreach (ICities.IBuildingExtension ext in m_BuildingExtensions)
        {
            ext.OnBuildingRelocated(id);
        }
    }

    private void OnBuildingReleased(ushort id)
    {
        foreach (ICities.IBuildingExtension ext in m_BuildingExtensions)
        {
            ext.OnBuildingReleased(id);
        }
    }
}
