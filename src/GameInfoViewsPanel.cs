/*
 * Builds the info-view button panel from an ordered list of info modes, skipping any mode the
 * InfoManager reports as unavailable, and keeps two index maps so the visible buttons have no
 * gaps. RefreshPanel fills those maps and sizes the root container. OnButtonClicked maps a button
 * index back to a mode, leaves the transport tool (and the net tool while tunnels show), then sets
 * the InfoManager mode. ShowSelectedIndex does the reverse lookup so the highlighted button
 * follows the manager's next mode. The maps hold meaningful entries only after RefreshPanel has
 * run.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;

public class GameInfoViewsPanel : InfoViewsPanel
{
    /// <summary>
    /// The order of this list defines the resource indexes that both maps use.
    /// </summary>
    private static readonly PositionData<InfoManager.InfoMode>[] kResources = Utils.GetOrderedEnumData<InfoManager.InfoMode>("Game");

    private InfoManager.InfoMode m_cachedMode;
    /// <summary>
    /// Starts at the position of None and is kept until NextMode first differs from m_cachedMode.
    /// </summary>
    private int m_cachedIndex = Utils.GetEnumIndexByValue<InfoManager.InfoMode>(InfoManager.InfoMode.None, "Game");
    /// <summary>
    /// Both maps are sized to the full list, but only the first buttonidx entries of this one are
    /// written, and entries of the other for skipped modes keep whatever value they held.
    /// </summary>
    private int[] m_buttonToResource = new int[kResources.Length];
    private int[] m_resourceToButton = new int[kResources.Length];

    public UIComponent m_RootContainer;

    /// <summary>
    /// Treats every mode as hidden when no InfoManager exists, so no buttons spawn then.
    /// </summary>
    public bool IgnoreInfoView(InfoManager.InfoMode mode)
    {
        if (Singleton<InfoManager>.exists)
        {
            return !Singleton<InfoManager>.instance.IsInfoModeAvailable(mode);
        }
        return true;
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();

        var button = default(UIButton);
        var buttonidx = 0;

        for (int i = 0; i < kResources.Length; ++i)
        {
            if (IgnoreInfoView(kResources[i].enumValue))
            {
                continue;
            }

            // buttonidx counts only shown buttons, so with list entries 0 and 2 shown and 1
            // hidden, button 1 maps to resource 2.
            button = SpawnButtonEntry(kResources[i].enumName, "InfoIcon", "INFOVIEWS", buttonidx, ToolsModifierControl.IsUnlocked(kResources[i].enumValue));

            m_buttonToResource[buttonidx] = i;
            m_resourceToButton[i] = buttonidx;

            buttonidx++;
        }

        // Resize layout panel
        if (button != null)
        {
            UIPanel layout = (UIPanel)m_ChildContainer;
            // Buttons sit two per row, so with 5 buttons of height 40 and padding 4 the height is
            // ceil(2.5)=3 rows times 44, plus 4, which is 136.
            m_RootContainer.height = Mathf.CeilToInt(((float)buttonidx) / 2) * (button.height + layout.autoLayoutPadding.top) + layout.autoLayoutPadding.top;
        }
    }

    protected override void OnButtonClicked(int index)
    {
        // Out-of-range values such as -1 pass through unchanged and fall into the None branch
        // below.
        if (index >= 0 && index < m_buttonToResource.Length)
        {
            index = m_buttonToResource[index];
        }

        if (ToolsModifierControl.GetCurrentTool<TransportTool>() != null)
        {
            ToolsModifierControl.SetTool<DefaultTool>();
            CloseToolbar();
        }
        else if (ToolsModifierControl.GetCurrentTool<NetTool>() != null && !ToolBase.OverrideInfoMode)
        {
            if (Singleton<TransportManager>.instance.TunnelsVisible || Singleton<TransportManager>.instance.TunnelsVisibleInfo)
            {
                ToolsModifierControl.SetTool<DefaultTool>();
                CloseToolbar();
            }
        }
        if (index >= 0 && index < kResources.Length)
        {
            BuildingTool currentTool = ToolsModifierControl.GetCurrentTool<BuildingTool>();
            if (currentTool != null && currentTool.m_relocate != 0)
            {
                currentTool.CancelRelocate();
            }
            ToolBase.OverrideInfoMode = true;
            WorldInfoPanel.HideAllWorldInfoPanels();
            if (Singleton<InfoManager>.exists)
            {
                Singleton<InfoManager>.instance.SetCurrentMode(kResources[index].enumValue, InfoManager.SubInfoMode.Default);
                Singleton<GuideManager>.instance.InfoViewUsed();
            }
        }
        else
        {
            // Any index outside the list clears the info view by setting None.
            ToolBase.OverrideInfoMode = true;
            if (Singleton<InfoManager>.exists)
            {
                Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
                Singleton<GuideManager>.instance.InfoViewUsed();
            }
        }
    }

    protected override void ShowSelectedIndex()
    {
        if (Singleton<InfoManager>.exists)
        {
            if (Singleton<InfoManager>.instance.NextMode != m_cachedMode)
            {
                m_cachedMode = Singleton<InfoManager>.instance.NextMode;
                m_cachedIndex = Utils.GetEnumIndexByValue<InfoManager.InfoMode>(m_cachedMode, "Game");
            }

            int index = m_cachedIndex;
            // A negative cached index skips the map and reaches SelectByIndex as is.
            if (index >= 0 && index < m_resourceToButton.Length)
            {
                index = m_resourceToButton[index];
            }

            if (index != selectedIndex)
            {
                SelectByIndex(index, false);
            }
        }
        base.ShowSelectedIndex();
    }
}
