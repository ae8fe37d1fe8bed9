using System;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

public struct EventData
{
}
