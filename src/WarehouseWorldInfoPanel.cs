using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

// The info panel of a storage building of an industry area.
public class WarehouseWorldInfoPanel : BuildingWorldInfoPanel
{
	// The resource's name and what it is; for a warehouse also what storing it does.
	public static string GenerateResourceDescription(TransferManager.TransferReason resource, bool isForWarehousePanel)
	{
		string name = resource.ToString();
		string text = Locale.Get("WAREHOUSEPANEL_RESOURCE", name) + Environment.NewLine + Locale.Get("RESOURCEDESCRIPTION", name);
		if (isForWarehousePanel)
		{
			text = text + Environment.NewLine + Locale.Get("WAREHOUSEPANEL_STORAGEDESCRIPTION", name);
		}
		return text;
	}
}
