using System;
using ColossalFramework.Math;

// One lane slot of NetManager.m_lanes: the curve of one lane of a segment. The lanes of a segment
// are linked through m_nextLane, starting at NetSegment.m_lanes.
public struct NetLane
{
	// Stored in the ushort m_flags.
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1,
		Deleted = 2,
		Stop = 4,
		Stop2 = 8
	}

	public Bezier3 m_bezier;
	public float m_length;
	public uint m_nextLane;
	public ushort m_flags;
	public ushort m_segment;
	// The first node connected to the lane (see NetNode.m_nextLaneNode).
	public ushort m_nodes;
	public byte m_ticketCost;
}
