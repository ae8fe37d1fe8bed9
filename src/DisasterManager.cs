/*
 * Keeps the list of disasters and drives them: each simulation step passes every created,
 * undeleted disaster to its prefab's DisasterAI. The AI moves the disaster through its phases and
 * reports back here for detection and other changes. Disasters are created in free slots or
 * appended, released with the list shrinking to its highest live slot, and saved and loaded by the
 * nested Data container. In game mode a random disaster may start once the cooldown has built up.
 * Listeners of the detected list are told through the main-thread dispatcher, and a relay created
 * after data updates is told of creation and detection.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Threading;
using UnityEngine;

// Owns the disasters: their list (slot 0 reserved), which have been detected, which one the camera
// follows, their names, evacuation, and random disasters that start now and then by the set
// probability once the cooldown since the last one has passed.
public class DisasterManager : SimulationManagerBase<DisasterManager, DisasterProperties>, ISimulationManager, IRenderableManager, IAudibleManager
{
	/// <summary>
	/// CreateDisaster stops appending when the list holds 256 slots, so disaster ids stay in
	/// 1..255.
	/// </summary>
	public const int MAX_DISASTER_COUNT = 256;
	// Frames that must pass after a disaster before a random one may start.
	public const int RANDOM_DISASTER_COOLDOWN = 65536;

	[NonSerialized]
	public FastList<DisasterData> m_disasters;
	[NonSerialized]
	public int m_disasterCount;
	[NonSerialized]
	public int m_randomDisasterCooldown;
	[NonSerialized]
	public float m_randomDisastersProbability;
	[NonSerialized]
	public bool m_disableAutomaticFollow;
	[NonSerialized]
	public bool m_disableCameraShake;
	[NonSerialized]
	public MaterialPropertyBlock m_materialBlock;
	[NonSerialized]
	public int ID_Color;
	[NonSerialized]
	public DisasterWrapper m_DisasterWrapper;

	/// <summary>
	/// Raised on the main thread through DetectedDisastersUpdated, never directly from the
	/// simulation.
	/// </summary>
	public event Action m_detectedDisastersUpdated;

	private bool m_markersVisible = true;
	private int m_hazardMapVisible;
	private bool m_evacuating;
	/// <summary>
	/// The id of the followed disaster, or 0. Releasing that disaster, ClearAll and loading all
	/// reset it.
	/// </summary>
	private ushort m_followedDisaster;

	public bool MarkersVisible
	{
		get { return m_markersVisible; }
		set { m_markersVisible = value; }
	}

	// One bit for each hazard sub-mode shown.
	public int HazardMapVisible
	{
		get { return m_hazardMapVisible; }
		set { m_hazardMapVisible = value; }
	}

	protected override void Awake()
	{
		base.Awake();
		// The capacity is the limit plus one, and the placeholder in slot 0 is added before any
		// real disaster, so real ids start at 1.
		m_disasters = new FastList<DisasterData>();
		m_disasters.EnsureCapacity(MAX_DISASTER_COUNT + 1);
		m_disasters.Add(default(DisasterData));
		m_materialBlock = new MaterialPropertyBlock();
		ID_Color = Shader.PropertyToID("_Color");
		bool enabled = new SavedBool(Settings.randomDisastersEnabled, Settings.gameSettingsFile, DefaultSettings.randomDisastersEnabled, true).value;
		float probability = new SavedFloat(Settings.randomDisastersProbability, Settings.gameSettingsFile, DefaultSettings.randomDisastersProbability, true).value;
		m_randomDisastersProbability = enabled ? probability : 0f;
		// The relay is dropped whenever a level unloads, so a new one is made on the next
		// UpdateData.
		Singleton<LoadingManager>.instance.m_levelUnloaded += ReleaseRelay;
	}

	private void OnDestroy()
	{
		ReleaseRelay();
	}

	private void CreateRelay()
	{
		if (m_DisasterWrapper == null)
		{
			m_DisasterWrapper = new DisasterWrapper(this);
		}
	}

	private void ReleaseRelay()
	{
		if (m_DisasterWrapper != null)
		{
			m_DisasterWrapper.Release();
			m_DisasterWrapper = null;
		}
	}

	// Each disaster's chance to start by itself: the map's setting of that name, else the prefab's own.
	public override void InitializeProperties(DisasterProperties properties)
	{
		base.InitializeProperties(properties);
		int count = PrefabCollection<DisasterInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			DisasterInfo info = PrefabCollection<DisasterInfo>.GetLoaded((uint)i);
			if (info == null)
			{
				continue;
			}
			// Each prefab is reset to its own probability first, so a map without a matching entry
			// falls back to it. If several entries share a name, the first one wins.
			info.m_finalRandomProbability = info.m_randomProbability;
			if (properties.m_disasterSettings != null)
			{
				for (int j = 0; j < properties.m_disasterSettings.Length; j++)
				{
					if (properties.m_disasterSettings[j].m_disasterName == info.gameObject.name)
					{
						info.m_finalRandomProbability = properties.m_disasterSettings[j].m_randomProbability;
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the first loaded prefab whose AI is T or derives from it, or null if there is none.
	/// </summary>
	public static DisasterInfo FindDisasterInfo<T>() where T : DisasterAI
	{
		int count = PrefabCollection<DisasterInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			DisasterInfo info = PrefabCollection<DisasterInfo>.GetLoaded((uint)i);
			if (info != null && info.m_disasterAI is T)
			{
				return info;
			}
		}
		return null;
	}

	// The nearest live disaster of that kind, or 0.
	public ushort FindDisaster<T>(Vector3 position) where T : DisasterAI
	{
		ushort best = 0;
		float bestDistance = float.MaxValue;
		for (int i = 1; i < m_disasters.m_size; i++)
		{
			// Slots that are free, deleted or finished are skipped.
			if ((m_disasters.m_buffer[i].m_flags & (DisasterData.Flags.Created | DisasterData.Flags.Deleted | DisasterData.Flags.Finished)) != DisasterData.Flags.Created)
			{
				continue;
			}
			DisasterInfo info = m_disasters.m_buffer[i].Info;
			if (info != null && info.m_disasterAI is T)
			{
				// Squared XZ distance is enough for finding the nearest, and the strict comparison
				// keeps the lower id on a tie.
				float distance = VectorUtils.LengthSqrXZ(m_disasters.m_buffer[i].m_targetPosition - position);
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = (ushort)i;
				}
			}
		}
		return best;
	}

	public bool CheckLimits()
	{
		// True while fewer than 251 disasters exist.
		return m_disasterCount < MAX_DISASTER_COUNT - 5;
	}

	public bool CreateDisaster(out ushort disaster, DisasterInfo info)
	{
		disaster = 0;
		if (info == null)
		{
			return false;
		}
		// The first free slot is reused. Only when none is free does the list grow. For example,
		// with slots 1 to 3 in use and size 4, the new disaster gets id 4 and size becomes 5.
		for (int i = 1; i < m_disasters.m_size; i++)
		{
			if (m_disasters.m_buffer[i].m_flags == DisasterData.Flags.None)
			{
				disaster = (ushort)i;
				break;
			}
		}
		if (disaster == 0)
		{
			if (m_disasters.m_size >= MAX_DISASTER_COUNT)
			{
				return false;
			}
			disaster = (ushort)m_disasters.m_size;
			m_disasters.Add(default(DisasterData));
		}
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		DisasterData data = default(DisasterData);
		data.m_flags = DisasterData.Flags.Created;
		data.Info = info;
		data.m_randomSeed = simulation.m_randomizer.ULong64();
		// The fresh record holds only Created, the prefab and a seed from the simulation
		// randomizer. The AI's CreateDisaster then resets its counters in the buffer by reference.
		m_disasters.m_buffer[disaster] = data;
		// The disaster owns a group: what it creates or strikes joins it, and the AIs count its members.
		InstanceID id = default(InstanceID);
		id.Disaster = disaster;
		InstanceManager.Group group = new InstanceManager.Group();
		group.m_ownerInstance = id;
		Singleton<InstanceManager>.instance.SetGroup(id, group);
		info.m_disasterAI.CreateDisaster(disaster, ref m_disasters.m_buffer[disaster]);
		m_disasterCount++;
		if (m_DisasterWrapper != null)
		{
			m_DisasterWrapper.OnDisasterCreated(disaster);
		}
		return true;
	}

	public void ReleaseDisaster(ushort disaster)
	{
		// Id 0, ids past the list and free slots are ignored, so releasing twice is harmless.
		if (disaster == 0 || disaster >= m_disasters.m_size || m_disasters.m_buffer[disaster].m_flags == DisasterData.Flags.None)
		{
			return;
		}
		InstanceID id = default(InstanceID);
		id.Disaster = disaster;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		if (m_followedDisaster == disaster)
		{
			m_followedDisaster = 0;
		}
		// Zeroing the record marks the slot free for CreateDisaster.
		m_disasters.m_buffer[disaster] = default(DisasterData);
		m_disasterCount--;
		// Free slots at the end are dropped, so the list ends at the highest live disaster.
		while (m_disasters.m_size > 1 && m_disasters.m_buffer[m_disasters.m_size - 1].m_flags == DisasterData.Flags.None)
		{
			// For example, with size 5, slot 3 free and slot 4 released, size drops to 3.
			m_disasters.m_size--;
		}
	}

	public void ClearAll()
	{
		// Releasing from the top down lets each call shrink the list. Afterwards the fields are
		// reset outright, in case any slot was left behind.
		for (int i = m_disasters.m_size - 1; i >= 1; i--)
		{
			ReleaseDisaster((ushort)i);
		}
		m_disasters.m_size = 1;
		m_disasterCount = 0;
		m_followedDisaster = 0;
		m_evacuating = false;
	}

	public void DetectDisaster(ushort disaster, bool located)
	{
		DisasterData.Flags flags = m_disasters.m_buffer[disaster].m_flags;
		// Sets Detected, adds Located if asked, and clears UnDetected. When this changes nothing,
		// no event is raised.
		DisasterData.Flags newFlags = (flags | DisasterData.Flags.Detected | (located ? DisasterData.Flags.Located : DisasterData.Flags.None)) & ~DisasterData.Flags.UnDetected;
		if (newFlags == flags)
		{
			return;
		}
		m_disasters.m_buffer[disaster].m_flags = newFlags;
		// The relay hears only the first detection. The list event fires on every change,
		// including one that only adds Located.
		if ((flags & DisasterData.Flags.Detected) == 0 && m_DisasterWrapper != null)
		{
			m_DisasterWrapper.OnDisasterDetected(disaster);
		}
		DetectedDisastersUpdated();
	}

	public void UnDetectDisaster(ushort disaster)
	{
		DisasterData.Flags flags = m_disasters.m_buffer[disaster].m_flags;
		// A disaster that is neither detected nor located is left alone; otherwise both flags give
		// way to UnDetected.
		if ((flags & (DisasterData.Flags.Detected | DisasterData.Flags.Located)) == 0)
		{
			return;
		}
		m_disasters.m_buffer[disaster].m_flags = (flags & ~(DisasterData.Flags.Detected | DisasterData.Flags.Located)) | DisasterData.Flags.UnDetected;
		DetectedDisastersUpdated();
	}

	public void DetectedDisastersUpdated()
	{
		// The handler is read when the dispatched delegate runs on the main thread, not when this
		// is called from the simulation.
		ThreadHelper.dispatcher.Dispatch(delegate
		{
			Action handler = m_detectedDisastersUpdated;
			if (handler != null)
			{
				handler();
			}
		});
	}

	// The camera follows the disaster unless automatic following is off.
	public void FollowDisaster(ushort disaster)
	{
		if (m_disableAutomaticFollow || disaster == 0)
		{
			return;
		}
		// Following needs both the Follow flag and m_followedDisaster, and IsFollowing checks
		// both.
		m_disasters.m_buffer[disaster].m_flags |= DisasterData.Flags.Follow;
		m_followedDisaster = disaster;
		InstanceID id = default(InstanceID);
		id.Disaster = disaster;
		Singleton<InstanceManager>.instance.FollowInstance(id);
	}

	public bool IsFollowing(ushort disaster)
	{
		return disaster != 0 && disaster == m_followedDisaster && (m_disasters.m_buffer[disaster].m_flags & DisasterData.Flags.Follow) != 0;
	}

	// Starts (or with release set, ends) the evacuation of every shelter.
	public void EvacuateAll(bool release)
	{
		// m_evacuating gates IsEvacuating. The loop sets every Disaster-service building with a
		// prefab to emptying, or back.
		m_evacuating = !release;
		BuildingManager buildings = Singleton<BuildingManager>.instance;
		FastList<ushort> shelters = buildings.GetServiceBuildings(ItemClass.Service.Disaster);
		for (int i = 0; i < shelters.m_size; i++)
		{
			ushort building = shelters.m_buffer[i];
			BuildingInfo info = buildings.m_buildings.m_buffer[building].Info;
			if (info != null)
			{
				info.m_buildingAI.SetEmptying(building, ref buildings.m_buildings.m_buffer[building], !release);
			}
		}
	}

	// True while evacuating and a located disaster threatens the point (within 500 units).
	public bool IsEvacuating(Vector3 position)
	{
		if (!m_evacuating)
		{
			return false;
		}
		for (int i = 1; i < m_disasters.m_size; i++)
		{
			// 250000 is 500 squared, compared against the squared XZ distance from the disaster's
			// target.
			if ((m_disasters.m_buffer[i].m_flags & (DisasterData.Flags.Located | DisasterData.Flags.Finished)) == DisasterData.Flags.Located && VectorUtils.LengthSqrXZ(m_disasters.m_buffer[i].m_targetPosition - position) < 250000f)
			{
				return true;
			}
		}
		return false;
	}

	public string GetDisasterName(ushort disaster)
	{
		// A custom name is used if the name store has one; otherwise the AI makes the name. The
		// result is null when the disaster has no prefab.
		if ((m_disasters.m_buffer[disaster].m_flags & DisasterData.Flags.CustomName) != 0)
		{
			InstanceID id = default(InstanceID);
			id.Disaster = disaster;
			string name = Singleton<InstanceManager>.instance.GetName(id);
			if (name != null)
			{
				return name;
			}
		}
		DisasterInfo info = m_disasters.m_buffer[disaster].Info;
		return (info != null) ? info.m_disasterAI.GenerateName(disaster, ref m_disasters.m_buffer[disaster]) : null;
	}

	/// <summary>
	/// This is an iterator, so nothing happens until the first MoveNext, which applies the name and
	/// yields whether the id was live. An empty or null name clears the custom name.
	/// </summary>
	public IEnumerator<bool> SetDisasterName(ushort disaster, string name)
	{
		bool result = false;
		if (disaster != 0 && disaster < m_disasters.m_size && m_disasters.m_buffer[disaster].m_flags != DisasterData.Flags.None)
		{
			InstanceID id = default(InstanceID);
			id.Disaster = disaster;
			if (string.IsNullOrEmpty(name))
			{
				m_disasters.m_buffer[disaster].m_flags &= ~DisasterData.Flags.CustomName;
				Singleton<InstanceManager>.instance.SetName(id, null);
			}
			else
			{
				m_disasters.m_buffer[disaster].m_flags |= DisasterData.Flags.CustomName;
				Singleton<InstanceManager>.instance.SetName(id, name);
			}
			result = true;
		}
		yield return result;
	}

	// A disaster that may start by itself, picked by the prefabs' probabilities, at a random point
	// of an owned tile.
	public void StartRandomDisaster()
	{
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		List<DisasterInfo> infos = new List<DisasterInfo>();
		int total = 0;
		int count = PrefabCollection<DisasterInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			DisasterInfo info = PrefabCollection<DisasterInfo>.GetLoaded((uint)i);
			if (info != null && info.m_disasterAI != null && info.m_disasterAI.CanSelfTrigger() && info.m_finalRandomProbability > 0)
			{
				infos.Add(info);
				// The total is the sum of the weights. For example, with weights 30 and 10 the
				// total is 40, and a pick of 35 gives 35-30 = 5, then 5-10 = -5, choosing the
				// second prefab.
				total += info.m_finalRandomProbability;
			}
		}
		if (total == 0)
		{
			return;
		}
		int pick = simulation.m_randomizer.Int32((uint)total);
		DisasterInfo chosen = null;
		for (int j = 0; j < infos.Count; j++)
		{
			pick -= infos[j].m_finalRandomProbability;
			if (pick < 0)
			{
				chosen = infos[j];
				break;
			}
		}
		GameAreaManager areas = Singleton<GameAreaManager>.instance;
		int startX;
		int startZ;
		areas.GetStartTile(out startX, out startZ);
		Vector3 position = areas.GetAreaPositionSmooth(startX, startZ);
		// The target lies within about 960 units, on each axis, of the start tile's position. Its
		// height is the ground or water surface there.
		position.x += simulation.m_randomizer.Int32(-960, 960);
		position.z += simulation.m_randomizer.Int32(-960, 960);
		position.y = Singleton<TerrainManager>.instance.SampleRawHeightSmoothWithWater(position, false, 0f);
		ushort disaster;
		if (chosen != null && CreateDisaster(out disaster, chosen))
		{
			m_disasters.m_buffer[disaster].m_targetPosition = position;
			// The angle is a whole number of degrees from 0 to 359, turned into radians. The
			// intensity is drawn between 10 and 100.
			m_disasters.m_buffer[disaster].m_angle = simulation.m_randomizer.Int32(360u) * ((float)Math.PI / 180f);
			m_disasters.m_buffer[disaster].m_intensity = (byte)simulation.m_randomizer.Int32(10, 100);
			// SelfTrigger is set before StartNow, so StartDisaster does not mark the disaster as
			// located.
			m_disasters.m_buffer[disaster].m_flags |= DisasterData.Flags.SelfTrigger;
			chosen.m_disasterAI.StartNow(disaster, ref m_disasters.m_buffer[disaster]);
			// The cooldown restarts only when a disaster was actually created.
			m_randomDisasterCooldown = 0;
		}
	}

	protected override void SimulationStepImpl(int subStep)
	{
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		for (int i = 1; i < m_disasters.m_size; i++)
		{
			if ((m_disasters.m_buffer[i].m_flags & (DisasterData.Flags.Created | DisasterData.Flags.Deleted)) == DisasterData.Flags.Created)
			{
				DisasterInfo info = m_disasters.m_buffer[i].Info;
				if (info != null)
				{
					// Each AI advances its own disaster by at most one phase per step.
					info.m_disasterAI.SimulationStep((ushort)i, ref m_disasters.m_buffer[i]);
				}
			}
		}
		ToolController tools = Singleton<ToolManager>.instance.m_properties;
		// Random disasters run only when the tool mode includes Game; disasters already running
		// are stepped in every mode.
		if (tools == null || (tools.m_mode & ItemClass.Availability.Game) == 0)
		{
			return;
		}
		m_randomDisasterCooldown = Mathf.Min(m_randomDisasterCooldown + 1, RANDOM_DISASTER_COOLDOWN);
		// Past the cooldown, each 256 frames a random disaster starts with the set probability
		// (0..1) spread over 256 checks.
		if (m_randomDisastersProbability > 0f && m_randomDisasterCooldown >= RANDOM_DISASTER_COOLDOWN && (Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF) == 0)
		{
			// For example, probability 0.5 gives round(0.5 * 100000 / 256) = 195, so each check
			// succeeds 195 times in 100000.
			if (Singleton<SimulationManager>.instance.m_randomizer.Int32(100000u) < Mathf.RoundToInt(m_randomDisastersProbability * 100000f / 256f))
			{
				StartRandomDisaster();
			}
		}
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		// The relay maps the mod API's disaster types to the loaded prefabs, so it is made once they are bound.
		CreateRelay();
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		// Registers this manager's save data with the serializer.
		data.Add(new Data());
	}

	/// <summary>
	/// The explicit interface members forward to the base class methods.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	/// <summary>
	/// Save format: the slot count, the flags of slots 1 and up, the prefab indices of live slots,
	/// the fields of each live slot, then the cooldown and the evacuation flag. Deserialize must
	/// read these in exactly the same order.
	/// </summary>
	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "DisasterManager");
			DisasterManager instance = Singleton<DisasterManager>.instance;
			DisasterData[] disasters = instance.m_disasters.m_buffer;
			int size = instance.m_disasters.m_size;
			s.WriteUInt16((uint)size);
			// The flags of every slot come first; the reader takes the rest only for live slots.
			for (int i = 1; i < size; i++)
			{
				s.WriteInt32((int)disasters[i].m_flags);
			}
			// The finally block makes sure EndSerialize runs even if writing a prefab index
			// throws.
			try
			{
				PrefabCollection<DisasterInfo>.BeginSerialize(s);
				for (int i = 1; i < size; i++)
				{
					if (disasters[i].m_flags != DisasterData.Flags.None)
					{
						PrefabCollection<DisasterInfo>.Serialize(disasters[i].m_infoIndex);
					}
				}
			}
			finally
			{
				PrefabCollection<DisasterInfo>.EndSerialize(s);
			}
			for (int i = 1; i < size; i++)
			{
				if (disasters[i].m_flags == DisasterData.Flags.None)
				{
					continue;
				}
				s.WriteVector3(disasters[i].m_targetPosition);
				s.WriteULong64(disasters[i].m_randomSeed);
				s.WriteUInt32(disasters[i].m_startFrame);
				s.WriteUInt32(disasters[i].m_activationFrame);
				s.WriteFloat(disasters[i].m_angle);
				s.WriteUInt8(disasters[i].m_intensity);
				s.WriteUInt32(disasters[i].m_casualtiesCount);
				s.WriteUInt16(disasters[i].m_collapsedCount);
				s.WriteUInt16(disasters[i].m_buildingFireCount);
				s.WriteUInt32(disasters[i].m_treeFireCount);
			}
			s.WriteInt32(instance.m_randomDisasterCooldown);
			s.WriteBool(instance.m_evacuating);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "DisasterManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "DisasterManager");
			DisasterManager instance = Singleton<DisasterManager>.instance;
			// The size is at least 1 so slot 0 always exists, and the capacity keeps room for the
			// full limit plus one.
			int size = Mathf.Max(1, (int)s.ReadUInt16());
			instance.m_disasters.Clear();
			instance.m_disasters.EnsureCapacity(Mathf.Max(size, MAX_DISASTER_COUNT) + 1);
			for (int i = 0; i < size; i++)
			{
				instance.m_disasters.Add(default(DisasterData));
			}
			DisasterData[] disasters = instance.m_disasters.m_buffer;
			instance.m_disasterCount = 0;
			for (int i = 1; i < size; i++)
			{
				disasters[i].m_flags = (DisasterData.Flags)s.ReadInt32();
				if (disasters[i].m_flags != DisasterData.Flags.None)
				{
					// The live count is rebuilt from the flags rather than saved.
					instance.m_disasterCount++;
				}
			}
			PrefabCollection<DisasterInfo>.BeginDeserialize(s);
			for (int i = 1; i < size; i++)
			{
				if (disasters[i].m_flags != DisasterData.Flags.None)
				{
					disasters[i].m_infoIndex = (ushort)PrefabCollection<DisasterInfo>.Deserialize(true);
				}
			}
			PrefabCollection<DisasterInfo>.EndDeserialize(s);
			for (int i = 1; i < size; i++)
			{
				if (disasters[i].m_flags == DisasterData.Flags.None)
				{
					continue;
				}
				disasters[i].m_targetPosition = s.ReadVector3();
				disasters[i].m_randomSeed = s.ReadULong64();
				disasters[i].m_startFrame = s.ReadUInt32();
				disasters[i].m_activationFrame = s.ReadUInt32();
				disasters[i].m_angle = s.ReadFloat();
				disasters[i].m_intensity = (byte)s.ReadUInt8();
				disasters[i].m_casualtiesCount = s.ReadUInt32();
				disasters[i].m_collapsedCount = (ushort)s.ReadUInt16();
				disasters[i].m_buildingFireCount = (ushort)s.ReadUInt16();
				disasters[i].m_treeFireCount = s.ReadUInt32();
			}
			instance.m_randomDisasterCooldown = s.ReadInt32();
			instance.m_evacuating = s.ReadBool();
			// No disaster is followed after loading.
			instance.m_followedDisaster = 0;
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "DisasterManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "DisasterManager");
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			// Binding runs after the essential scenes have loaded, so the prefab indices read in
			// Deserialize can be matched to loaded prefabs.
			PrefabCollection<DisasterInfo>.BindPrefabs();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "DisasterManager");
		}
	}
}
