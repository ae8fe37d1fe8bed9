using System;
using ColossalFramework.Packaging;
using UnityEngine;

// A colour correction lookup table asset.
public class ColorCorrectionMetaData : MetaData
{
	public string name;
}
