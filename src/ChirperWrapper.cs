/*
 * Loads the plugin IChirperExtension implementations, runs their create and release callbacks, and
 * sends them each message event. It also changes the built-in ChirpPanel, and each of those
 * methods returns false when no panel instance exists. The MonoBehaviour it is given hosts the
 * coroutines. SyncMessages queues a fetch of recent messages on the simulation thread, waits on
 * the container for it to finish, and then passes each message to the extensions as a new message.
 * DeleteMessage is queued on the simulation thread in the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using UnityEngine;

public class ChirperWrapper : IChirper
{
    /// <summary>
    /// Runs SynchronizeMessagesCoroutine and the wait on the simulation task.
    /// </summary>
    MonoBehaviour m_Container;

    private List<ICities.IChirperExtension> m_ChirperExtensions = new List<IChirperExtension>();

    /// <summary>
    /// Loads the extensions at once and reloads them on each plugin change or plugin state change
    /// until Release detaches the handlers.
    /// </summary>
    public ChirperWrapper(MonoBehaviour behaviour)
    {
        m_Container = behaviour;
        GetImplementations();
        PluginManager.instance.eventPluginsChanged += GetImplementations;
        PluginManager.instance.eventPluginsStateChanged += GetImplementations;
    }

    void GetImplementations()
    {
        // The current extensions are released before the list is replaced, so none is left created
        // without a matching release.
        OnChirperExtensionsReleased();
        m_ChirperExtensions = PluginManager.instance.GetImplementations<ICities.IChirperExtension>();
        OnChirperExtensionsCreated();
    }

    public void Release()
    {
        PluginManager.instance.eventPluginsChanged -= GetImplementations;
        PluginManager.instance.eventPluginsStateChanged -= GetImplementations;
        OnChirperExtensionsReleased();
    }

    public IManagers managers { get { return SimulationManager.instance.m_ManagersWrapper; } }

    void OnChirperExtensionsCreated()
    {
        for (int i = 0; i < m_ChirperExtensions.Count; i++)
        {
            // Each extension is caught on its own; the error names the owning plugin when its
            // assembly maps to one, and otherwise gets a generic mod error.
            try { m_ChirperExtensions[i].OnCreated(this); }
            catch (Exception ex)
            {
                var type = m_ChirperExtensions[i].GetType();
                var plugin = PluginManager.instance.FindPluginInfo(type.Assembly);
                if (plugin != null)
                {
                    var modException = new ModException("The Mod " + plugin.ToString() + " has caused an error", ex);
                    ColossalFramework.UI.UIView.ForwardException(modException);
                    Debug.LogException(modException);
                }
                else
                {
                    Debug.LogException(ex);
                    ColossalFramework.UI.UIView.ForwardException(new ModException("A Mod caused an error", ex));
                }
            }
        }
    }

    void OnChirperExtensionsReleased()
    {
        for (int i = 0; i < m_ChirperExtensions.Count; i++)
        {
            try
            {
                m_ChirperExtensions[i].OnReleased();
            }
            catch (Exception ex)
            {
                var type = m_ChirperExtensions[i].GetType();
                var plugin = PluginManager.instance.FindPluginInfo(type.Assembly);
                if (plugin != null)
                {
                    var modException = new ModException("The Mod " + plugin.ToString() + " has caused an error", ex);
                    ColossalFramework.UI.UIView.ForwardException(modException);
                    Debug.LogException(modException);
                }
                else
                {
                    Debug.LogException(ex);
                    ColossalFramework.UI.UIView.ForwardException(new ModException("A Mod caused an error", ex));
                }
            }
        }
    }

    /// <summary>
    /// These forwarding loops run in list order and are not wrapped, so an exception from one
    /// extension reaches the caller and later extensions miss that event.
    /// </summary>
    internal void OnChirperExtensionsMessagesUpdated()
    {
        for (int i = 0; i < m_ChirperExtensions.Count; i++)
        {
            m_ChirperExtensions[i].OnMessagesUpdated();
        }
    }

    internal void OnChirperExtensionsNewMessage(IChirperMessage message)
    {
        for (int i = 0; i < m_ChirperExtensions.Count; i++)
        {
            m_ChirperExtensions[i].OnNewMessage(message);
        }
    }

    internal void OnChirperExtensionsUpdate()
    {
        for (int i = 0; i < m_ChirperExtensions.Count; i++)
        {
            m_ChirperExtensions[i].OnUpdate();
        }
    }

    public bool DestroyBuiltinChirper()
    {
        if (ChirpPanel.instance != null)
        {
            // Unity carries out Destroy at the end of the current frame, so the panel remains
            // until then.
            UnityEngine.Object.Destroy(ChirpPanel.instance.gameObject);
            return true;
        }
        return false;
    }

    public bool ShowBuiltinChirper(bool show)
    {
        if (ChirpPanel.instance != null)
        {
            ChirpPanel.instance.gameObject.SetActive(show);
            return true;
        }
        return false;
    }

    public bool SetBuiltinChirperFree(bool free)
    {
        if (ChirpPanel.instance != null)
        {
            UIAnchorStyle style;
            // Free anchors only to left and top, so the panel holds its position; otherwise it
            // anchors to the top and scales in proportion.
            if (free)
            {
                style = UIAnchorStyle.Left | UIAnchorStyle.Top;
            }
            else
            {
                style = UIAnchorStyle.Top | UIAnchorStyle.Proportional;
            }
            ChirpPanel.instance.component.anchor = style;
            return true;
        }
        return false;
    }

    public bool SetBuiltinChirperAnchor(ChirperAnchor anchor)
    {
        if (ChirpPanel.instance != null)
        {
            // An anchor value that matches none of these branches leaves the pivot unchanged but
            // still returns true.
            if (anchor == ChirperAnchor.TopLeft)
            {
                ChirpPanel.instance.component.pivot = UIPivotPoint.TopLeft;
            }
            else if (anchor == ChirperAnchor.TopCenter)
            {
                ChirpPanel.instance.component.pivot = UIPivotPoint.TopCenter;
            }
            else if (anchor == ChirperAnchor.TopRight)
            {
                ChirpPanel.instance.component.pivot = UIPivotPoint.TopRight;
            }
            else if (anchor == ChirperAnchor.BottomLeft)
            {
                ChirpPanel.instance.component.pivot = UIPivotPoint.BottomLeft;
            }
            else if (anchor == ChirperAnchor.BottomCenter)
            {
                ChirpPanel.instance.component.pivot = UIPivotPoint.BottomCenter;
            }
            else if (anchor == ChirperAnchor.BottomRight)
            {
                ChirpPanel.instance.component.pivot = UIPivotPoint.BottomRight;
            }
            return true;
        }
        return false;
    }

    public Vector2 builtinChirperPosition
    {
        get
        {
            // Reads as Vector2.zero when no panel exists, and a write is then ignored.
            if (ChirpPanel.instance != null)
            {
                return ChirpPanel.instance.component.relativePosition;
            }
            else
            {
                return Vector2.zero;
            }
        }
        set
        {
            if (ChirpPanel.instance != null)
            {
                ChirpPanel.instance.component.relativePosition = value;
            }
        }
    }

    /// <summary>
    /// Runs on the simulation thread through AddAction; the array it yields is what the coroutine
    /// below reads as task.returnValue.
    /// </summary>
    IEnumerator<MessageBase[]> SimulationGetMessages()
    {
        yield return MessageManager.instance.GetRecentMessages();
    }

    IEnumerator SynchronizeMessagesCoroutine()
    {
        if (SimulationManager.exists && MessageManager.exists)
        {
            // If either manager is missing, the coroutine ends without notifying any extension.
            var task = SimulationManager.instance.AddAction(SimulationGetMessages());
            yield return task.WaitTaskCompleted(m_Container);
            // Messages already in the manager are handed over through the new-message path, so
            // extensions get them in the same way as fresh ones.
            foreach (MessageBase message in task.returnValue)
            {
                OnChirperExtensionsNewMessage(message);
            }
        }
    }

    public void SyncMessages()
    {
        m_Container.StartCoroutine(SynchronizeMessagesCoroutine());
    }


    IEnumerator SimulationDeleteMessage(IChirperMessage message)
    {
        MessageManager.instance.DeleteMessage(message);
        // Ends the action after one step, once the delete has run on the simulation thread.
        yield return 0;
    }

    public void DeleteMessage(IChirperMessage message)
    {
        // The deletion is only queued and runs later on the simulation thread; if either manager
        // is missing, nothing happens.
        if (SimulationManager.exists && MessageManager.exists)
        {
            SimulationManager.instance.AddAction(SimulationDeleteMessage(message));
        }
    }
}
