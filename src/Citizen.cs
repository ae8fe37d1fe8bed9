using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// One citizen slot of CitizenManager.m_citizens. Education, wealth and the current location are
// packed into m_flags; the age is kept in m_age, in age units where 15, 45, 90 and 180 start the
// teen, young, adult and senior years.
public struct Citizen
{
	[Flags]
	public enum Flags : uint
	{
		None = 0u,
		Created = 1u << 0,
		Tourist = 1u << 1,
		Dead = 1u << 2,
		Student = 1u << 3,
		CustomName = 1u << 4,
		Education1 = 1u << 5,
		Education2 = 1u << 6,
		Education3 = 1u << 7,
		// Two bits each: the wealth level and the current location.
		Wealth = 3u << 8,
		Location = 3u << 10
	}

	public enum Location
	{
		Home,
		Work,
		Visit,
		Moving
	}

	public enum Wealth
	{
		Low,
		Medium,
		High
	}

	public enum Education
	{
		Uneducated,
		OneSchool,
		TwoSchools,
		ThreeSchools
	}

	public enum AgeGroup
	{
		Child,
		Teen,
		Young,
		Adult,
		Senior
	}

	// The age phases a citizen prefab is drawn for: 0 the less and 1 the more educated of an age
	// group.
	public enum AgePhase
	{
		Child,
		Teen0,
		Teen1,
		Young0,
		Young1,
		Adult0,
		Adult1,
		Senior0,
		Senior1
	}

	public enum Gender
	{
		Male,
		Female
	}

	public enum SubCulture
	{
		Generic,
		Hippie,
		Hipster,
		Redneck,
		Gangsta
	}

	// The happiness levels shown for a citizen, from 0..100 happiness.
	public enum Happiness
	{
		Bad,
		Poor,
		Good,
		Excellent,
		Superb
	}

	// The tally of a building's citizens that the building AIs collect in one pass.
	public struct BehaviourData
	{
		public int m_touristCount;
		public int m_deadCount;
	}

	public const int AGE_LIMIT_CHILD = 15;
	public const int AGE_LIMIT_TEEN = 45;
	public const int AGE_LIMIT_YOUNG = 90;
	public const int AGE_LIMIT_ADULT = 180;

	public Flags m_flags;
	public ushort m_homeBuilding;
	public ushort m_workBuilding;
	public ushort m_visitBuilding;
	public ushort m_vehicle;
	public ushort m_instance;
	public byte m_family;
	public byte m_health;
	public byte m_wellbeing;
	public byte m_age;

	public int Age
	{
		get
		{
			return m_age;
		}
		set
		{
			m_age = (byte)Mathf.Clamp(value, 0, 255);
		}
	}

	public bool Dead
	{
		get
		{
			return (m_flags & Flags.Dead) != Flags.None;
		}
		set
		{
			m_flags = value ? (m_flags | Flags.Dead) : (m_flags & ~Flags.Dead);
		}
	}

	public Location CurrentLocation
	{
		get
		{
			return (Location)((uint)(m_flags & Flags.Location) >> 10);
		}
		set
		{
			m_flags = (m_flags & ~Flags.Location) | (Flags)(((uint)value << 10) & (uint)Flags.Location);
		}
	}

	public Wealth WealthLevel
	{
		get
		{
			return (Wealth)((uint)(m_flags & Flags.Wealth) >> 8);
		}
		set
		{
			m_flags = (m_flags & ~Flags.Wealth) | (Flags)(((uint)value << 8) & (uint)Flags.Wealth);
		}
	}

	// The highest school finished.
	public Education EducationLevel
	{
		get
		{
			if ((m_flags & Flags.Education3) != Flags.None)
			{
				return Education.ThreeSchools;
			}
			if ((m_flags & Flags.Education2) != Flags.None)
			{
				return Education.TwoSchools;
			}
			if ((m_flags & Flags.Education1) != Flags.None)
			{
				return Education.OneSchool;
			}
			return Education.Uneducated;
		}
	}

	public static AgeGroup GetAgeGroup(int age)
	{
		if (age < AGE_LIMIT_CHILD)
		{
			return AgeGroup.Child;
		}
		if (age < AGE_LIMIT_TEEN)
		{
			return AgeGroup.Teen;
		}
		if (age < AGE_LIMIT_YOUNG)
		{
			return AgeGroup.Young;
		}
		if (age < AGE_LIMIT_ADULT)
		{
			return AgeGroup.Adult;
		}
		return AgeGroup.Senior;
	}

	// Health and wellbeing (0..100 each) weigh the same.
	public static int GetHappiness(int health, int wellbeing)
	{
		return Mathf.Clamp((health + wellbeing + 1) >> 1, 0, 100);
	}

	public static Happiness GetHappinessLevel(int happiness)
	{
		if (happiness < 25)
		{
			return Happiness.Bad;
		}
		if (happiness < 50)
		{
			return Happiness.Poor;
		}
		if (happiness < 75)
		{
			return Happiness.Good;
		}
		if (happiness < 90)
		{
			return Happiness.Excellent;
		}
		return Happiness.Superb;
	}

	// Citizens of odd id are female.
	public static Gender GetGender(uint citizenID)
	{
		return ((citizenID & 1u) != 0) ? Gender.Female : Gender.Male;
	}

	private AgePhase GetAgePhase()
	{
		bool educated = EducationLevel >= Education.TwoSchools;
		switch (GetAgeGroup(Age))
		{
		case AgeGroup.Child:
			return AgePhase.Child;
		case AgeGroup.Teen:
			return educated ? AgePhase.Teen1 : AgePhase.Teen0;
		case AgeGroup.Young:
			return educated ? AgePhase.Young1 : AgePhase.Young0;
		case AgeGroup.Adult:
			return educated ? AgePhase.Adult1 : AgePhase.Adult0;
		default:
			return educated ? AgePhase.Senior1 : AgePhase.Senior0;
		}
	}

	// The person prefab the citizen is shown as, the same one for a citizen each time (the id seeds
	// the choice): a resident, or a tourist for tourists.
	public CitizenInfo GetCitizenInfo(uint citizenID)
	{
		Randomizer randomizer = new Randomizer(citizenID);
		ItemClass.Service service = ((m_flags & Flags.Tourist) != Flags.None) ? ItemClass.Service.Tourism : ItemClass.Service.Residential;
		return Singleton<CitizenManager>.instance.GetGroupCitizenInfo(ref randomizer, service, GetGender(citizenID), SubCulture.Generic, GetAgePhase());
	}

	public ushort GetBuildingByLocation()
	{
		switch (CurrentLocation)
		{
		case Location.Home:
			return m_homeBuilding;
		case Location.Work:
			return m_workBuilding;
		case Location.Visit:
			return m_visitBuilding;
		default:
			return 0;
		}
	}

	// The level of the school a student goes to, or None.
	public ItemClass.Level GetCurrentSchoolLevel(uint citizenID)
	{
		if ((m_flags & Flags.Student) == Flags.None || m_workBuilding == 0)
		{
			return ItemClass.Level.None;
		}
		BuildingInfo info = Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_workBuilding].Info;
		if ((object)info == null || info.m_class.m_service != ItemClass.Service.Education)
		{
			return ItemClass.Level.None;
		}
		return info.m_class.m_level;
	}

	// Takes a free place in the unit; false when the unit is full.
	public bool AddToUnit(uint citizenID, ref CitizenUnit data)
	{
		for (int i = 0; i < CitizenUnit.CITIZEN_COUNT; i++)
		{
			if (data.GetCitizen(i) == 0)
			{
				data.SetCitizen(i, citizenID);
				return true;
			}
		}
		return false;
	}

	// The building the citizen visits: it leaves its place at the one it visited and takes a free place
	// in a visit unit of the new one; with none free (or building 0) it visits none.
	public void SetVisitplace(uint citizenID, ushort buildingID)
	{
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		CitizenUnit[] units = Singleton<CitizenManager>.instance.m_units.m_buffer;
		if (m_visitBuilding != 0)
		{
			RemoveFromUnits(citizenID, buildingManager.m_buildings.m_buffer[m_visitBuilding].m_citizenUnits, CitizenUnit.Flags.Visit);
			m_visitBuilding = 0;
		}
		uint unit = (buildingID != 0) ? buildingManager.m_buildings.m_buffer[buildingID].m_citizenUnits : 0u;
		int count = 0;
		while (unit != 0)
		{
			if ((units[unit].m_flags & CitizenUnit.Flags.Visit) != CitizenUnit.Flags.None && AddToUnit(citizenID, ref units[unit]))
			{
				m_visitBuilding = buildingID;
				break;
			}
			unit = units[unit].m_nextUnit;
			if (++count > 524288)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}

	// Takes the citizen out of every unit of the chain that has one of the flags.
	public void RemoveFromUnits(uint citizenID, uint firstUnit, CitizenUnit.Flags flags)
	{
		CitizenUnit[] units = Singleton<CitizenManager>.instance.m_units.m_buffer;
		uint unit = firstUnit;
		int count = 0;
		while (unit != 0)
		{
			if ((units[unit].m_flags & flags) != CitizenUnit.Flags.None)
			{
				for (int i = 0; i < CitizenUnit.CITIZEN_COUNT; i++)
				{
					if (units[unit].GetCitizen(i) == citizenID)
					{
						units[unit].SetCitizen(i, 0u);
					}
				}
			}
			unit = units[unit].m_nextUnit;
			if (++count > 524288)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}
}
