/*
 * Connects mod area extensions to the game area manager. On construction it loads every area
 * extension from the plugin manager, and it reloads them whenever plugins change or change state,
 * so each reload releases the old set and then creates the new one. Release unsubscribes from
 * those events and releases the current set. The hook methods pass a value through the extensions
 * in list order, so each extension sees the result of the one before it. Queries and commands
 * forward to the area manager given to the constructor, and unlocking runs on the simulation
 * thread.
 */
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ColossalFramework.UI;
using UnityEngine;

public class AreasWrapper : ICities.IAreas
{
    /// <summary>
    /// Current extension set, replaced as a whole by GetImplementations; it starts empty so the
    /// first release pass in the constructor does nothing.
    /// </summary>
    private List<ICities.IAreasExtension> m_AreasExtensions = new List<ICities.IAreasExtension>();

    private GameAreaManager m_gameAreaManager;

    public AreasWrapper(GameAreaManager gameAreaManager)
    {
        m_gameAreaManager = gameAreaManager;

        // Loads extensions before subscribing, so a first set exists even if no plugin event ever
        // fires.
        GetImplementations();
        Singleton<PluginManager>.instance.eventPluginsChanged += GetImplementations;
        Singleton<PluginManager>.instance.eventPluginsStateChanged += GetImplementations;
    }

    private void GetImplementations()
    {
        // The previous set gets OnReleased before the list is replaced, and only then does the new
        // set get OnCreated with this wrapper.
        OnAreasExtensionsReleased();
        m_AreasExtensions = Singleton<PluginManager>.instance.GetImplementations<ICities.IAreasExtension>();
        OnAreasExtensionsCreated();
    }

    public void Release()
    {
        // Unsubscribes first so that no plugin event can create extensions again after they are
        // released here.
        Singleton<PluginManager>.instance.eventPluginsChanged -= GetImplementations;
        Singleton<PluginManager>.instance.eventPluginsStateChanged -= GetImplementations;
        OnAreasExtensionsReleased();
    }

    public ICities.IManagers managers
    {
        get { return Singleton<SimulationManager>.instance.m_ManagersWrapper; }
    }

    /// <summary>
    /// Calls OnCreated on each extension; when one throws, the error is reported and the loop goes
    /// on with the next.
    /// </summary>
    private void OnAreasExtensionsCreated()
    {
        for (int i = 0; i < m_AreasExtensions.Count; ++i)
        {
            try
            {
                m_AreasExtensions[i].OnCreated(this);
            }
            catch (Exception e)
            {
                Type type = m_AreasExtensions[i].GetType();
                // The error names the plugin that owns the failing extension's assembly when it
                // can be found; otherwise a generic mod error is shown.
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
    /// Uses the same error handling as creation, so one failing extension does not stop the others
    /// from being released.
    /// </summary>
    private void OnAreasExtensionsReleased()
    {
        for (int i = 0; i < m_AreasExtensions.Count; ++i)
        {
            try
            {
                m_AreasExtensions[i].OnReleased();
            }
            catch (Exception e)
            {
                Type type = m_AreasExtensions[i].GetType();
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
    /// Chains result through the extensions: each gets the previous value and returns the new one.
    /// For example, if the game passes true and the first extension returns false, the second
    /// receives false.
    /// </summary>
    public void OnCanUnlockArea(int x, int z, ref bool result)
    {
        for (int i = 0; i < m_AreasExtensions.Count; ++i)
        {
            result = m_AreasExtensions[i].OnCanUnlockArea(x, z, result);
        }
    }

    /// <summary>
    /// Each extension adjusts the price returned by the one before it; with no extensions the
    /// caller's price is left unchanged.
    /// </summary>
    public void OnGetAreaPrice(uint ore, uint oil, uint forest, uint fertility, uint water, bool road, bool train, bool ship, bool plane, float landFlatness, ref int price)
    {
        for (int i = 0; i < m_AreasExtensions.Count; ++i)
        {
            price = m_AreasExtensions[i].OnGetAreaPrice(ore, oil, forest, fertility, water, road, train, ship, plane, landFlatness, price);
        }
    }

    public void OnUnlockArea(int x, int z)
    {
        for (int i = 0; i < m_AreasExtensions.Count; ++i)
        {
            m_AreasExtensions[i].OnUnlockArea(x, z);
        }
    }

    /// <summary>
    /// Both start tile properties call GetStartTile and keep only one of its two coordinates.
    /// </summary>
    public int startTileX
    {
        get
        {
            int x, z;
            m_gameAreaManager.GetStartTile(out x, out z);

            return x;
        }
    }

    public int startTileZ
    {
        get
        {
            int x, z;
            m_gameAreaManager.GetStartTile(out x, out z);

            return z;
        }
    }

    public int unlockedAreaCount
    {
        get
        {
            return m_gameAreaManager.m_areaCount;
        }
    }

    public int maxAreaCount
    {
        get
        {
            return m_gameAreaManager.m_maxAreaCount;
        }
        set
        {
            // Clamps to the range 1 to 25 (5 * 5); for example, 0 becomes 1 and 30 becomes 25.
            int count = Mathf.Clamp(value, 1, 5 * 5);

            // Writes and notifies only when the clamped value differs, so setting the same count
            // again does nothing.
            if (m_gameAreaManager.m_maxAreaCount != count)
            {
                m_gameAreaManager.m_maxAreaCount = count;

                // Milestones are refreshed only after loading completes; the refresh runs directly
                // on the dispatcher's thread and is dispatched there from any other thread.
                if (Singleton<LoadingManager>.instance.m_loadingComplete)
                {
                    if (Dispatcher.currentSafe == ThreadHelper.dispatcher)
                    {
                        Singleton<UnlockManager>.instance.MilestonesUpdated();
                    }
                    else
                    {
                        ThreadHelper.dispatcher.Dispatch(() =>
                        {
                            Singleton<UnlockManager>.instance.MilestonesUpdated();
                        });
                    }
                }
            }
        }
    }

    public bool IsAreaUnlocked(int x, int z)
    {
        return m_gameAreaManager.IsUnlocked(x, z);
    }

    public bool CanUnlockArea(int x, int z)
    {
        return m_gameAreaManager.CanUnlock(x, z);
    }

    public int GetAreaPrice(int x, int z)
    {
        // Converts the coordinates to the manager's tile index, then prices that tile.
        int index = m_gameAreaManager.GetTileIndex(x, z);
        return m_gameAreaManager.CalculateTilePrice(index);
    }

    public void UnlockArea(int x, int z, bool requireMoney)
    {
        // On the simulation thread the unlock happens at once; from any other thread it is queued
        // as an action, so this call returns before the area is unlocked.
        if (Thread.CurrentThread == Singleton<SimulationManager>.instance.m_simulationThread)
        {
            UnlockAreaImpl(x, z, requireMoney);
        }
        else
        {
            Singleton<SimulationManager>.instance.AddAction(UnlockAreaAction(x, z, requireMoney));
        }
    }

    /// <summary>
    /// A coroutine of one step: it performs the unlock on its first step and then yields once.
    /// </summary>
    private IEnumerator UnlockAreaAction(int x, int z, bool requireMoney)
    {
        UnlockAreaImpl(x, z, requireMoney);
        yield return 0;
    }

    private void UnlockAreaImpl(int x, int z, bool requireMoney)
    {
        int index = m_gameAreaManager.GetTileIndex(x, z);

        // Cost stays 0 when money is not required, which leads to the free branch below.
        int cost = 0;

        if (requireMoney)
        {
            cost = m_gameAreaManager.CalculateTilePrice(index);
        }

        // A tile whose calculated price is 0 is also unlocked without any charge.
        if (cost != 0)
        {
            // Unlocks the area only if the economy manager returns the full cost; any smaller
            // amount leaves the area locked.
            if (Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.LandPrice, cost, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.Level1) == cost)
            {
                m_gameAreaManager.UnlockArea(index);
            }
        }
        else
        {
            m_gameAreaManager.UnlockArea(index);
        }
    }
}
