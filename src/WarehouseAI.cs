using System;
using ColossalFramework;
using UnityEngine;

// A storage building for the materials of industry areas.
public class WarehouseAI : PlayerBuildingAI
{
}
