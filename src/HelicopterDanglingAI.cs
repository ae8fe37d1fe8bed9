using System;
using ColossalFramework;
using UnityEngine;

// Something hanging from a helicopter on a rope (a bucket, a load).
public class HelicopterDanglingAI : VehicleAI
{
}
