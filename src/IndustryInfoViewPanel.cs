/*
 * Drives the industry info view panel, whose tabstrip chooses which industry sub-mode the map
 * shows. Start finds child controls, subscribes to tab and visibility changes and places the
 * separate overview panel beside this one. A user tab click pushes the new sub-mode into
 * InfoManager. UpdatePanel then pulls the current sub-mode back into the tabstrip each frame and
 * gates two tabs behind progression milestones. Every path that changes the tab, plus locale
 * changes, ends by calling RefreshResourceType and AssignResourceIcons, which relabel the resource
 * name, swatch color and the three product icons for the selected tab.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class IndustryInfoViewPanel : InfoViewPanel
{
    private UISprite m_luxuryGoods;

    private UILabel m_resourceType;

    private UISprite m_resourceColor;

    /// <summary>
    /// Becomes true once UpdatePanel has run its one-time setup, which waits for loading to
    /// complete.
    /// </summary>
    private bool m_initialized;

    private UIButton m_oreTab;

    private UIButton m_oilTab;

    private UISprite m_rawResource;

    private UISprite m_refinedResource1;

    private UISprite m_refinedResource2;

    protected override void Start()
    {
        m_luxuryGoods = Find<UISprite>("LuxuryGoods");
        base.Start();
        m_oreTab = Find<UIButton>("Ore");
        m_oilTab = Find<UIButton>("Oil");
        m_resourceColor = Find<UISprite>("ResourceColor");
        m_resourceType = Find<UILabel>("ResourceType");
        m_Tabstrip.eventSelectedIndexChanged += OnTabstripIndexChanged;
        component.eventVisibilityChanged += OnVisChanged;
        var industryOverviewPanel = UIView.library.Get<IndustryOverviewPanel>("IndustryOverviewPanel");
        if (industryOverviewPanel != null)
        {
            // Puts the overview panel flush against this panel's right edge. If that runs past the
            // screen, it is moved left so its right edge meets the screen edge. For example, panel
            // x=100 and width 400 put it at x=500. With overview width 900 on a 1280 screen, 1400
            // > 1280, so x becomes 380.
            industryOverviewPanel.SetPosition(component.absolutePosition + new Vector3(component.size.x, 0f));
            if (industryOverviewPanel.component.absolutePosition.x + industryOverviewPanel.component.width >
                Screen.width)
            {
                var x = Screen.width - industryOverviewPanel.component.width;
                industryOverviewPanel.SetPosition(new Vector3(x, component.absolutePosition.y));
            }
        }
        m_rawResource = Find<UISprite>("RawResource");
        m_refinedResource1 = Find<UISprite>("RefinedResource1");
        m_refinedResource2 = Find<UISprite>("RefinedResource2");
        // The luxury goods tooltip does not depend on the tab, so it is set here and again only
        // when the locale changes.
        m_luxuryGoods.tooltip = WarehouseWorldInfoPanel.GenerateResourceDescription(
            TransferManager.TransferReason.LuxuryProducts,
            false);
        Find<UILabel>("ResourceTooltip").Hide();
    }

    public void OnOpenIndustryOverviewPanel()
    {
        UIView.library.Show<IndustryOverviewPanel>("IndustryOverviewPanel");
    }

    private void OnTabstripIndexChanged(UIComponent sender, int id)
    {
        if (InfoManager.exists)
        {
            // A tab index that differs from the pending sub-mode counts as a user choice, so the
            // tool is told to override the info mode. The index is cast straight to SubInfoMode,
            // so tab order must match that enum's order.
            if (id != (int)InfoManager.instance.NextSubMode)
            {
                ToolBase.OverrideInfoMode = true;
            }

            InfoManager.instance.SetCurrentMode(InfoManager.instance.NextMode, (InfoManager.SubInfoMode)id);
        }
        RefreshResourceType();
        AssignResourceIcons();
    }

    private void AssignResourceIcons()
    {
        // Tab indices 0 to 3 match the cases in ResourceLocaleID and ResourceColor. Any other
        // index leaves the icons as they are.
        switch (m_Tabstrip.selectedIndex)
        {
            case 0:
                RefreshResourceIcons(
                    TransferManager.TransferReason.Logs,
                    TransferManager.TransferReason.Paper,
                    TransferManager.TransferReason.PlanedTimber);
                return;
            case 1:
                RefreshResourceIcons(
                    TransferManager.TransferReason.Grain,
                    TransferManager.TransferReason.Flours,
                    TransferManager.TransferReason.AnimalProducts);
                return;
            case 2:
                RefreshResourceIcons(
                    TransferManager.TransferReason.Ore,
                    TransferManager.TransferReason.Metals,
                    TransferManager.TransferReason.Glass);
                return;
            case 3:
                RefreshResourceIcons(
                    TransferManager.TransferReason.Oil,
                    TransferManager.TransferReason.Petroleum,
                    TransferManager.TransferReason.Plastics);
                return;
            default:
                return;
        }
    }

    private void RefreshResourceIcons(
        TransferManager.TransferReason rawResource,
        TransferManager.TransferReason refinedResource1,
        TransferManager.TransferReason refinedResource2)
    {
        // Sets a sprite and a localized tooltip for each slot, so the icons stay in step with the
        // text.
        m_rawResource.spriteName = IndustryWorldInfoPanel.ResourceSpriteName(rawResource, false);
        m_rawResource.tooltip = WarehouseWorldInfoPanel.GenerateResourceDescription(rawResource, false);
        m_refinedResource1.spriteName =
            IndustryWorldInfoPanel.ResourceSpriteName(refinedResource1, false);
        m_refinedResource1.tooltip =
            WarehouseWorldInfoPanel.GenerateResourceDescription(refinedResource1, false);
        m_refinedResource2.spriteName =
            IndustryWorldInfoPanel.ResourceSpriteName(refinedResource2, false);
        m_refinedResource2.tooltip =
            WarehouseWorldInfoPanel.GenerateResourceDescription(refinedResource2, false);
    }

    private void OnVisChanged(UIComponent component, bool visible)
    {
        if (visible)
        {
            // Every time the panel is shown it resets to the first tab and loads that tab's icon
            // set directly. This is the same set AssignResourceIcons chooses for index 0.
            m_Tabstrip.selectedIndex = 0;
            RefreshResourceIcons(
                TransferManager.TransferReason.Logs,
                TransferManager.TransferReason.Paper,
                TransferManager.TransferReason.PlanedTimber);
        }
    }

    private void RefreshResourceType()
    {
        // An out-of-range tab gives an empty locale ID and a black swatch.
        m_resourceType.text = Locale.Get(ResourceLocaleID(m_Tabstrip.selectedIndex));
        m_resourceColor.color = ResourceColor(m_Tabstrip.selectedIndex);
    }

    private string ResourceLocaleID(int index)
    {
        switch (index)
        {
            case 0:
                return "INFO_RES_FOREST";
            case 1:
                return "INFO_RES_FERTILELAND";
            case 2:
                return "INFO_RES_ORE";
            case 3:
                return "INFO_RES_OIL";
            default:
                return string.Empty;
        }
    }

    private Color ResourceColor(int index)
    {
        // Each tab maps to a fixed slot in the natural resource color table, and the slots are not
        // in tab order.
        switch (index)
        {
            case 0:
                return NaturalResourceManager.instance.m_properties.m_resourceColors[4];
            case 1:
                return NaturalResourceManager.instance.m_properties.m_resourceColors[3];
            case 2:
                return NaturalResourceManager.instance.m_properties.m_resourceColors[0];
            case 3:
                return NaturalResourceManager.instance.m_properties.m_resourceColors[2];
            default:
                return Color.black;
        }
    }

    /// <summary>
    /// Subscribes while enabled and unsubscribes when disabled, so a disabled panel does not
    /// receive locale events.
    /// </summary>
    private void OnEnable()
    {
        LocaleManager.eventLocaleChanged += OnLocaleChanged;
    }

    private void OnDisable()
    {
        LocaleManager.eventLocaleChanged -= OnLocaleChanged;
    }

    private void OnLocaleChanged()
    {
        // Rebuilds every localized string this panel sets: the luxury tooltip, the resource name
        // and the per-tab icon tooltips.
        m_luxuryGoods.tooltip = WarehouseWorldInfoPanel.GenerateResourceDescription(
            TransferManager.TransferReason.LuxuryProducts,
            false);
        RefreshResourceType();
        AssignResourceIcons();
    }

    protected override void UpdatePanel()
    {
        // While a LoadingManager exists and loading is unfinished, the method returns before doing
        // anything, so the visible-state sync below waits too. With no LoadingManager, setup is
        // marked done without setting the legend colors.
        if (!m_initialized)
        {
            if (LoadingManager.exists)
            {
                if (LoadingManager.instance.m_loadingComplete)
                {
                    var uisprite = Find<UISprite>("ColorActive");
                    var uisprite2 = Find<UISprite>("ColorInactive");
                    if (InfoManager.exists)
                    {
                        uisprite.color =
                            InfoManager.instance.m_properties.m_modeProperties[16].m_activeColor;
                        uisprite2.color =
                            InfoManager.instance.m_properties.m_modeProperties[16].m_inactiveColor;
                    }
                    RefreshResourceType();
                }
                else
                {
                    return;
                }
            }
            m_initialized = true;
        }
        if (component.isVisible)
        {
            // The sub-mode can change outside this panel, so the tabstrip follows InfoManager. The
            // handler is detached while the index is set so that OnTabstripIndexChanged does not
            // write the mode back or set OverrideInfoMode. Because the handler is skipped, the
            // labels and icons are refreshed by hand.
            if (InfoManager.instance.CurrentSubMode != (InfoManager.SubInfoMode)m_Tabstrip.selectedIndex)
            {
                m_Tabstrip.eventSelectedIndexChanged -= OnTabstripIndexChanged;
                m_Tabstrip.selectedIndex = (int)InfoManager.instance.CurrentSubMode;
                m_Tabstrip.eventSelectedIndexChanged += OnTabstripIndexChanged;
                RefreshResourceType();
                AssignResourceIcons();
            }

            if (UnlockManager.exists)
            {
                var localizedProgress =
                    UnlockManager.instance.m_properties.m_progressionMilestones[3].GetLocalizedProgress();
                var localizedProgress2 =
                    UnlockManager.instance.m_properties.m_progressionMilestones[4].GetLocalizedProgress();
                // Each of the two tabs is enabled only once its milestone has passed. While it is
                // locked, the tooltip shows the milestone description, and it is cleared once
                // unlocked.
                m_oreTab.isEnabled = localizedProgress.m_passed;
                m_oilTab.isEnabled = localizedProgress2.m_passed;
                m_oreTab.tooltip = localizedProgress.m_passed ? string.Empty : localizedProgress.m_description;
                m_oilTab.tooltip = localizedProgress2.m_passed ? string.Empty : localizedProgress2.m_description;
            }
        }
    }
}
