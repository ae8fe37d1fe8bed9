using System;
using ColossalFramework.Packaging;
using UnityEngine;

// A district style asset: its name and the full names of the buildings in it.
public class DistrictStyleMetaData : MetaData
{
	public string name;

	public string[] assets;

	public bool builtin;

	public DateTime timeStamp;

	public string[] steamTags;

	public Package.Asset imageRef;

	public Package.Asset steamPreviewRef;

	public override DateTime getTimeStamp
	{
		get
		{
			return timeStamp;
		}
	}

	public override bool getBuiltin
	{
		get
		{
			return builtin;
		}
	}

	public override string[] getTags
	{
		get
		{
			return steamTags ?? new string[0];
		}
	}
}
