/*
 * Ties a tutorial tag to one network segment and places it at the midpoint between the segment's
 * start and end nodes, recomputed from the node buffer on every read.
 */
using UnityEngine;

public class NetSegmentTutorialTag : IUITag
{
	private ushort m_ID;

	public NetSegmentTutorialTag(ushort id)
	{
		m_ID = id;
	}

	public bool isValid
	{
		get
		{
			return true;
		}
	}

	public bool isDynamic
	{
		get
		{
			return true;
		}
	}

	public bool isRelative
	{
		get
		{
			return true;
		}
	}

	public bool locationLess
	{
		get
		{
			return false;
		}
	}

	public Vector3 position
	{
		get
		{
			NetManager instance = NetManager.instance;
			ushort startNode = instance.m_segments.m_buffer[(int)m_ID].m_startNode;
			ushort endNode = instance.m_segments.m_buffer[(int)m_ID].m_endNode;
			Vector3 position = instance.m_nodes.m_buffer[(int)startNode].m_position;
			Vector3 position2 = instance.m_nodes.m_buffer[(int)endNode].m_position;
			// Midpoint example: nodes at (0,0,0) and (10,0,4) give (5,0,2).
			return (position + position2) * 0.5f;
		}
	}
}
