using System;
using ColossalFramework;
using UnityEngine;

// A road vehicle.
public class CarAI : VehicleAI
{
}
