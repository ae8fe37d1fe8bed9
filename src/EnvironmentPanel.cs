/*
 * Fills the environment scroll panel and turns a button click into the matching placement tool.
 * RefreshPanel lists decorative resources first, but only in the "EnvironmentGeneral" category.
 * After them come Beautification buildings, nets and props, ordered by ItemsSort. OnButtonClicked
 * picks one of four tools from the clicked button. It shows the brush options for resources and
 * props and hides them for buildings and nets. It shows the curved-props options only for nets.
 * Start has to locate the brush panel before any click can toggle it, and each use of it is
 * null-checked.
 */
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System;
using UnityEngine;

public sealed class EnvironmentPanel : GeneratedScrollPanel
{
    /// <summary>
    /// Resource entries ordered by Utils.GetOrderedEnumData for "Decorative". Position i in this
    /// array becomes the button index passed to SpawnEntry.
    /// </summary>
    private static readonly PositionData<NaturalResourceManager.Resource>[] kResources = Utils.GetOrderedEnumData<NaturalResourceManager.Resource>("Decorative");
    /// <summary>
    /// Found once in Start under the options bar. It stays null if the options bar or its
    /// "BrushPanel" child is missing.
    /// </summary>
    private UIPanel m_OptionsBrushPanel;


    public override ItemClass.Service service => ItemClass.Service.None;

    /// <summary>
    /// All three overloads accept only Beautification assets, while the panel itself reports no
    /// service.
    /// </summary>
    protected override bool IsServiceValid(BuildingInfo info) => info.GetService() == ItemClass.Service.Beautification;

    protected override bool IsServiceValid(NetInfo info) => info.GetService() == ItemClass.Service.Beautification;

    protected override bool IsServiceValid(PropInfo info) => info.GetService() == ItemClass.Service.Beautification;


    /// <summary>
    /// Hides both optional bars, so switching away leaves neither the brush nor the curved-props
    /// options showing.
    /// </summary>
    protected override void OnHideOptionBars()
    {
        if (m_OptionsBrushPanel != null)
        {
            m_OptionsBrushPanel.Hide();
        }

        HideCurvedPropsOptionPanel();
    }


    /// <summary>
    /// The lookup runs before base.Start and only when m_OptionsBrushPanel is still unset.
    /// </summary>
    protected override void Start()
    {
        if (m_OptionsBar != null && m_OptionsBrushPanel == null)
        {
            m_OptionsBrushPanel = m_OptionsBar.Find<UIPanel>("BrushPanel");
        }
        base.Start();
    }

    /// <summary>
    /// Compares on successive tie-breakers: custom-content flag, then UI priority, service,
    /// sub-service, class level and name. False sorts before true, so built-in assets come ahead of
    /// custom ones. For example, two built-in props with priorities 1 and 3 are ordered by priority
    /// alone, and the later keys are never reached.
    /// </summary>
    private int ItemsSort(PrefabInfo a, PrefabInfo b)
    {
        int num = a.m_isCustomContent.CompareTo(b.m_isCustomContent);
        if (num == 0)
        {
            num = a.m_UIPriority.CompareTo(b.m_UIPriority);
        }
        if (num == 0)
        {
            num = a.GetService().CompareTo(b.GetService());
        }
        if (num == 0)
        {
            num = a.GetSubService().CompareTo(b.GetSubService());
        }
        if (num == 0)
        {
            num = a.GetClassLevel().CompareTo(b.GetClassLevel());
        }
        if (num == 0)
        {
            num = a.name.CompareTo(b.name);
        }
        return num;
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();

        // Resource buttons are spawned before PopulateAssets, with indexes taken from their array
        // positions.
        if (this.category == "EnvironmentGeneral")
        {
            for (int i = 0; i < kResources.Length; i++)
            {
                SpawnEntry(kResources[i].enumName, i);
            }
        }

        PopulateAssets(AssetFilter.Building | AssetFilter.Net | AssetFilter.Prop, ItemsSort, false);

        // DLC badges are refreshed only when the tool controller's mode includes the MapEditor
        // availability flag.
        if ((ToolsModifierControl.toolController.m_mode & ItemClass.Availability.MapEditor) != ItemClass.Availability.None)
        {
            RefreshDLCBadges();
        }
    }

    protected override void OnButtonClicked(UIComponent comp)
    {
        int num = comp.zOrder;

        // In "EnvironmentGeneral", the button with zOrder 0 is treated as a resource button rather
        // than an asset button.
        if (num == 0 && this.category == "EnvironmentGeneral")
        {
            ResourceTool resourceTool = ToolsModifierControl.SetTool<ResourceTool>();
            if (resourceTool != null)
            {
                if (m_OptionsBrushPanel != null)
                {
                    m_OptionsBrushPanel.Show();
                }

                HideCurvedPropsOptionPanel();

                // num is 0 in this branch, so the first ordered resource is assigned.
                resourceTool.m_resource = kResources[num].enumValue;
            }
        }
        else
        {
            // The button's user data is tried as a building, then a prop, then a net; any other
            // type does nothing.
            object objectUserData = comp.objectUserData;
            BuildingInfo buildingInfo = objectUserData as BuildingInfo;
            PropInfo propInfo = objectUserData as PropInfo;
            NetInfo netInfo = objectUserData as NetInfo;

            if (buildingInfo != null)
            {
                BuildingTool buildingTool = ToolsModifierControl.SetTool<BuildingTool>();
                if (buildingTool != null)
                {
                    if (m_OptionsBrushPanel != null)
                    {
                        m_OptionsBrushPanel.Hide();
                    }

                    HideCurvedPropsOptionPanel();

                    buildingTool.m_prefab = buildingInfo;
                    buildingTool.m_relocate = (ushort)0;
                }
            }
            else if (propInfo != null)
            {
                PropTool propTool = ToolsModifierControl.SetTool<PropTool>();
                if (propTool != null)
                {
                    if (m_OptionsBrushPanel != null)
                    {
                        m_OptionsBrushPanel.Show();
                    }

                    HideCurvedPropsOptionPanel();

                    propTool.m_prefab = propInfo;
                }
            }
            else if (netInfo != null)
            {
                NetTool netTool = ToolsModifierControl.SetTool<NetTool>();
                if (netTool != null)
                {
                    if (m_OptionsBrushPanel != null)
                    {
                        m_OptionsBrushPanel.Hide();
                    }

                    // Only the net tool shows the curved-props options; the other tools hide them.
                    ShowCurvedPropsOptionPanel();

                    netTool.Prefab = netInfo;
                }
            }
        }
    }

    /// <summary>
    /// The tooltip is a flat list of key/value pairs. Title and description are localised from the
    /// resource name. The button sprite name is "Resource" followed by that name, so name X gives
    /// sprite "ResourceX".
    /// </summary>
    private UIButton SpawnEntry(string name, int index)
    {
        string tooltip = TooltipHelper.Format(new string[]
        {
            "title",
            Locale.Get("ENVIRONMENT_TITLE", name),
            "sprite",
            name,
            "text",
            Locale.Get("ENVIRONMENT_DESC", name)
        });
        return CreateButton(name, tooltip, "Resource" + name, index, tooltipBox);
    }
}
