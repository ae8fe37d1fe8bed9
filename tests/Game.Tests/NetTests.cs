using System;
using System.Linq;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.Math;
using ColossalFramework.UI;
using UnityEngine;
using Xunit;

// Roads laid with the net tool and taken away with the bulldozer, and the buildings that carry roads.
public class NetTests : CityObjectTests
{
	// Laying: two clicks of the net tool build a segment between two new nodes and charge its cost; a third click
	// goes on from the end node, and the road keeps its name (roads apart get names of their own); the net
	// manager's step gives the segments their lanes; a piece started on the middle of a segment (after a right click
	// drops the piece in hand) cuts it and joins it there, the halves keeping the road's name.
	[Fact]
	public void NetToolLaysJoinedSegmentsWithLanesAndChargesTheirCost()
	{
		NetInfo road = MakeRoad(false);
		NetManager nm = Singleton<NetManager>.instance;
		NetTool tool = UseTool<NetTool>();
		tool.Prefab = road;
		int segments = nm.m_segmentCount;
		long cash = m_city.m_economy.LastCashAmount;
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 0f, 400f));
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 80f, 400f));
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 80f, 480f));
		ushort first = FindSegment(new Vector3(40f, 0f, 400f));
		ushort second = FindSegment(new Vector3(80f, 0f, 440f));
		Assert.Equal(segments + 2, nm.m_segmentCount);
		ushort shared = nm.m_segments.m_buffer[first].m_endNode;
		Assert.Equal(shared, nm.m_segments.m_buffer[second].m_startNode);
		Assert.Equal(2, nm.m_nodes.m_buffer[shared].CountSegments());
		ushort seed = nm.m_segments.m_buffer[first].m_nameSeed;
		Assert.Equal(seed, nm.m_segments.m_buffer[second].m_nameSeed);
		CityFixture.Sim(delegate { nm.SimulationStep(0); });
		Assert.Equal(80f, nm.m_lanes.m_buffer[nm.m_segments.m_buffer[first].m_lanes].m_length, 1f);
		CityFixture.EndSlot();
		Assert.Equal(cash - 2 * road.m_netAI.GetConstructionCost(Vector3.zero, new Vector3(80f, 0f, 0f), 0f, 0f), m_city.m_economy.LastCashAmount);
		ushort[] apart = { LayRoad(road, Ground(-200f, 0f), Ground(-200f, 80f)), LayRoad(road, Ground(-300f, 0f), Ground(-300f, 80f)) };
		Assert.False(nm.m_segments.m_buffer[apart[0]].m_nameSeed == seed && nm.m_segments.m_buffer[apart[1]].m_nameSeed == seed);
		segments += 2;
		CityFixture.Sim(delegate { nm.SetSegmentNameImpl(first, "Main Street"); });
		Click(tool, 0f, 0f, 1);
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 40f, 400f));
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 40f, 340f));
		Assert.Equal(NetSegment.Flags.None, nm.m_segments.m_buffer[first].m_flags & NetSegment.Flags.Created);
		ushort junction = nm.m_segments.m_buffer[FindSegment(new Vector3(40f, 0f, 370f))].m_startNode;
		Assert.Equal(3, nm.m_nodes.m_buffer[junction].CountSegments());
		ushort half = FindSegment(new Vector3(20f, 0f, 400f));
		Assert.Equal("Main Street", nm.GetSegmentName(half));
		Assert.Equal(seed, nm.m_segments.m_buffer[half].m_nameSeed);
		Assert.Equal(segments + 4, nm.m_segmentCount);
	}

	// Crossing: a road drawn across another is joined to it at a junction that cuts both; one drawn through a building
	// is refused with the collision error and nothing is built.
	[Fact]
	public void NetToolJoinsACrossedRoadAndRefusesOneThroughABuilding()
	{
		NetInfo road = MakeRoad(false);
		NetManager nm = Singleton<NetManager>.instance;
		LayRoad(road, Ground(-840f, 200f), Ground(-760f, 200f));
		Create(MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2), Ground(-700f, 300f));
		NetTool tool = UseTool<NetTool>();
		tool.Prefab = road;
		int segments = nm.m_segmentCount;
		Assert.Empty(TestSetup.ErrorsDuring(delegate
		{
			Assert.Equal(ToolBase.ToolErrors.None, Click(tool, -800f, 160f));
			Assert.Equal(ToolBase.ToolErrors.None, Click(tool, -800f, 240f));
		}));
		ushort junction = nm.m_segments.m_buffer[FindSegment(new Vector3(-800f, 0f, 180f))].m_endNode;
		Assert.Equal(4, nm.m_nodes.m_buffer[junction].CountSegments());
		Assert.Equal(segments + 3, nm.m_segmentCount);
		Click(tool, 0f, 0f, 1);
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, -740f, 300f));
		Assert.Equal(ToolBase.ToolErrors.ObjectCollision, Click(tool, -660f, 300f));
		Assert.Equal(segments + 3, nm.m_segmentCount);
	}

	// A curve laid in curved mode (start, bend, end) is charged for its length, not for the distance between its ends,
	// and its lanes run as long as it does.
	[Fact]
	public void CurvedRoadCostsItsLengthWhichItsLanesShare()
	{
		NetInfo road = MakeRoad(false);
		NetManager nm = Singleton<NetManager>.instance;
		NetTool tool = UseTool<NetTool>();
		tool.Prefab = road;
		tool.m_mode = NetTool.Mode.Curved;
		long cash = m_city.m_economy.LastCashAmount;
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				Click(tool, 200f, 800f);
				Click(tool, 280f, 800f);
				Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 280f, 880f));
			}));
		}
		finally
		{
			tool.m_mode = NetTool.Mode.Straight;
		}
		ushort segment = (ushort)Array.FindIndex(nm.m_segments.m_buffer, s => s.m_flags != NetSegment.Flags.None && s.Info == road);
		CityFixture.Sim(delegate { nm.SimulationStep(0); });
		float length = nm.m_segments.m_buffer[segment].m_averageLength;
		float lanes = 0f;
		for (uint lane = nm.m_segments.m_buffer[segment].m_lanes; lane != 0; lane = nm.m_lanes.m_buffer[lane].m_nextLane)
		{
			lanes += nm.m_lanes.m_buffer[lane].m_length / road.m_lanes.Length;
		}
		Assert.Equal(length, lanes, 0.5f);
		CityFixture.EndSlot();
		Assert.Equal(cash - road.m_netAI.GetConstructionCost(Vector3.zero, new Vector3(length, 0f, 0f), 0f, 0f), m_city.m_economy.LastCashAmount);
		Assert.NotEqual(road.m_netAI.GetConstructionCost(Vector3.zero, new Vector3(80f, 0f, 80f), 0f, 0f), road.m_netAI.GetConstructionCost(Vector3.zero, new Vector3(length, 0f, 0f), 0f, 0f));
	}

	// A street drawn in one long drag is laid as the fewest equal pieces two zone blocks cover (here four of 100), the
	// nodes between its ends on the ground as its clicked ends are, here over ground raised under its middle: zone
	// cells stand all along both its sides, and a station in front of it 150 units from its middle has road access.
	[Fact]
	public void LongDragIsLaidInPiecesZonedAllAlongWithRoadAccess()
	{
		NetManager nm = Singleton<NetManager>.instance;
		ZoneManager zm = Singleton<ZoneManager>.instance;
		NetTool tool = UseTool<NetTool>();
		tool.Prefab = MakeRoad(true);
		int segments = nm.m_segmentCount;
		// The ground under the middle, five by three height points, is raised 8 through the mod API's terrain wrapper.
		TerrainWrapper terrain = Singleton<TerrainManager>.instance.m_TerrainWrapper;
		ushort[] ground = new ushort[15];
		terrain.GetHeights(538, 514, 5, 3, ground);
		CityFixture.Sim(() => terrain.SetHeights(538, 514, 5, 3, Array.ConvertAll(ground, h => (ushort)(h + 512))));
		Assert.Empty(TestSetup.ErrorsDuring(delegate
		{
			Assert.Equal(ToolBase.ToolErrors.None, Click(tool, -200f, -400f));
			Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 200f, -400f));
		}));
		Assert.Equal(segments + 4, nm.m_segmentCount);
		foreach (float x in new[] { -100f, 0f, 100f })
		{
			NetNode node = Array.Find(nm.m_nodes.m_buffer, n => n.m_flags != NetNode.Flags.None && VectorUtils.LengthSqrXZ(n.m_position - new Vector3(x, 0f, -400f)) < 1f);
			Assert.Equal(Ground(x, -400f).y, node.m_position.y, 0.01f);
		}
		CityFixture.Sim(() => terrain.SetHeights(538, 514, 5, 3, ground));
		// The zone manager's step, as the simulation's next tick runs it, works out which cells of the new blocks stand.
		CityFixture.Sim(delegate { zm.SimulationStep(0); });
		for (float x = -196f; x < 200f; x += 8f)
		{
			foreach (float z in new[] { -412f, -388f })
			{
				float nearest = 32f;
				for (int i = 1; i < zm.m_blocks.m_size; i++)
				{
					nearest = zm.m_blocks.m_buffer[i].PointDistanceSq(new Vector3(x, 0f, z), nearest);
				}
				Assert.True(nearest < 32f, "no zone cell at " + x + ", " + z);
			}
		}
		ushort station = Create(MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2, b => b.GetComponent<PlayerBuildingAI>().m_workPlaceCount0 = 10), Ground(150f, -418f));
		Assert.Empty(TestSetup.ErrorsDuring(() => Step(station)));
		Assert.Equal(Building.Flags.None, Singleton<BuildingManager>.instance.m_buildings.m_buffer[station].m_flags & Building.Flags.RoadAccessFailed);
	}

	// Bulldozing a road, clicked anywhere along it (here a long one laid in one piece, as a building's path is, clicked
	// 240 units from its middle): the segment goes with the nodes it leaves alone and the zoning blocks along it.
	[Fact]
	public void BulldozedRoadTakesItsLoneNodesAndZoningBlocksAlong()
	{
		NetInfo road = MakeRoad(true);
		NetManager nm = Singleton<NetManager>.instance;
		ZoneManager zm = Singleton<ZoneManager>.instance;
		int nodes = nm.m_nodeCount;
		int blocks = zm.m_blockCount;
		ushort segment = LayRoad(road, Ground(-400f, -700f), Ground(-400f, -100f), 1);
		Assert.True(zm.m_blockCount > blocks);
		Assert.Empty(TestSetup.ErrorsDuring(() => Click(UseTool<BulldozeTool>(), -400f, -160f)));
		Assert.Equal(NetSegment.Flags.None, nm.m_segments.m_buffer[segment].m_flags);
		Assert.Equal(nodes, nm.m_nodeCount);
		Assert.Equal(blocks, zm.m_blockCount);
	}

	// A toll booth carries a piece of road: placing it lays the piece, the price set on the booth becomes the ticket
	// cost of the piece's car lanes once the booth runs, moving the booth lays the piece anew, and bulldozing the
	// booth takes the piece away.
	[Fact]
	public void TollBoothCarriesItsRoadAndChargesItsPriceOnIt()
	{
		NetInfo road = MakeRoad(false);
		BuildingInfo booth = MakeBuilding<TollBoothAI>(ItemClass.Service.Road, 2, 4, delegate (BuildingInfo b)
		{
			b.m_paths = new[] { new BuildingInfo.PathInfo { m_netInfo = road, m_nodes = new[] { new Vector3(0f, 0f, -16f), new Vector3(0f, 0f, 16f) } } };
		});
		NetManager nm = Singleton<NetManager>.instance;
		BuildingManager bm = Singleton<BuildingManager>.instance;
		BuildingTool tool = UseTool<BuildingTool>();
		tool.m_prefab = booth;
		ushort id = 0;
		tool.m_placementCompleted = delegate (ushort b) { id = b; };
		int nodes = nm.m_nodeCount;
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 500f, 500f));
		ushort segment = bm.m_buildings.m_buffer[id].FindSegment(ItemClass.Service.Road, ItemClass.SubService.None, ItemClass.Layer.Default);
		Assert.Equal(NetSegment.Flags.Untouchable, nm.m_segments.m_buffer[segment].m_flags & NetSegment.Flags.Untouchable);
		CityFixture.Sim(delegate { nm.SimulationStep(0); });
		TollBoothAI ai = (TollBoothAI)booth.m_buildingAI;
		CityFixture.Sim(delegate { ai.SetTollPrice(id, ref bm.m_buildings.m_buffer[id], 125); });
		Step(id);
		Step(id);
		Assert.Equal(120, ai.GetTollPrice(id, ref bm.m_buildings.m_buffer[id]));
		uint lane = nm.m_segments.m_buffer[segment].m_lanes;
		byte[] costs = new byte[road.m_lanes.Length];
		for (int i = 0; i < costs.Length; i++, lane = nm.m_lanes.m_buffer[lane].m_nextLane)
		{
			costs[i] = nm.m_lanes.m_buffer[lane].m_ticketCost;
		}
		Assert.Equal(new byte[] { 0, 6, 6, 0 }, costs);
		CityFixture.Sim(delegate { bm.RelocateBuilding(id, Ground(700f, 500f), 0f); });
		Assert.Equal(NetSegment.Flags.None, nm.m_segments.m_buffer[segment].m_flags);
		segment = bm.m_buildings.m_buffer[id].FindSegment(ItemClass.Service.Road, ItemClass.SubService.None, ItemClass.Layer.Default);
		Assert.Equal(700f, nm.m_segments.m_buffer[segment].m_middlePosition.x, 1f);
		Release(id);
		Assert.Equal(NetSegment.Flags.None, nm.m_segments.m_buffer[segment].m_flags);
		Assert.Equal(nodes, nm.m_nodeCount);
	}

	// An intersection is a building only while it is placed: the building tool lays its roads joined at their shared
	// node, charges what the roads cost, and no building stays.
	[Fact]
	public void IntersectionLeavesItsJoinedRoadsAndChargesTheirCost()
	{
		NetInfo road = MakeRoad(false);
		BuildingInfo crossing = MakeBuilding<IntersectionAI>(ItemClass.Service.Road, 8, 8, delegate (BuildingInfo b)
		{
			b.m_paths = new[]
			{
				new BuildingInfo.PathInfo { m_netInfo = road, m_nodes = new[] { new Vector3(-32f, 0f, 0f), Vector3.zero, new Vector3(32f, 0f, 0f) } },
				new BuildingInfo.PathInfo { m_netInfo = road, m_nodes = new[] { new Vector3(0f, 0f, -32f), Vector3.zero, new Vector3(0f, 0f, 32f) } }
			};
		});
		NetManager nm = Singleton<NetManager>.instance;
		int buildings = Singleton<BuildingManager>.instance.m_buildingCount;
		int segments = nm.m_segmentCount;
		long cash = m_city.m_economy.LastCashAmount;
		BuildingTool tool = UseTool<BuildingTool>();
		tool.m_prefab = crossing;
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, -600f, 600f));
		Assert.Equal(buildings, Singleton<BuildingManager>.instance.m_buildingCount);
		Assert.Equal(segments + 4, nm.m_segmentCount);
		ushort center = nm.m_segments.m_buffer[FindSegment(new Vector3(-616f, 0f, 600f))].m_endNode;
		Assert.Equal(4, nm.m_nodes.m_buffer[center].CountSegments());
		Assert.Equal(NetNode.Flags.None, nm.m_nodes.m_buffer[center].m_flags & NetNode.Flags.Untouchable);
		CityFixture.EndSlot();
		Assert.Equal(4 * road.m_netAI.GetConstructionCost(Vector3.zero, new Vector3(32f, 0f, 0f), 0f, 0f), crossing.m_buildingAI.GetConstructionCost());
		Assert.Equal(cash - crossing.m_buildingAI.GetConstructionCost(), m_city.m_economy.LastCashAmount);
	}

	private static ushort FindSegment(Vector3 position)
	{
		NetManager nm = Singleton<NetManager>.instance;
		for (int i = 1; i < nm.m_segments.m_size; i++)
		{
			if (nm.m_segments.m_buffer[i].m_flags != NetSegment.Flags.None && VectorUtils.LengthXZ(nm.m_segments.m_buffer[i].m_middlePosition - position) < 1f)
			{
				return (ushort)i;
			}
		}
		return 0;
	}

	// A row or panel template as its prefab holds it: the control beside a UI component, its public UI fields filled
	// with children of their names (a dropdown with its trigger button).
	private static void Template(GameObject templates, string name, Type root, Type control)
	{
		GameObject go = new GameObject(name);
		go.SetActive(false);
		go.transform.SetParent(templates.transform, false);
		go.AddComponent(root);
		Component c = go.AddComponent(control);
		foreach (FieldInfo field in control.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => typeof(UIComponent).IsAssignableFrom(f.FieldType)))
		{
			UIComponent child = ModTests.AddChild(go, field.FieldType, field.Name.Substring(2));
			field.SetValue(c, child);
			FieldInfo trigger = child.GetType().GetField("triggerButton");
			trigger?.SetValue(child, ModTests.AddChild(child.gameObject, typeof(UIButton), "Button"));
		}
	}

	private static T Row<T>(RoadEditorPanel panel, Func<T, bool> match) where T : Component
	{
		return panel.m_Container.GetComponentsInChildren<T>().Single(match);
	}

	// The road editor as the asset editor opens it for a road: a tab of the road's properties lists its lanes,
	// segments and nodes; a lane opens beside it and its width is typed in; one of its props opens beside that, and
	// a start-node flag ticked in its list is the prop's.
	[Fact]
	public void RoadEditorListsTheRoadsPartsAndEditsThem()
	{
		NetInfo road = MakeRoad(false);
		NetLaneProps props = ScriptableObject.CreateInstance<NetLaneProps>();
		props.m_props = new[] { new NetLaneProps.Prop() };
		road.m_lanes[1].m_laneProps = props;
		road.m_segments = new[] { new NetInfo.Segment() };
		road.m_nodes = new[] { new NetInfo.Node() };
		GameObject templates = new GameObject("Road Editor Templates");
		templates.AddComponent<UITemplateManager>();
		Template(templates, RoadEditorMainPanel.kTabstripButton, typeof(UIButton), typeof(UICustomControl));
		Template(templates, RoadEditorMainPanel.kElevationPanel, typeof(UIPanel), typeof(RoadEditorPanel));
		Template(templates, RoadEditorPanel.kSidePanel, typeof(UIPanel), typeof(RoadEditorPanel));
		Template(templates, RoadEditorPanel.kCollapsiblePanel, typeof(UIPanel), typeof(RoadEditorCollapsiblePanel));
		Template(templates, RoadEditorPanel.kAddButton, typeof(UIButton), typeof(RoadEditorAddButton));
		Template(templates, RoadEditorPanel.kToggle, typeof(UIPanel), typeof(RoadEditorPanel).Assembly.GetType("RoadEditorDynamicPropertyToggle"));
		Template(templates, RoadEditorPanel.kFloatSet, typeof(UIPanel), typeof(REFloatSet));
		Template(templates, RoadEditorPanel.kIntSet, typeof(UIPanel), typeof(REIntSet));
		Template(templates, RoadEditorPanel.kBoolSet, typeof(UIPanel), typeof(REBoolSet));
		Template(templates, RoadEditorPanel.kVectorSet, typeof(UIPanel), typeof(REVectorSet));
		Template(templates, RoadEditorPanel.kEnumSet, typeof(UIPanel), typeof(REEnumSet));
		Template(templates, RoadEditorPanel.kEnumBitmaskSet, typeof(UIPanel), typeof(REEnumBitmaskSet));
		Template(templates, RoadEditorPanel.kRefSet, typeof(UIPanel), typeof(RERefSet));
		UIComponent screen = UIView.GetAView().AddUIComponent(typeof(UIPanel));
		screen.name = "FullScreenContainer";
		RoadEditorMainPanel main = ModTests.BuildPanel<RoadEditorMainPanel>(delegate (UIPanel p)
		{
			UITabstrip tabs = (UITabstrip)ModTests.AddChild(p.gameObject, typeof(UITabstrip), "Tabstrip");
			tabs.tabPages = (UITabContainer)ModTests.AddChild(p.gameObject, typeof(UITabContainer), "Pages");
			p.GetComponent<RoadEditorMainPanel>().m_ElevationsTabstrip = tabs;
		});
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				main.Reset(road);
				RoadEditorPanel basic = main.m_ElevationsTabstrip.tabContainer.Find("BasicPanel").GetComponent<RoadEditorPanel>();
				Assert.Equal(new[] { "Properties", "Lanes", "Segments", "Nodes" }, basic.m_Container.GetComponentsInChildren<RoadEditorCollapsiblePanel>().Select(g => g.LabelButton.text));
				Row<UIButton>(basic, b => b.text == "Vehicle, Car, -2").SimulateClick();
				RoadEditorPanel lane = screen.GetComponentInChildren<RoadEditorPanel>();
				UITextField width = Row<REFloatSet>(lane, r => r.m_Label.text == "Width").m_Input;
				width.Focus();
				width.text = "4.5";
				width.Unfocus();
				Assert.Equal(4.5f, road.m_lanes[1].m_width);
				Row<UIButton>(lane, b => b.text == "New prop").SimulateClick();
				RoadEditorPanel prop = screen.GetComponentsInChildren<RoadEditorPanel>().Single(r => r.m_Caption.text == "Lane Prop Properties");
				UICheckboxDropDown flags = Row<REEnumBitmaskSet>(prop, r => r.m_Label.text == "Start Flags Required").m_DropDown;
				flags.SimulateClick();
				ModTests.Field<System.Collections.Generic.List<bool>>(flags, "m_Checked")[flags.GetIndex("End")] = true;
				flags.SimulateClick();
				Assert.Equal(NetNode.Flags.End, props.m_props[0].m_startFlagsRequired);
				EngineHost.RunFrame();
			}));
		}
		finally
		{
			UnityEngine.Object.Destroy(main.gameObject);
			UnityEngine.Object.Destroy(screen.gameObject);
			UnityEngine.Object.Destroy(templates);
			UnityEngine.Object.Destroy(props);
		}
	}
}
