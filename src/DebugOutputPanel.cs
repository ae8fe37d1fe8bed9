/*
 * Shows plugin messages as a scrollable list of icon-and-text entries in a panel that a saved key
 * toggles. The static AddMessage looks up the panel instance in UIView.library. While no panel is
 * registered, messages wait in a shared static queue that Update replays once the panel exists.
 * Errors and warnings also bring the panel into view before they are added.
 */
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using System.Collections.Generic;
using UnityEngine;

public class DebugOutputPanel : UICustomControl
{
    struct Message
    {
        public PluginManager.MessageType type;
        public string message;
    }

    private static readonly string kDebugEntryTemplate = "DebugEntryTemplate";
    /// <summary>
    /// Static, so messages raised before any panel exists are kept across instances. The queue is
    /// emptied in Update once the panel is registered.
    /// </summary>
    private static List<Message> sPendingMessages = new List<Message>();
    private SavedInputKey m_DebugOuput = new SavedInputKey(Settings.debugOuput, Settings.inputSettingsFile, DefaultSettings.debugOuput, true);
    private UIScrollablePanel m_Container;
    private bool isShuttingDown;

    private void OnApplicationQuit() => isShuttingDown = true;

    private void Awake() => m_Container = Find<UIScrollablePanel>("Container");

    private void OnEnable() => component.eventSizeChanged += OnResizePanel;

    private void OnDisable() => component.eventSizeChanged -= OnResizePanel;

    /// <summary>
    /// Entries wrap their text to the panel width, so a size change alters each entry's height.
    /// Refitting each one matches its height to the new wrap.
    /// </summary>
    private void OnResizePanel(UIComponent c, Vector2 s)
    {
        for (var i = 0; i < m_Container.components.Count; ++i)
        {
            m_Container.components[i].FitChildrenVertically();
        }
    }

    private void Update()
    {
        if (m_DebugOuput.IsKeyUp())
        {
            if (component.isVisible)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        // The queue is flushed only after the library knows the panel; until then, messages keep
        // waiting.
        if (UIView.library != null && UIView.library.Get("DebugOutputPanel") != null) 
        {
            if (sPendingMessages.Count > 0)
                SyncMessages();
            sPendingMessages.Clear();
        }
    }
    /// <summary>
    /// Replays each queued message with syncing set, so a failed lookup does not append to the list
    /// this loop is walking.
    /// </summary>
    private void SyncMessages()
    {
        for (int i = 0; i < sPendingMessages.Count; i++)
        {
            AddMessage(sPendingMessages[i].type, sPendingMessages[i].message, true);
        }
        sPendingMessages.Clear();
    }
    public static void Show()
    {
        if (UIView.library != null) 
        {
            var comp = UIView.library.Show("DebugOutputPanel");
            // Under a modal dialog the panel is placed one step above the modal effect layer so it
            // stays visible above the dimmed background.
            if (comp != null && UIView.HasModalInput()) 
            {
                comp.zOrder = comp.GetUIView().panelsLibraryModalEffect.zOrder + 1;
            }
        }
    }
    public static void Hide() => UIView.library.Hide("DebugOutputPanel");

    /// <summary>
    /// External callers always pass syncing false, so a message that finds no panel is queued
    /// rather than dropped.
    /// </summary>
    public static void AddMessage(PluginManager.MessageType type, string message)
        => AddMessage(type, message, false);

    private static void AddMessage(PluginManager.MessageType type, string message, bool syncing)
    {
        if (type == PluginManager.MessageType.Error || type == PluginManager.MessageType.Warning)
        {
            // Errors and warnings force the panel open first, so they are seen even when it was
            // hidden.
            Show();
            var panel = UIView.library != null ? UIView.library.Get<DebugOutputPanel>("DebugOutputPanel") : null;
            if (panel != null)
                panel.AddMessageInternal(type, message);
            else if (!syncing) 
                sPendingMessages.Add(new Message() { type = type, message = message });
            
        }
        else
        {
            var panel = UIView.library != null ? UIView.library.Get<DebugOutputPanel>("DebugOutputPanel") : null;
            if (panel != null)
                panel.AddMessageInternal(type, message);
            else if (!syncing) 
                sPendingMessages.Add(new Message() { type = type, message = message });
        }
    }

    private void AddMessageInternal(PluginManager.MessageType type, string message)
    {
        if (!isShuttingDown)
        {
            var comp = m_Container.AttachUIComponent(UITemplateManager.GetAsGameObject(kDebugEntryTemplate));
            // Error gets IconError, Warning gets IconWarning, and every other type gets
            // IconMessage.
            comp.Find<UISprite>("Image").spriteName = (type == PluginManager.MessageType.Error ? "IconError" : (type == PluginManager.MessageType.Warning ? "IconWarning" : "IconMessage"));
            comp.Find<UILabel>("Message").text = message;
            // Height is fitted to the wrapped text before scrolling, so the scroll reaches the
            // real end of the new entry.
            comp.FitChildrenVertically();
            m_Container.ScrollToBottom();
        }
    }

    public void OnClear()
    {
        UITemplateManager.ClearInstances(kDebugEntryTemplate);
    }

    public void OnClose()
    {
        Hide();
    }
}
