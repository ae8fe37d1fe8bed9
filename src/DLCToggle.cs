/*
 * On start, if the DLC with the id in m_DLC_AppID is owned, shows or hides this component per
 * m_Show; otherwise its visibility is left unchanged.
 */
using System;
using UnityEngine;
using ColossalFramework.UI;

public class DLCToggle : UICustomControl
{
    public int m_DLC_AppID;
    public Action m_Show;

    public enum Action
    {
        Show,
        Hide
    }

    private void Start()
    {
        if (SteamHelper.IsDLCOwned((SteamHelper.DLC)m_DLC_AppID))
        {
            base.component.isVisible = (m_Show == Action.Show);
        }
    }
}
