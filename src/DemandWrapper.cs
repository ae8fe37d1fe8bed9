/*
 * Loads the plugin IDemandExtension implementations and chains them so that each can adjust the
 * residential, commercial, workplace and demand-update values. Each extension gets the value
 * returned by the one before it, and the last result is written back through the ref parameter.
 * The extension list is reloaded when plugins change, with OnReleased called on the old list
 * before OnCreated on the new one.
 */
using System;
using System.Collections.Generic;
using ColossalFramework.Plugins;
using ICities;

public class DemandWrapper : IDemand
{

    private List<IDemandExtension> m_DemandExtensions = new List<IDemandExtension>();

    /// <summary>
    /// Loads extensions at once and reloads them on plugin changes until Release detaches the
    /// handlers.
    /// </summary>
    public DemandWrapper(ZoneManager zoneManager)
    {
        GetImplementations();
        PluginManager.instance.eventPluginsChanged += GetImplementations;
        PluginManager.instance.eventPluginsStateChanged += GetImplementations;
    }

    void GetImplementations()
    {
        // Releasing first means every extension in the old list gets OnReleased before the list is
        // replaced.
        OnDemandExtensionsReleased();
        m_DemandExtensions = PluginManager.instance.GetImplementations<IDemandExtension>();
        OnDemandExtensionsCreated();
    }

    public void Release()
    {
        PluginManager.instance.eventPluginsChanged -= GetImplementations;
        PluginManager.instance.eventPluginsStateChanged -= GetImplementations;
        OnDemandExtensionsReleased();
    }

    public IManagers managers { get { return SimulationManager.instance.m_ManagersWrapper; } }

    void OnDemandExtensionsCreated()
    {
        for (int i = 0; i < m_DemandExtensions.Count; i++)
        {
            // Each extension is caught on its own so that one failure does not stop the others
            // from being created; the error names the plugin when its assembly maps to one.
            try { m_DemandExtensions[i].OnCreated(this); }
            catch (Exception ex)
            {
                var type = m_DemandExtensions[i].GetType();
                var plugin = PluginManager.instance.FindPluginInfo(type.Assembly);
                if (plugin != null)
                {
                    var modException = new ModException("The Mod " + plugin.ToString() + " has caused an error", ex);
                    ColossalFramework.UI.UIView.ForwardException(modException);
                    UnityEngine.Debug.LogException(modException);
                }
                else
                {
                    UnityEngine.Debug.LogException(ex);
                    ColossalFramework.UI.UIView.ForwardException(new ModException("A Mod caused an error", ex));
                }
            }
        }
    }

    void OnDemandExtensionsReleased()
    {
        for (int i = 0; i < m_DemandExtensions.Count; i++)
        {
            try
            {
                m_DemandExtensions[i].OnReleased();
            }
            catch (Exception ex)
            {
                var type = m_DemandExtensions[i].GetType();
                var plugin = PluginManager.instance.FindPluginInfo(type.Assembly);
                if (plugin != null)
                {
                    var modException = new ModException("The Mod " + plugin.ToString() + " has caused an error", ex);
                    ColossalFramework.UI.UIView.ForwardException(modException);
                    UnityEngine.Debug.LogException(modException);
                }
                else
                {
                    UnityEngine.Debug.LogException(ex);
                    ColossalFramework.UI.UIView.ForwardException(new ModException("A Mod caused an error", ex));
                }
            }
        }
    }

    /// <summary>
    /// Chains the extensions in list order; for example, if the demand is 50, an extension that
    /// adds 10 gives 60, and a next one that doubles it gives 120. With no extensions, the demand
    /// is left unchanged.
    /// </summary>
    public void OnCalculateResidentialDemand(ref int demand)
    {
        for (int i = 0; i < m_DemandExtensions.Count; i++)
        {
            demand = m_DemandExtensions[i].OnCalculateResidentialDemand(demand);
        }
    }

    public void OnCalculateCommercialDemand(ref int demand)
    {
        for (int i = 0; i < m_DemandExtensions.Count; i++)
        {
            demand = m_DemandExtensions[i].OnCalculateCommercialDemand(demand);
        }
    }

    public void OnCalculateWorkplaceDemand(ref int demand)
    {
        for (int i = 0; i < m_DemandExtensions.Count; i++)
        {
            demand = m_DemandExtensions[i].OnCalculateWorkplaceDemand(demand);
        }
    }

    /// <summary>
    /// Only nextDemand is passed along the chain; every extension sees the same lastDemand and
    /// targetDemand.
    /// </summary>
    public void OnUpdateDemand(int lastDemand, ref int nextDemand, int targetDemand)
    {
        for (int i = 0; i < m_DemandExtensions.Count; i++)
        {
            nextDemand = m_DemandExtensions[i].OnUpdateDemand(lastDemand, nextDemand, targetDemand);
        }
    }
}
