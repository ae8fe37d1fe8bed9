using System;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using UnityEngine;

public class ColorCorrectionMetaData : MetaData
{
}
