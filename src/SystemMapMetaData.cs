using System;
using ColossalFramework.Packaging;
using UnityEngine;

// The description of a map that a map theme is edited on.
public class SystemMapMetaData : MetaData
{
	public string environment;

	public DateTime timeStamp;

	public Package.Asset imageRef;

	public override DateTime getTimeStamp
	{
		get
		{
			return timeStamp;
		}
	}

	public override string getEnvironment
	{
		get
		{
			return environment;
		}
	}
}
