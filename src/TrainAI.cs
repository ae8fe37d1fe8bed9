using System;
using ColossalFramework;
using UnityEngine;

// A train engine or wagon on tracks.
public class TrainAI : VehicleAI
{
}
