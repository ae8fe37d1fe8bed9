/*
 * Ties a tutorial UI tag to one building and reads that building's position from the building
 * manager's buffer on every access, so the tag follows the building.
 */
using UnityEngine;

public class BuildingTutorialTag : IUITag
{
	private ushort m_ID;

	public BuildingTutorialTag(ushort id)
	{
		m_ID = id;
	}

	public bool isDynamic
	{
		get
		{
			return true;
		}
	}

	public bool isValid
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
			return BuildingManager.instance.m_buildings.m_buffer[(int)m_ID].m_position;
		}
	}
}
