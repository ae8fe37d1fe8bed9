/*
 * Shows one button per terrain surface type, in the order given by kSurfaces. A click activates
 * the surface tool with the matching surface.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public sealed class SurfacePanel : GeneratedScrollPanel
{
	private static readonly PositionData<TerrainModify.Surface>[] kSurfaces = Utils.GetOrderedEnumData<TerrainModify.Surface>();

	protected override void OnButtonClicked(UIComponent comp)
	{
		SurfaceTool surfaceTool = ToolsModifierControl.SetTool<SurfaceTool>();
		if (surfaceTool != null)
		{
			// The button's zOrder serves as the index into kSurfaces, so this relies on
			// RefreshPanel creating button i for kSurfaces[i].
			surfaceTool.m_surface = kSurfaces[comp.zOrder].enumValue;
		}
	}

	private UIButton SpawnEntry(string name, int index)
	{
		// The button sprite is "Surface" followed by the enum name, and the tooltip marks the
		// entry as not locked.
		string tooltip = TooltipHelper.Format("title", Locale.Get("SURFACE_TITLE", name), "sprite", name, "text", Locale.Get("SURFACE_DESC", name), "locked", false.ToString());

		return CreateButton(name, tooltip, "Surface" + name, index, tooltipBox);
	}

	public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.None;
        }
    }

    public override UIVerticalAlignment buttonsAlignment
    {
        get
        {
            return UIVerticalAlignment.Bottom;
        }
    }

    public override void RefreshPanel()
	{
		base.RefreshPanel();

		for(int i = 0; i < kSurfaces.Length; i++)
		{
			SpawnEntry(kSurfaces[i].enumName, i);
		}
	}
}
