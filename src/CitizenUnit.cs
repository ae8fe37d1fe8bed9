using System;

// One unit slot of CitizenManager.m_units: up to five citizens of one household, workplace,
// visit group, school or vehicle. The units of a building or vehicle are linked through m_nextUnit.
public struct CitizenUnit
{
	// Stored as a ushort in a save.
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1,
		Home = 2,
		Work = 4,
		Visit = 8,
		Student = 16,
		Vehicle = 32
	}

	public const int CITIZEN_COUNT = 5;

	public uint m_nextUnit;
	public uint m_citizen0;
	public uint m_citizen1;
	public uint m_citizen2;
	public uint m_citizen3;
	public uint m_citizen4;
	public ushort m_building;
	public ushort m_vehicle;
	public Flags m_flags;

	public uint GetCitizen(int index)
	{
		switch (index)
		{
		case 0:
			return m_citizen0;
		case 1:
			return m_citizen1;
		case 2:
			return m_citizen2;
		case 3:
			return m_citizen3;
		case 4:
			return m_citizen4;
		default:
			return 0u;
		}
	}

	public void SetCitizen(int index, uint citizen)
	{
		switch (index)
		{
		case 0:
			m_citizen0 = citizen;
			break;
		case 1:
			m_citizen1 = citizen;
			break;
		case 2:
			m_citizen2 = citizen;
			break;
		case 3:
			m_citizen3 = citizen;
			break;
		case 4:
			m_citizen4 = citizen;
			break;
		}
	}

	// Saves of every version keep the unit's building; a building unit always belongs to the
	// building whose chain it is on.
	public void SetBuildingAfterLoading(uint unitID, ushort buildingID, uint version)
	{
		m_building = buildingID;
	}
}
