using System;
using ColossalFramework;
using UnityEngine;

// A tram running on tracks in roads.
public class TramAI : VehicleAI
{
}
