/*
 * Declares two group panels that override only serviceName, returning the fixed strings "Wonders"
 * and "Zoning". All other behaviour comes from GeneratedGroupPanel.
 */
using System.Xml.Serialization;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Steamworks;



public class WondersGroupPanel : GeneratedGroupPanel
{
	public override string serviceName
	{
		get
		{
			return "Wonders";
		}
	}
}



public class ZoningGroupPanel : GeneratedGroupPanel
{
	public override string serviceName
	{
		get
		{
			return "Zoning";
		}
	}
}
