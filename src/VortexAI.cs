using System;
using ColossalFramework;
using UnityEngine;

// The funnel of a tornado, moving over the map as a vehicle.
public class VortexAI : VehicleAI
{
}
