using System;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

public class RadioContentInfo : PrefabInfo
{
}
