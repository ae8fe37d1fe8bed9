/*
 * Gives true only when the owned-DLC mask shares a bit with m_DLC; a zero m_DLC gives false.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class WhatsNewPanelSlide : UICustomControl
{
    public SteamHelper.DLC_BitMask m_DLC;
    public bool shouldShow
    {
        get
        {
            bool DLCAvailable = (SteamHelper.GetOwnedDLCMask() & m_DLC) != 0;
            return DLCAvailable;
        }
    }
}
