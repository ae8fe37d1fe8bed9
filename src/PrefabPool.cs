using System;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

public static class PrefabPool
{
}
