/*
 * Fills the group panel with a single default group named Disasters.
 */
using UnityEngine;
using ColossalFramework.UI;

public class DisastersGroupPanel : GeneratedGroupPanel
{
    protected override bool CustomRefreshPanel()
    {
        DefaultGroup("Disasters");
        return true;
    }
}
