using System;
using System.Collections.Generic;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.Math;
using ColossalFramework.UI;
using UnityEngine;
using Xunit;

// Public transport lines drawn with the transport tool on a road, their buses and passengers, and vehicles and
// citizens on the paths the path manager finds for them.
public class TransportTests : CityObjectTests, IDisposable
{
	private readonly List<string> m_errors = new List<string>();

	private readonly ushort m_busNumber;

	public TransportTests()
	{
		m_busNumber = Singleton<TransportManager>.instance.m_lineNumber[(int)TransportInfo.TransportType.Bus];
		Application.logMessageReceivedThreaded += OnLog;
	}

	private void OnLog(string condition, string stackTrace, LogType type)
	{
		if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
		{
			lock (m_errors)
			{
				m_errors.Add(condition + "\n" + stackTrace);
			}
		}
	}

	// A bus line type: its stops are nodes of a line net laid on roads, and a bus prefab of its class runs it, one
	// bus for every 200 units of line.
	internal static TransportInfo MakeBusLine()
	{
		ItemClass bus = Class(ItemClass.Service.PublicTransport);
		bus.m_subService = ItemClass.SubService.PublicTransportBus;
		NetInfo lineNet = Make<NetInfo>(delegate (NetInfo n)
		{
			n.m_class = bus;
			n.gameObject.AddComponent<TransportLineAI>();
		});
		Make<VehicleInfo>(delegate (VehicleInfo v)
		{
			v.m_class = bus;
			v.m_vehicleType = VehicleInfo.VehicleType.Car;
			v.m_generatedInfo = ScriptableObject.CreateInstance<VehicleInfoGen>();
			v.gameObject.AddComponent<BusAI>();
		});
		return Make<TransportInfo>(delegate (TransportInfo t)
		{
			t.m_class = bus;
			t.m_netInfo = lineNet;
			t.m_netService = ItemClass.Service.Road;
			t.m_transportType = TransportInfo.TransportType.Bus;
			t.m_defaultVehicleDistance = 200f;
		});
	}

	// A road along z = 900 from x = -300 to 300, laid with the net tool in six joined pieces.
	internal static void LayRoad()
	{
		NetTool tool = UseTool<NetTool>();
		tool.Prefab = MakeRoad(false);
		for (float x = -300f; x <= 300f; x += 100f)
		{
			Click(tool, x, 900f);
		}
		Click(tool, 0f, 0f, 1);
		CityFixture.Sim(delegate { Singleton<NetManager>.instance.SimulationStep(0); });
	}

	// The simulation's frames, as its thread steps the managers that lines, vehicles, walkers, buildings and their
	// transfers use.
	internal static void RunFrames(int count)
	{
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			for (int i = 0; i < count; i++)
			{
				sm.m_currentFrameIndex++;
				Singleton<NetManager>.instance.SimulationStep(1);
				Singleton<BuildingManager>.instance.SimulationStep(1);
				Singleton<PathManager>.instance.SimulationStep(1);
				Singleton<TransportManager>.instance.SimulationStep(1);
				Singleton<VehicleManager>.instance.SimulationStep(1);
				Singleton<CitizenManager>.instance.SimulationStep(1);
				Singleton<TransferManager>.instance.SimulationStep(1);
			}
		});
	}

	internal static ushort LastLine()
	{
		TransportManager tm = Singleton<TransportManager>.instance;
		for (int i = TransportManager.MAX_LINE_COUNT - 1; i > 0; i--)
		{
			if (tm.m_lines.m_buffer[i].m_flags != TransportLine.Flags.None)
			{
				return (ushort)i;
			}
		}
		return 0;
	}

	// A bus line drawn with the transport tool on the road: stops at x = -150 and 150, closed on the first.
	private static ushort LayLoopLine()
	{
		LayRoad();
		TransportTool tool = UseTool<TransportTool>();
		tool.m_prefab = MakeBusLine();
		Click(tool, -150f, 900f);
		Click(tool, 150f, 900f);
		Click(tool, -150f, 900f);
		return LastLine();
	}

	internal static void ReleaseLine(ushort line)
	{
		CityFixture.Sim(delegate { Singleton<TransportManager>.instance.ReleaseLine(line); });
	}

	public new void Dispose()
	{
		Application.logMessageReceivedThreaded -= OnLog;
		Singleton<TransportManager>.instance.m_lineNumber[(int)TransportInfo.TransportType.Bus] = m_busNumber;
		base.Dispose();
	}

	// Each click of the transport tool on the road adds a stop to the line; a click on its first stop joins the last
	// stop to it and the line is complete.
	[Fact]
	public void TransportToolAddsAStopAtEachClickAndClosesTheLineOnItsFirstStop()
	{
		LayRoad();
		TransportTool tool = UseTool<TransportTool>();
		tool.m_prefab = MakeBusLine();
		float[] stops = { -250f, -150f, -50f, 50f, 150f, 250f };
		Click(tool, stops[0], 900f);
		ushort line = LastLine();
		TransportManager tm = Singleton<TransportManager>.instance;
		for (int i = 1; i < stops.Length; i++)
		{
			Click(tool, stops[i], 900f);
			Assert.Equal(i + 1, tm.m_lines.m_buffer[line].CountStops(line));
		}
		Assert.Equal(TransportLine.Flags.None, tm.m_lines.m_buffer[line].m_flags & TransportLine.Flags.Complete);
		Click(tool, stops[0], 900f);
		Assert.Equal(TransportLine.Flags.Complete, tm.m_lines.m_buffer[line].m_flags & TransportLine.Flags.Complete);
		Assert.Equal(stops.Length, tm.m_lines.m_buffer[line].CountStops(line));
		Assert.Equal(1000f, tm.m_lines.m_buffer[line].m_totalLength, 1f);
		ReleaseLine(line);
		Assert.Empty(m_errors);
	}

	// A complete line gets its buses at its first stop; they drive its way between the stops, citizens who walked
	// to the first stop get on there, and the line's row in the transport overview shows the buses and passengers.
	[Fact]
	public void CompleteLineGetsItsBusesWhichCarryThePassengersWaitingAtItsStops()
	{
		ushort line = LayLoopLine();
		TransportManager tm = Singleton<TransportManager>.instance;
		CitizenManager cm = Singleton<CitizenManager>.instance;
		CitizenInfo walker = Make<CitizenInfo>(delegate (CitizenInfo c)
		{
			c.m_class = Class(ItemClass.Service.Residential);
			c.gameObject.AddComponent<HumanAI>();
		});
		ushort[] passengers = new ushort[3];
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			for (int i = 0; i < passengers.Length; i++)
			{
				uint citizen;
				Assert.True(cm.CreateCitizen(out citizen, 30, 0, ref sm.m_randomizer));
				Assert.True(cm.CreateCitizenInstance(out passengers[i], ref sm.m_randomizer, walker, citizen));
				CitizenInstance.Frame frame = new CitizenInstance.Frame { m_position = Ground(-180f + 4f * i, 906f), m_rotation = Quaternion.identity };
				cm.m_instances.m_buffer[passengers[i]].SetLastFrameData(frame);
				walker.m_citizenAI.SetTarget(passengers[i], ref cm.m_instances.m_buffer[passengers[i]], tm.m_lines.m_buffer[line].m_stops, true);
			}
		});
		RunFrames(160);
		Vector3 walked = cm.m_instances.m_buffer[passengers[0]].GetLastFrameData().m_position;
		Assert.InRange(walked.x, -179f, -150f);
		Assert.Equal(906f, walked.z, 0.5f);
		RunFrames(1400);
		Assert.Equal(3, tm.m_lines.m_buffer[line].CalculateTargetVehicleCount());
		Assert.Equal(3, tm.m_lines.m_buffer[line].CountVehicles(line));
		Vector3 driven = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[tm.m_lines.m_buffer[line].m_vehicles].GetLastFramePosition();
		Assert.Equal(900f, driven.z, 2.5f);
		Assert.All(passengers, p => Assert.Equal(CitizenInstance.Flags.None, cm.m_instances.m_buffer[p].m_flags));
		Assert.True(tm.m_lines.m_buffer[line].m_passengers.m_residentPassengers.m_averageCount >= 1);
		PublicTransportLineInfo row = ModTests.BuildPanel<PublicTransportLineInfo>("LineName:UILabel", "LineColor:UIPanel", "LineStops:UILabel", "LineVehicles:UILabel", "LinePassengers:UILabel", "LineVisible:UICheckBox");
		try
		{
			row.lineID = line;
			row.RefreshData(true, true);
			Assert.Equal("3", row.Find<UILabel>("LineVehicles").text);
			Assert.NotEqual("0", row.Find<UILabel>("LinePassengers").text);
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(row.gameObject);
		}
		ReleaseLine(line);
		Assert.Empty(m_errors);
	}

	// Deleting a line from its info panel, once the player confirms, takes its stops, the segments between them and its
	// buses: nothing is left pointing at its slot, so a new line there starts empty.
	[Fact]
	public void DeletedLineTakesItsStopsSegmentsAndBuses()
	{
		ushort line = LayLoopLine();
		RunFrames(256);
		TransportManager tm = Singleton<TransportManager>.instance;
		NetManager nm = Singleton<NetManager>.instance;
		ushort segment = nm.m_nodes.m_buffer[tm.m_lines.m_buffer[line].m_stops].m_segment0;
		Assert.NotEqual(0, tm.m_lines.m_buffer[line].CountVehicles(line));
		ConfirmPanel confirm = ModTests.BuildPanel<ConfirmPanel>();
		GameObject go = new GameObject("PublicTransportWorldInfoPanel");
		go.SetActive(false);
		try
		{
			PublicTransportWorldInfoPanel panel = go.AddComponent<PublicTransportWorldInfoPanel>();
			typeof(WorldInfoPanel).GetField("m_InstanceID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, new InstanceID { TransportLine = line });
			panel.OnDeleteLine();
			confirm.OnYes();
			CityFixture.Sim(delegate { });
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(go);
			UnityEngine.Object.DestroyImmediate(confirm.gameObject);
		}
		Assert.Equal(NetSegment.Flags.None, nm.m_segments.m_buffer[segment].m_flags);
		Assert.DoesNotContain(nm.m_nodes.m_buffer, n => n.m_flags != NetNode.Flags.None && n.m_transportLine == line);
		Assert.DoesNotContain(Singleton<VehicleManager>.instance.m_vehicles.m_buffer, v => v.m_flags != Vehicle.Flags.None && v.m_transportLine == line);
		Assert.Empty(m_errors);
	}

	// A line's stops near the ends of a 600-long road piece (laid in one, as a building's path is), far from its middle,
	// still find the road: the way between them is found and a bus drives it to the far stop.
	[Fact]
	public void LineOnALongRoadPieceGetsItsRouteAndItsBusReachesTheFarStop()
	{
		LayRoad(MakeRoad(false), Ground(-300f, 900f), Ground(300f, 900f), 1);
		CityFixture.Sim(delegate { Singleton<NetManager>.instance.SimulationStep(0); });
		TransportTool tool = UseTool<TransportTool>();
		tool.m_prefab = MakeBusLine();
		Click(tool, -250f, 900f);
		Click(tool, 250f, 900f);
		Click(tool, -250f, 900f);
		ushort line = LastLine();
		NetManager nm = Singleton<NetManager>.instance;
		ushort first = Singleton<TransportManager>.instance.m_lines.m_buffer[line].m_stops;
		ushort segment = nm.m_nodes.m_buffer[first].m_segment0;
		ushort far = nm.m_segments.m_buffer[segment].m_endNode;
		Assert.Equal(NetSegment.Flags.None, nm.m_segments.m_buffer[segment].m_flags & NetSegment.Flags.PathFailed);
		Assert.NotEqual(0u, nm.m_segments.m_buffer[segment].m_path);
		VehicleManager vm = Singleton<VehicleManager>.instance;
		bool reached = false;
		for (int i = 0; i < 100 && !reached; i++)
		{
			RunFrames(20);
			reached = Array.Exists(vm.m_vehicles.m_buffer, v => v.m_flags != Vehicle.Flags.None && v.m_transportLine == line && VectorUtils.LengthXZ(v.GetLastFramePosition() - nm.m_nodes.m_buffer[far].m_position) < 8f);
		}
		Assert.True(reached);
		ReleaseLine(line);
		Assert.Empty(m_errors);
	}

	// A car sent to a building drives the road's car lanes there along the path found for it, and its trip ends at
	// the end of the path.
	[Fact]
	public void CarDrivesItsPathToItsTargetBuilding()
	{
		LayRoad();
		VehicleInfo car = Make<VehicleInfo>(delegate (VehicleInfo v)
		{
			v.m_class = Class(ItemClass.Service.Garbage);
			v.m_vehicleType = VehicleInfo.VehicleType.Car;
			v.m_generatedInfo = ScriptableObject.CreateInstance<VehicleInfoGen>();
			v.gameObject.AddComponent<CarAI>();
		});
		ushort target = Create(MakeBuilding<PlayerBuildingAI>(ItemClass.Service.Garbage, 2, 2), Ground(250f, 920f));
		VehicleManager vm = Singleton<VehicleManager>.instance;
		ushort vehicle = 0;
		CityFixture.Sim(delegate
		{
			Assert.True(vm.CreateVehicle(out vehicle, ref Singleton<SimulationManager>.instance.m_randomizer, car, Ground(-250f, 900f), TransferManager.TransferReason.Garbage, false, true));
			car.m_vehicleAI.SetTarget(vehicle, ref vm.m_vehicles.m_buffer[vehicle], target);
		});
		Assert.NotEqual(0u, vm.m_vehicles.m_buffer[vehicle].m_path);
		RunFrames(160);
		Vector3 driven = vm.m_vehicles.m_buffer[vehicle].GetLastFramePosition();
		Assert.InRange(driven.x, -200f, 200f);
		Assert.Equal(2f, Mathf.Abs(driven.z - 900f), 0.5f);
		RunFrames(400);
		Assert.Equal(Vehicle.Flags.None, vm.m_vehicles.m_buffer[vehicle].m_flags);
		Assert.Empty(m_errors);
	}
}
