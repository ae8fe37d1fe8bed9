using System;
using ColossalFramework;
using UnityEngine;

// A bicycle, ridden by a citizen.
public class BicycleAI : VehicleAI
{
}
