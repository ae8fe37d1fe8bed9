using System;
using ColossalFramework;
using UnityEngine;

// An industry building that turns raw materials into goods.
public class ProcessingFacilityAI : IndustryBuildingAI
{
}
