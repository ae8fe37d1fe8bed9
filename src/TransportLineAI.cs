using System;
using ColossalFramework;
using UnityEngine;

// The segments of a public transport line between two stops. They cost nothing themselves; the
// line they belong to is updated when one goes away.
public class TransportLineAI : NetAI
{
	public override void ReleaseSegment(ushort segmentID, ref NetSegment data)
	{
		if (data.m_path != 0)
		{
			Singleton<PathManager>.instance.ReleasePath(data.m_path);
			data.m_path = 0u;
		}
		base.ReleaseSegment(segmentID, ref data);
	}

	public override bool DisplayTempSegment()
	{
		return false;
	}
}
