/*
 * Lists every tree asset in the forest scroll panel and, on a click, selects the tree tool with
 * that tree and shows the brush options. Start must find the brush panel under the options bar
 * before clicks or OnHideOptionBars can toggle it; both null-check it.
 */
using ColossalFramework.Globalization;
using ColossalFramework.DataBinding;
using ColossalFramework.UI;

/// <summary>
/// Custom class
/// </summary>
public sealed class ForestPanel : GeneratedScrollPanel
{
    /// <summary>
    /// Stays null if the options bar or its "BrushPanel" child is missing.
    /// </summary>
    private UIPanel m_OptionsBrushPanel;

    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.Beautification;
        }
    }

    protected override void OnHideOptionBars()
    {
        if (m_OptionsBrushPanel != null)
        {
            m_OptionsBrushPanel.Hide();
        }
    }

    protected override void Start()
    {
        if (m_OptionsBar != null && m_OptionsBrushPanel == null)
        {
            m_OptionsBrushPanel = m_OptionsBar.Find<UIPanel>("BrushPanel");
        }

        base.Start();
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();

        // Trees only, ordered by ItemsGenericSort.
        PopulateAssets(AssetFilter.Tree, ItemsGenericSort, true);
    }

    /// <summary>
    /// Buttons whose user data is not a TreeInfo are ignored. The brush panel is shown only after
    /// the tree tool is obtained.
    /// </summary>
    protected override void OnButtonClicked(UIComponent comp)
    {
        object objectUserData = comp.objectUserData;
        TreeInfo treeInfo = objectUserData as TreeInfo;
        if (treeInfo != null)
        {
            TreeTool treeTool = ToolsModifierControl.SetTool<TreeTool>();
            if (treeTool != null)
            {
                if (m_OptionsBrushPanel != null)
                {
                    m_OptionsBrushPanel.Show();
                }

                treeTool.m_prefab = treeInfo;
            }
        }
    }
}
