using System;
using ColossalFramework;
using UnityEngine;

// A helicopter.
public class HelicopterAI : VehicleAI
{
}
