/*
 * Fills the service person info panel on each binding update: for a non-zero citizen instance
 * target it shows the default instance name as the type and the status text from that instance's
 * citizen AI.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.UI;
using ColossalFramework.Plugins;
using UnityEngine;

public sealed class ServicePersonWorldInfoPanel : LivingCreatureWorldInfoPanel
{
    private UILabel m_Type;
    private UILabel m_Status;

    protected override void Start()
    {
        base.Start();
        m_Type = Find<UILabel>("Type");
        m_Status = Find<UILabel>("Status");
    }

    protected override void UpdateBindings()
    {
        base.UpdateBindings();
        if (Singleton<CitizenManager>.exists)
        {
            var cim = CitizenManager.instance;
            if (m_InstanceID.Type == InstanceType.CitizenInstance && m_InstanceID.CitizenInstance != 0)
            {
                ushort citizen = m_InstanceID.CitizenInstance;
                m_Type.text = Singleton<CitizenManager>.instance.GetDefaultInstanceName(citizen);
                InstanceID instanceID3;
                CitizenInfo info = cim.m_instances.m_buffer[(int)citizen].Info;
                // The status call also reports a target instance through its out parameter, which
                // this panel does not show.
                m_Status.text = info.m_citizenAI.GetLocalizedStatus(citizen, ref cim.m_instances.m_buffer[(int)citizen], out instanceID3);
            }
        }
    }
}
