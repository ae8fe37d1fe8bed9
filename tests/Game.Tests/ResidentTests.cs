using System;
using System.Collections.Generic;
using System.Linq;
using ColossalFramework;
using Xunit;

// Residents going out: homes by a road fill, and now and then their residents take a park's places, walking there or
// riding a line's bus, stay a while as its visitors and come home.
public class ResidentTests : CityObjectTests, IDisposable
{
	private readonly int m_demand;

	public ResidentTests()
	{
		m_demand = Singleton<ZoneManager>.instance.m_actualResidentialDemand;
	}

	public new void Dispose()
	{
		Singleton<ZoneManager>.instance.m_actualResidentialDemand = m_demand;
		base.Dispose();
	}

	// A level's managers, relays and guides; a home by the road along z = 900 (TransportTests.LayRoad), resident
	// prefabs of either gender for its adults, and the full residential demand that fills it once it is built; the
	// home's residents.
	private static uint[] Residents()
	{
		DistrictTests.LevelReady();
		TransportTests.LayRoad();
		foreach (Citizen.Gender gender in new[] { Citizen.Gender.Male, Citizen.Gender.Female })
		{
			Make<CitizenInfo>(delegate (CitizenInfo c)
			{
				c.m_class = Class(ItemClass.Service.Residential);
				c.m_gender = gender;
				c.m_agePhase = Citizen.AgePhase.Adult0;
				c.gameObject.AddComponent<ResidentAI>();
			});
		}
		Singleton<ZoneManager>.instance.m_actualResidentialDemand = 100;
		ushort home = Create(MakeBuilding<ResidentialBuildingAI>(ItemClass.Service.Residential, 2, 2), Ground(-280f, 884f));
		TransportTests.RunFrames(12 * 256);
		CitizenUnit[] units = Singleton<CitizenManager>.instance.m_units.m_buffer;
		List<uint> residents = new List<uint>();
		for (uint unit = Singleton<BuildingManager>.instance.m_buildings.m_buffer[home].m_citizenUnits; unit != 0; unit = units[unit].m_nextUnit)
		{
			for (int i = 0; i < CitizenUnit.CITIZEN_COUNT; i++)
			{
				if (units[unit].GetCitizen(i) != 0)
				{
					residents.Add(units[unit].GetCitizen(i));
				}
			}
		}
		return residents.ToArray();
	}

	private static ushort Park(float x)
	{
		return Create(MakeBuilding<ParkBuildingAI>(ItemClass.Service.Beautification, 2, 2), Ground(x, 884f));
	}

	// Frames run until the condition holds; false if it doesn't within 8192 frames.
	private static bool RunUntil(Func<bool> condition)
	{
		for (int frames = 0; frames < 8192 && !condition(); frames += 64)
		{
			TransportTests.RunFrames(64);
		}
		return condition();
	}

	// With no park the residents stay at home; with a park down the road one of them walks there along the walkway,
	// the park counts it among its visitors, and after a while it walks home.
	[Fact]
	public void ResidentsStayHomeWithoutAParkAndWalkToOneAndBack()
	{
		CitizenManager cm = Singleton<CitizenManager>.instance;
		Citizen[] citizens = cm.m_citizens.m_buffer;
		Assert.Empty(TestSetup.ErrorsDuring(delegate
		{
			uint[] residents = Residents();
			Assert.NotEmpty(residents);
			Assert.All(residents, c => Assert.True(citizens[c].CurrentLocation == Citizen.Location.Home && citizens[c].m_instance == 0));
			ushort park = Park(-200f);
			uint walker = 0;
			Assert.True(RunUntil(() => (walker = residents.FirstOrDefault(c => citizens[c].m_instance != 0)) != 0));
			ushort instance = citizens[walker].m_instance;
			Assert.Equal(park, cm.m_instances.m_buffer[instance].m_targetBuilding);
			Assert.NotEqual(0u, cm.m_instances.m_buffer[instance].m_path);
			Assert.True(RunUntil(delegate
			{
				int arrived;
				int incoming;
				ParkBuildingAI.CountVisitors(park, ref Singleton<BuildingManager>.instance.m_buildings.m_buffer[park], out arrived, out incoming);
				return arrived != 0 && Singleton<BuildingManager>.instance.m_buildings.m_buffer[park].m_customBuffer1 != 0;
			}));
			Assert.True(RunUntil(() => citizens[walker].CurrentLocation == Citizen.Location.Home && citizens[walker].m_instance == 0));
			Assert.Equal(0, citizens[walker].m_visitBuilding);
		}));
	}

	// With a line whose stops lie between the home and a farther park, residents walk to the stop, ride the line's
	// bus, counted as its passengers, and walk on from the other stop to the park.
	[Fact]
	public void ResidentsRideALinesBusToAFartherPark()
	{
		Citizen[] citizens = Singleton<CitizenManager>.instance.m_citizens.m_buffer;
		Assert.Empty(TestSetup.ErrorsDuring(delegate
		{
			uint[] residents = Residents();
			TransportTool tool = UseTool<TransportTool>();
			tool.m_prefab = TransportTests.MakeBusLine();
			Click(tool, -250f, 900f);
			Click(tool, 250f, 900f);
			Click(tool, -250f, 900f);
			ushort line = TransportTests.LastLine();
			ushort park = Park(280f);
			uint rider = 0;
			Assert.True(RunUntil(() => (rider = residents.FirstOrDefault(c => citizens[c].m_vehicle != 0)) != 0));
			TransportPassengerData.Count passengers = Singleton<TransportManager>.instance.m_lines.m_buffer[line].m_passengers.m_residentPassengers;
			Assert.NotEqual(0u, passengers.m_tempCount + passengers.m_finalCount);
			Assert.True(RunUntil(() => citizens[rider].CurrentLocation == Citizen.Location.Visit && citizens[rider].m_visitBuilding == park));
			TransportTests.ReleaseLine(line);
		}));
	}
}
