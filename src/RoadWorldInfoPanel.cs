/*
 * Shows and edits a selected road segment in an info panel. Setting a target fills the name field
 * and shows a priority-road checkbox only for segments carrying cars or trams. It also shows a
 * readable type title, found by trying altered forms of the prefab's game object name under the
 * NET_TITLE locale key. Renames and priority changes are queued on the simulation manager by
 * coroutines that wait for the task; a rename then rereads the name so the field shows what was
 * stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public sealed class RoadWorldInfoPanel : WorldInfoPanel
{
    private UITextField m_NameField;
    private UICheckBox m_PriorityRoad;
    private UISprite m_Sprite;
    private UILabel m_NetType;

    /// <summary>
    /// Finds the child controls by name and hooks the submit and check events; OnSetTarget and the
    /// coroutines below read these fields.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        m_NameField = Find<UITextField>("RoadName");
        m_NameField.eventTextSubmitted += OnRename;
        m_PriorityRoad = Find<UICheckBox>("PriorityRoadCheckbox");
        m_PriorityRoad.eventCheckChanged += OnPriorityChanged;
		
        m_Sprite = Find<UISprite>("Sprite");
        m_NetType = Find<UILabel>("NetType");
    }

    protected override void OnSetTarget()
    {
        m_NameField.text = GetName();

        // Segment id 0 counts as no segment; for other targets the priority, routes and type
        // controls keep whatever state they last had.
        if (m_InstanceID.Type == InstanceType.NetSegment && m_InstanceID.NetSegment != 0)
        {
            m_PriorityRoad.isVisible = NetManager.instance.m_segments.m_buffer[(int)m_InstanceID.NetSegment].Info.m_vehicleTypes.IsFlagSet(VehicleInfo.VehicleType.Car) || NetManager.instance.m_segments.m_buffer[(int)m_InstanceID.NetSegment].Info.m_vehicleTypes.IsFlagSet(VehicleInfo.VehicleType.Tram);
            if (m_PriorityRoad.isVisible)
            {
                bool canToggle;
                // canToggle comes back with the current state and decides whether the player may
                // change the box.
                m_PriorityRoad.isChecked = NetManager.instance.IsPriorityRoad(m_InstanceID.NetSegment, out canToggle);
                m_PriorityRoad.isEnabled = canToggle;
            }

            // Routes are offered when the segment's prefab carries any vehicle type or has
            // pedestrian lanes; the sprite follows the same rule.
            bool showRoutesButton = NetManager.instance.m_segments.m_buffer[(int)m_InstanceID.NetSegment].Info.m_vehicleTypes != VehicleInfo.VehicleType.None || NetManager.instance.m_segments.m_buffer[(int)m_InstanceID.NetSegment].Info.m_hasPedestrianLanes;
            m_ShowHideRoutesButton.isVisible = showRoutesButton;
            m_Sprite.isVisible = showRoutesButton;
            m_NetType.text = GetNetTypeName(NetManager.instance.m_segments.m_buffer[(int)m_InstanceID.NetSegment].Info.gameObject.name);
        }
        base.OnSetTarget();
    }

    /// <summary>
    /// Returns the first altered form of the name that has a NET_TITLE entry, trying the more
    /// specific forms first, and falls back to the raw name.
    /// </summary>
    private string GetNetTypeName(string gameObjectName)
    {
        if (Locale.Exists("NET_TITLE", gameObjectName))
        {
            return Locale.Get("NET_TITLE", gameObjectName);
        }
        string text = string.Empty;
        // First try drops the last space-separated word, e.g. "Basic Road Elevated" becomes "Basic
        // Road".
        int num = gameObjectName.LastIndexOf(' ');
        if (num != -1)
        {
            text = gameObjectName.Substring(0, num);
            if (Locale.Exists("NET_TITLE", text))
            {
                return Locale.Get("NET_TITLE", text);
            }
        }
        // Next try cuts before the last uppercase letter, e.g. "Basic RoadDecoration" stops at
        // index 10 and gives "Basic Road"; with no uppercase letter the scan stops at 0 and the
        // cut is empty.
        num = gameObjectName.Length - 1;
        while (!char.IsUpper(gameObjectName[num]) && num > 0)
        {
            num--;
        }
        text = gameObjectName.Substring(0, num);
        if (Locale.Exists("NET_TITLE", text))
        {
            return Locale.Get("NET_TITLE", text);
        }
        // The following tries each work on the original name, not on earlier attempts: they remove
        // one variant word or swap a pedestrian variant for its Pavement form.
        text = gameObjectName.Replace(" Elevated", string.Empty);
        if (Locale.Exists("NET_TITLE", text))
        {
            return Locale.Get("NET_TITLE", text);
        }
        text = gameObjectName.Replace(" Tunnel", string.Empty);
        if (Locale.Exists("NET_TITLE", text))
        {
            return Locale.Get("NET_TITLE", text);
        }
        text = gameObjectName.Replace(" Slope", string.Empty);
        if (Locale.Exists("NET_TITLE", text))
        {
            return Locale.Get("NET_TITLE", text);
        }
        text = gameObjectName.Replace("Pedestrian Elevated Bicycle", "Pedestrian Pavement Bicycle");
        if (Locale.Exists("NET_TITLE", text))
        {
            return Locale.Get("NET_TITLE", text);
        }
        text = gameObjectName.Replace("Pedestrian Slope Bicycle", "Pedestrian Pavement Bicycle");
        if (Locale.Exists("NET_TITLE", text))
        {
            return Locale.Get("NET_TITLE", text);
        }
        text = gameObjectName.Replace("Pedestrian Slope", "Pedestrian Pavement");
        if (Locale.Exists("NET_TITLE", text))
        {
            return Locale.Get("NET_TITLE", text);
        }
        text = gameObjectName.Replace("Pedestrian Elevated", "Pedestrian Pavement");
        if (Locale.Exists("NET_TITLE", text))
        {
            return Locale.Get("NET_TITLE", text);
        }
        // Last resort tries every prefix from length Length-2 down to 1, longest first, so the
        // most specific existing title wins.
        num = gameObjectName.Length - 2;
        while (num > 0)
        {
            text = gameObjectName.Substring(0, num);
            if (Locale.Exists("NET_TITLE", text))
            {
                return Locale.Get("NET_TITLE", text);
            }
            num--;
        }
        return gameObjectName;
    }

    protected override void UpdateBindings()
    {
        base.UpdateBindings();
    }

    public void OnShowRoutesButton()
    {
        if (isRoutesViewOn)
        {
            Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
        }
        else
        {
            Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.TrafficRoutes, InfoManager.SubInfoMode.Default);
        }
    }

    private void OnRename(UIComponent comp, string text)
    {
        // The work runs in a coroutine so the panel can wait for the simulation task before
        // rereading the name.
        StartCoroutine(SetName(text));
    }

    private void OnPriorityChanged(UIComponent comp, bool isChecked)
    {
        StartCoroutine(SetPriority(isChecked));
    }

    IEnumerator SetPriority(bool isPriorityRoad)
    {
        // No action is queued when the state cannot be toggled or already matches, e.g. checking a
        // road that is already a priority road does nothing.
        if (SimulationManager.exists && m_InstanceID.Type == InstanceType.NetSegment && m_InstanceID.NetSegment != 0)
        {
            bool canToggle;
            bool wasPriorityRoad = NetManager.instance.IsPriorityRoad(m_InstanceID.NetSegment, out canToggle);
            if (canToggle && wasPriorityRoad != isPriorityRoad)
            {
                // SetPriorityRoad runs as a simulation action, and the coroutine yields until that
                // task completes.
                AsyncTask<bool> task = SimulationManager.instance.AddAction<bool>(NetManager.instance.SetPriorityRoad(m_InstanceID.NetSegment, isPriorityRoad));
                yield return task.WaitTaskCompleted(this);
            }
        }
        yield break;
    }
    IEnumerator SetName(string newName)
    {
        if (SimulationManager.exists)
        {
            if (m_InstanceID.Type == InstanceType.NetSegment && m_InstanceID.NetSegment != 0)
            {
                AsyncTask<bool> task = SimulationManager.instance.AddAction<bool>(NetManager.instance.SetSegmentName(m_InstanceID.NetSegment, newName));
                yield return task.WaitTaskCompleted(this);
            }
            // Reread after the task so the field shows the stored name; this also restores the
            // shown text when the target is not a segment.
            m_NameField.text = GetName();
        }
        yield break;
    }

    /// <summary>
    /// Returns the segment's custom name or, when that is null or empty, its type title; returns an
    /// empty string when the target is not a non-zero segment.
    /// </summary>
    string GetName()
    {
        string text = string.Empty;
        if (m_InstanceID.Type == InstanceType.NetSegment && m_InstanceID.NetSegment != 0)
        {
            text = NetManager.instance.GetSegmentName(m_InstanceID.NetSegment);
            if (string.IsNullOrEmpty(text))
            {
                text = GetNetTypeName(NetManager.instance.m_segments.m_buffer[(int)m_InstanceID.NetSegment].Info.gameObject.name);
            }
        }
        return text;
    }
    
    public void OnAdjustRoadButton()
    {
        Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.TrafficRoutes, InfoManager.SubInfoMode.WindPower);
        Hide();
    }
}
