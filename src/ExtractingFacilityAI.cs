using System;
using ColossalFramework;
using UnityEngine;

// An industry building that extracts a raw material from the ground.
public class ExtractingFacilityAI : IndustryBuildingAI
{
}
