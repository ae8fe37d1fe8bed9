/*
 * Ties a tutorial tag to one network node and reads the node's current position from the net
 * manager's node buffer on every access, so the tag tracks the node.
 */
using UnityEngine;

public class NetNodeTutorialTag : IUITag
{
	private ushort m_ID;

	public NetNodeTutorialTag(ushort id)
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
			return NetManager.instance.m_nodes.m_buffer[(int)m_ID].m_position;
		}
	}
}
