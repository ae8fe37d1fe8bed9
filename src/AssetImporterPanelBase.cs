/// <summary>
/// Importer panels share an owning wizard and report z-order as index.
/// </summary>
public abstract class AssetImporterPanelBase : ToolsModifierControl
{
	protected AssetImporterPanelBase()
	{
	}

	internal AssetImporterWizard owner{ get; set; }

	public int index {
		get {
			return base.component.zOrder;
		}
	}

}
