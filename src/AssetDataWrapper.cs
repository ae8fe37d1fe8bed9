/*
 * Lets mods attach named byte arrays to an asset when it is saved and read them back when it is
 * loaded. Extensions are loaded from the plugin manager and reloaded on plugin changes, with the
 * old set released before the new one is created. OnAssetSaved asks each extension for a
 * dictionary and merges the results into one UserAssetData, and OnAssetLoaded hands the stored
 * dictionary to every extension. Each call into an extension is guarded, so a failing mod is
 * reported and the rest still run. UserAssetData is the serializable container, and it stores no
 * null byte arrays.
 */
using ColossalFramework;
using ColossalFramework.Plugins;
using System;
using System.Collections.Generic;
using ColossalFramework.UI;
using UnityEngine;

public class AssetDataWrapper : ICities.IAssetData
{
    /// <summary>
    /// Current extension set, replaced as a whole on each plugin change; it starts empty so the
    /// first release pass does nothing.
    /// </summary>
    private List<ICities.IAssetDataExtension> m_AssetDataExtensions = new List<ICities.IAssetDataExtension>();

    public AssetDataWrapper()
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
        OnAssetDataExtensionsReleased();
        m_AssetDataExtensions = Singleton<PluginManager>.instance.GetImplementations<ICities.IAssetDataExtension>();
        OnAssetDataExtensionsCreated();
    }

    public void Release()
    {
        Singleton<PluginManager>.instance.eventPluginsChanged -= GetImplementations;
        Singleton<PluginManager>.instance.eventPluginsStateChanged -= GetImplementations;
        UnBindEvents();
        OnAssetDataExtensionsReleased();
    }

    private void BindEvents()
    {
        UnBindEvents();
    }

    private void UnBindEvents()
    {
    }

    public ICities.IManagers managers
    {
        get { return Singleton<SimulationManager>.instance.m_ManagersWrapper; }
    }

    /// <summary>
    /// Calls OnCreated on each extension; when one throws, the error is reported and the remaining
    /// extensions still get the call.
    /// </summary>
    private void OnAssetDataExtensionsCreated()
    {
        for (int i = 0; i < m_AssetDataExtensions.Count; ++i)
        {
            try
            {
                m_AssetDataExtensions[i].OnCreated(this);
            }
            catch (Exception e)
            {
                Type type = m_AssetDataExtensions[i].GetType();
                // The error names the owning plugin when the extension's assembly is found, and
                // otherwise uses a generic mod message.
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
    /// Uses the same guarded loop as creation, so one failing extension does not stop the others
    /// from being released.
    /// </summary>
    private void OnAssetDataExtensionsReleased()
    {
        for (int i = 0; i < m_AssetDataExtensions.Count; ++i)
        {
            try
            {
                m_AssetDataExtensions[i].OnReleased();
            }
            catch (Exception e)
            {
                Type type = m_AssetDataExtensions[i].GetType();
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

    public void OnAssetLoaded(string name, PrefabInfo info, UserAssetData data)
    {
        for (int i = 0; i < m_AssetDataExtensions.Count; ++i)
        {
            try
            {
                // Every extension receives the same dictionary object from data, so a change one
                // extension makes is seen by the extensions after it.
                m_AssetDataExtensions[i].OnAssetLoaded(name, info, data.Data);
            }
            catch (Exception e)
            {
                Type type = m_AssetDataExtensions[i].GetType();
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
    /// Merges the contributions of all extensions into one container; when two extensions use the
    /// same key, the later one in the list wins.
    /// </summary>
    public UserAssetData OnAssetSaved(string name, PrefabInfo info)
    {
        UserAssetData userData = new UserAssetData();

        for (int i = 0; i < m_AssetDataExtensions.Count; ++i)
        {
            try
            {
                // The out call replaces this value; an extension that sets it to null contributes
                // nothing, and one that throws adds nothing.
                Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();

                m_AssetDataExtensions[i].OnAssetSaved(name, info, out data);
                if (data != null)
                {
                    userData.AddData(data);
                }
            }
            catch (Exception e)
            {
                Type type = m_AssetDataExtensions[i].GetType();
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

        return userData;
    }

    /// <summary>
    /// Serializable map from names to byte arrays; after construction and after AddData, no key
    /// maps to null.
    /// </summary>
    [Serializable]
    public class UserAssetData
    {
        [SerializeField]
        private Dictionary<string, byte[]> m_AssetData;

        public UserAssetData(Dictionary<string, byte[]> assetData)
        {
            m_AssetData = assetData;
            Validate();
        }

        public UserAssetData()
        {
            Validate();
        }

        /// <summary>
        /// Creates the dictionary when it is absent and turns null values into empty arrays. It
        /// loops over a copy of the keys, because assigning values while enumerating the dictionary
        /// itself would invalidate the enumerator.
        /// </summary>
        private void Validate()
        {
            if (m_AssetData == null)
            {
                m_AssetData = new Dictionary<string, byte[]>();
            }

            foreach (string key in new List<string>(m_AssetData.Keys))
            {
                if (m_AssetData[key] == null)
                {
                    m_AssetData[key] = new byte[0];
                }
            }
        }

        /// <summary>
        /// Skips null or empty keys, stores null values as empty arrays, and overwrites existing
        /// keys. For example, {"a": null, "": x} adds only "a" with an empty array.
        /// </summary>
        public void AddData(Dictionary<string, byte[]> data)
        {
            if (data != null)
            {
                foreach (KeyValuePair<string, byte[]> item in data)
                {
                    if (!string.IsNullOrEmpty(item.Key))
                    {
                        m_AssetData[item.Key] = item.Value != null ? item.Value : new byte[0];
                    }
                }
            }
        }

        /// <summary>
        /// Returns the internal dictionary itself, so any edits a caller makes change this
        /// container.
        /// </summary>
        public Dictionary<string, byte[]> Data
        {
            get
            {
                return m_AssetData;
            }
        }
    }
}
