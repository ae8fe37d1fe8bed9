using System;
using ColossalFramework;
using UnityEngine;

// A helper building of an industry area (a workers' barracks and the like).
public class AuxiliaryBuildingAI : PlayerBuildingAI
{
}
