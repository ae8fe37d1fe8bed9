/*
 * Keeps three slot arrays (citizens, citizen units and walking instances) with their live counts,
 * and creates, links and frees their items. A citizen points to its instance and an instance back
 * to its citizen, while a building or vehicle owns a chain of units joined through m_nextUnit.
 * Each frame the simulation takes a sixteenth of the instance slots and hands every created,
 * undeleted instance with a prefab to that prefab's AI. Names come from a custom name stored in
 * the InstanceManager, then from the AI, then from the locale lists. The nested Data class saves
 * and loads the arrays, and its AfterDeserialize must run after Deserialize to rebuild the links
 * and counts that are not saved.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the people and animals: the citizens, the units that hold five citizens each for a building's
// homes, jobs, visitors, students or a vehicle's passengers, and the instances walking the world,
// with their names. Steps each living instance every 16 frames.
public class CitizenManager : SimulationManagerBase<CitizenManager, CitizenProperties>, ISimulationManager, IRenderableManager, IAudibleManager
{
	/// <summary>
	/// Capacities of the three arrays. Saves write citizen and unit ids in 24 bits, which is enough
	/// for 1048576 citizens and 524288 units.
	/// </summary>
	public const int MAX_CITIZEN_COUNT = 1048576;
	public const int MAX_UNIT_COUNT = 524288;
	public const int MAX_INSTANCE_COUNT = 65536;
	/// <summary>
	/// Seats per unit. CreateUnits divides the worker, visitor, passenger and student counts by
	/// this, rounding up.
	/// </summary>
	public const int CITIZENS_PER_UNIT = 5;

	[NonSerialized]
	public Array32<Citizen> m_citizens;
	[NonSerialized]
	public Array32<CitizenUnit> m_units;
	[NonSerialized]
	public Array16<CitizenInstance> m_instances;
	/// <summary>
	/// The live counts are always recomputed as ItemCount minus one, leaving out the item held back
	/// in Awake.
	/// </summary>
	[NonSerialized]
	public int m_citizenCount;
	[NonSerialized]
	public int m_unitCount;
	[NonSerialized]
	public int m_instanceCount;
	[NonSerialized]
	public AudioGroup m_audioGroup;
	/// <summary>
	/// Hashes of the Animator parameters Speed and State, computed once in Awake.
	/// </summary>
	[NonSerialized]
	public int ID_Speed;
	[NonSerialized]
	public int ID_State;

	protected override void Awake()
	{
		base.Awake();
		m_citizens = new Array32<Citizen>(MAX_CITIZEN_COUNT);
		m_units = new Array32<CitizenUnit>(MAX_UNIT_COUNT);
		m_instances = new Array16<CitizenInstance>(MAX_INSTANCE_COUNT);
		m_audioGroup = new AudioGroup(5, new SavedFloat(Settings.effectAudioVolume, Settings.gameSettingsFile, DefaultSettings.effectAudioVolume, true));
		ID_Speed = Animator.StringToHash("Speed");
		ID_State = Animator.StringToHash("State");
		// One item of each array is created here and given no data, so it is never handed out.
		// Throughout this class id 0 means none, and every count subtracts this held-back item.
		uint reserved;
		m_citizens.CreateItem(out reserved);
		m_units.CreateItem(out reserved);
		ushort reservedInstance;
		m_instances.CreateItem(out reservedInstance);
	}

	/// <summary>
	/// Takes a free citizen slot chosen with the randomizer and fills a fresh record: only Created
	/// is set, with the given age and health and wellbeing at 50. The family is cast to a byte, so
	/// only its low eight bits are kept (300 becomes 44), and GenerateCitizenName seeds the family
	/// name from it. When the array is full, citizen is 0 and the result is false.
	/// </summary>
	public bool CreateCitizen(out uint citizen, int age, int family, ref Randomizer randomizer)
	{
		if (!m_citizens.CreateItem(out citizen, ref randomizer))
		{
			citizen = 0u;
			return false;
		}
		Citizen data = default(Citizen);
		data.m_flags = Citizen.Flags.Created;
		data.Age = age;
		data.m_family = (byte)family;
		data.m_health = 50;
		data.m_wellbeing = 50;
		m_citizens.m_buffer[citizen] = data;
		m_citizenCount = (int)(m_citizens.ItemCount() - 1);
		return true;
	}

	/// <summary>
	/// Id 0 and free slots (flags None) are ignored, so releasing twice does nothing. The walking
	/// instance is released first, which clears its back-link, then the InstanceManager entry. The
	/// flags are cleared before ReleaseItem, and that marks the slot free for the checks used all
	/// over this class.
	/// </summary>
	public void ReleaseCitizen(uint citizen)
	{
		if (citizen == 0 || m_citizens.m_buffer[citizen].m_flags == Citizen.Flags.None)
		{
			return;
		}
		ushort instance = m_citizens.m_buffer[citizen].m_instance;
		if (instance != 0)
		{
			ReleaseCitizenInstance(instance);
		}
		InstanceID id = default(InstanceID);
		id.Citizen = citizen;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		m_citizens.m_buffer[citizen].m_flags = Citizen.Flags.None;
		m_citizens.ReleaseItem(citizen);
		m_citizenCount = (int)(m_citizens.ItemCount() - 1);
	}

	/// <summary>
	/// The slot is filled and the citizen pointed at its new instance before the AI's
	/// CreateInstance runs, so the AI sees both links. A citizen of 0 makes an instance with no
	/// citizen, as SpawnAnimals does for animals.
	/// </summary>
	public bool CreateCitizenInstance(out ushort instance, ref Randomizer randomizer, CitizenInfo info, uint citizen)
	{
		if (!m_instances.CreateItem(out instance, ref randomizer))
		{
			instance = 0;
			return false;
		}
		CitizenInstance data = default(CitizenInstance);
		data.m_flags = CitizenInstance.Flags.Created;
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		data.m_citizen = citizen;
		m_instances.m_buffer[instance] = data;
		if (citizen != 0)
		{
			m_citizens.m_buffer[citizen].m_instance = instance;
		}
		info.m_citizenAI.CreateInstance(instance, ref m_instances.m_buffer[instance]);
		m_instanceCount = (int)(m_instances.ItemCount() - 1);
		return true;
	}

	/// <summary>
	/// The AI releases the instance while its record is still intact. The citizen's link is cleared
	/// only if it still points to this instance, so a citizen already linked to another instance
	/// keeps that link.
	/// </summary>
	public void ReleaseCitizenInstance(ushort instance)
	{
		if (instance == 0 || m_instances.m_buffer[instance].m_flags == CitizenInstance.Flags.None)
		{
			return;
		}
		CitizenInfo info = m_instances.m_buffer[instance].Info;
		if (info != null)
		{
			info.m_citizenAI.ReleaseInstance(instance, ref m_instances.m_buffer[instance]);
		}
		uint citizen = m_instances.m_buffer[instance].m_citizen;
		if (citizen != 0 && m_citizens.m_buffer[citizen].m_instance == instance)
		{
			m_citizens.m_buffer[citizen].m_instance = 0;
		}
		InstanceID id = default(InstanceID);
		id.CitizenInstance = instance;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		m_instances.m_buffer[instance].m_flags = CitizenInstance.Flags.None;
		m_instances.ReleaseItem(instance);
		m_instanceCount = (int)(m_instances.ItemCount() - 1);
	}

	// The walking (spawned) citizen instance nearest to the ray's start that the ray passes
	// through, each taken as a ball around its middle as wide as it is tall.
	public bool RayCast(Segment3 ray, CitizenInstance.Flags ignoreFlags, out Vector3 hit, out ushort instanceIndex)
	{
		hit = Vector3.zero;
		instanceIndex = 0;
		float nearest = float.MaxValue;
		// Slot 0 is skipped. A candidate must have Created and Character set, Deleted clear, and
		// none of ignoreFlags.
		for (int i = 1; i < m_instances.m_size; i++)
		{
			CitizenInstance.Flags flags = m_instances.m_buffer[i].m_flags;
			if ((flags & (CitizenInstance.Flags.Created | CitizenInstance.Flags.Deleted | CitizenInstance.Flags.Character)) != (CitizenInstance.Flags.Created | CitizenInstance.Flags.Character) || (flags & ignoreFlags) != CitizenInstance.Flags.None)
			{
				continue;
			}
			CitizenInfo info = m_instances.m_buffer[i].Info;
			if (info == null)
			{
				continue;
			}
			// The ball's centre is half the prefab's height above the last frame's position. Its
			// radius is the larger of the prefab's radius and half its height, so a person 1.8
			// tall with radius 0.3 gets a ball of radius 0.9 centred 0.9 up.
			Vector3 center = m_instances.m_buffer[i].GetLastFrameData().m_position + new Vector3(0f, info.m_height * 0.5f, 0f);
			float radius = Mathf.Max(info.m_radius, info.m_height * 0.5f);
			// Nearest means the smallest distance from the ray's start to the ball's centre, not
			// to the point where the ray enters the ball.
			if (Segment3.DistanceSqr(ray.a, ray.b, center) <= radius * radius && Vector3.SqrMagnitude(center - ray.a) < nearest)
			{
				nearest = Vector3.SqrMagnitude(center - ray.a);
				hit = center;
				instanceIndex = (ushort)i;
			}
		}
		return instanceIndex != 0;
	}

	// A chain of units for a building or vehicle: one unit a household, and one unit for every five
	// workers, visitors, passengers or students.
	public bool CreateUnits(out uint firstUnit, ref Randomizer randomizer, ushort building, ushort vehicle, int homeCount, int workCount, int visitCount, int passengerCount, int studentCount)
	{
		// Units are chained in a fixed order: homes, work, visit, vehicle, student. Each count of
		// people is rounded up to whole units, so 12 workers take (12 + 4) / 5 = 3 units and 0
		// take none.
		firstUnit = 0u;
		uint lastUnit = 0u;
		if (!AddUnits(ref firstUnit, ref lastUnit, ref randomizer, building, vehicle, homeCount, CitizenUnit.Flags.Home)
			|| !AddUnits(ref firstUnit, ref lastUnit, ref randomizer, building, vehicle, (workCount + CITIZENS_PER_UNIT - 1) / CITIZENS_PER_UNIT, CitizenUnit.Flags.Work)
			|| !AddUnits(ref firstUnit, ref lastUnit, ref randomizer, building, vehicle, (visitCount + CITIZENS_PER_UNIT - 1) / CITIZENS_PER_UNIT, CitizenUnit.Flags.Visit)
			|| !AddUnits(ref firstUnit, ref lastUnit, ref randomizer, building, vehicle, (passengerCount + CITIZENS_PER_UNIT - 1) / CITIZENS_PER_UNIT, CitizenUnit.Flags.Vehicle)
			|| !AddUnits(ref firstUnit, ref lastUnit, ref randomizer, building, vehicle, (studentCount + CITIZENS_PER_UNIT - 1) / CITIZENS_PER_UNIT, CitizenUnit.Flags.Student))
		{
			// If any slot runs out, the part already built is freed through firstUnit, which
			// AddUnits set to the first unit it made, and the caller gets 0.
			ReleaseUnits(firstUnit);
			firstUnit = 0u;
			return false;
		}
		m_unitCount = (int)(m_units.ItemCount() - 1);
		return true;
	}

	/// <summary>
	/// Appends count units to the chain whose ends firstUnit and lastUnit hold, and updates both.
	/// When the chain is empty (lastUnit is 0), the first new unit becomes firstUnit. A count of
	/// zero or less adds nothing.
	/// </summary>
	private bool AddUnits(ref uint firstUnit, ref uint lastUnit, ref Randomizer randomizer, ushort building, ushort vehicle, int count, CitizenUnit.Flags flags)
	{
		for (int i = 0; i < count; i++)
		{
			uint unit;
			if (!m_units.CreateItem(out unit, ref randomizer))
			{
				return false;
			}
			CitizenUnit data = default(CitizenUnit);
			data.m_flags = CitizenUnit.Flags.Created | flags;
			data.m_building = building;
			data.m_vehicle = vehicle;
			m_units.m_buffer[unit] = data;
			if (lastUnit != 0)
			{
				m_units.m_buffer[lastUnit].m_nextUnit = unit;
			}
			else
			{
				firstUnit = unit;
			}
			lastUnit = unit;
		}
		return true;
	}

	/// <summary>
	/// Frees a chain from its first unit, reading m_nextUnit before the unit is cleared. Taking
	/// more steps than MAX_UNIT_COUNT means the links form a loop, so the walk logs an error and
	/// stops.
	/// </summary>
	public void ReleaseUnits(uint firstUnit)
	{
		int count = 0;
		while (firstUnit != 0)
		{
			uint next = m_units.m_buffer[firstUnit].m_nextUnit;
			m_units.m_buffer[firstUnit] = default(CitizenUnit);
			m_units.ReleaseItem(firstUnit);
			firstUnit = next;
			if (++count > MAX_UNIT_COUNT)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		m_unitCount = (int)(m_units.ItemCount() - 1);
	}

	// A random loaded animal of the service (and sub-service when given).
	public CitizenInfo GetGroupAnimalInfo(ref Randomizer randomizer, ItemClass.Service service, ItemClass.SubService subService)
	{
		// Scans every loaded prefab on each call. Int32(n) picks an index below the list size, and
		// the result is null when nothing matches. A sub-service of None accepts any sub-service.
		List<CitizenInfo> found = new List<CitizenInfo>();
		int count = PrefabCollection<CitizenInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			CitizenInfo info = PrefabCollection<CitizenInfo>.GetLoaded((uint)i);
			if (info != null && info.m_class != null && info.m_class.m_service == service && (subService == ItemClass.SubService.None || info.m_class.m_subService == subService) && info.m_citizenAI != null && info.m_citizenAI.IsAnimal())
			{
				found.Add(info);
			}
		}
		return (found.Count == 0) ? null : found[randomizer.Int32((uint)found.Count)];
	}

	// A random loaded person of the service with the gender, culture and age phase asked for.
	public CitizenInfo GetGroupCitizenInfo(ref Randomizer randomizer, ItemClass.Service service, Citizen.Gender gender, Citizen.SubCulture subCulture, Citizen.AgePhase agePhase)
	{
		// The same scan as GetGroupAnimalInfo, but every filter must match exactly and the AI must
		// not be an animal.
		List<CitizenInfo> found = new List<CitizenInfo>();
		int count = PrefabCollection<CitizenInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			CitizenInfo info = PrefabCollection<CitizenInfo>.GetLoaded((uint)i);
			if (info != null && info.m_class != null && info.m_class.m_service == service && info.m_gender == gender && info.m_subCulture == subCulture && info.m_agePhase == agePhase && info.m_citizenAI != null && !info.m_citizenAI.IsAnimal())
			{
				found.Add(info);
			}
		}
		return (found.Count == 0) ? null : found[randomizer.Int32((uint)found.Count)];
	}

	/// <summary>
	/// Tries, in order: the custom name kept in the InstanceManager, then a name from the AI of the
	/// citizen's walking instance, then GenerateCitizenName. A CustomName flag with no stored name
	/// falls through to the next source. Id 0 or a free slot gives null.
	/// </summary>
	public string GetCitizenName(uint citizen)
	{
		if (citizen == 0 || m_citizens.m_buffer[citizen].m_flags == Citizen.Flags.None)
		{
			return null;
		}
		if ((m_citizens.m_buffer[citizen].m_flags & Citizen.Flags.CustomName) != 0)
		{
			InstanceID id = default(InstanceID);
			id.Citizen = citizen;
			string name = Singleton<InstanceManager>.instance.GetName(id);
			if (name != null)
			{
				return name;
			}
		}
		ushort instance = m_citizens.m_buffer[citizen].m_instance;
		if (instance != 0)
		{
			CitizenInfo info = m_instances.m_buffer[instance].Info;
			if (info != null)
			{
				return info.m_citizenAI.GenerateName(instance, true);
			}
		}
		return GenerateCitizenName(citizen, m_citizens.m_buffer[citizen].m_family);
	}

	// A first name picked by the citizen id and a family name shared by the family.
	private static string GenerateCitizenName(uint citizen, byte family)
	{
		// Without the locale lists, the name is "Citizen" followed by the id. Otherwise both
		// randomizers are seeded from fixed values, the id and the family byte, so a citizen gets
		// the same name on every call and members of one family share a last name.
		uint firstCount = Locale.Count("NAME_FIRST");
		uint lastCount = Locale.Count("NAME_LAST");
		if (firstCount == 0 || lastCount == 0)
		{
			return "Citizen " + citizen;
		}
		Randomizer first = new Randomizer(citizen);
		Randomizer last = new Randomizer(family);
		return Locale.Get("NAME_FIRST", first.Int32(firstCount)) + " " + Locale.Get("NAME_LAST", last.Int32(lastCount));
	}

	/// <summary>
	/// An iterator: nothing happens until the caller calls MoveNext. That call runs the whole body
	/// and yields one value, true when the citizen exists. A null or empty name clears the custom
	/// name.
	/// </summary>
	public IEnumerator<bool> SetCitizenName(uint citizen, string name)
	{
		bool result = false;
		if (citizen != 0 && m_citizens.m_buffer[citizen].m_flags != Citizen.Flags.None)
		{
			InstanceID id = default(InstanceID);
			id.Citizen = citizen;
			if (string.IsNullOrEmpty(name))
			{
				m_citizens.m_buffer[citizen].m_flags &= ~Citizen.Flags.CustomName;
				Singleton<InstanceManager>.instance.SetName(id, null);
			}
			else
			{
				m_citizens.m_buffer[citizen].m_flags |= Citizen.Flags.CustomName;
				Singleton<InstanceManager>.instance.SetName(id, name);
			}
			result = true;
		}
		yield return result;
	}

	/// <summary>
	/// An instance with a citizen always takes the citizen's name. Its own custom name is used only
	/// for instances without a citizen, and after that the AI's generated name.
	/// </summary>
	public string GetInstanceName(ushort instance)
	{
		if (instance == 0 || m_instances.m_buffer[instance].m_flags == CitizenInstance.Flags.None)
		{
			return null;
		}
		uint citizen = m_instances.m_buffer[instance].m_citizen;
		if (citizen != 0)
		{
			return GetCitizenName(citizen);
		}
		if ((m_instances.m_buffer[instance].m_flags & CitizenInstance.Flags.CustomName) != 0)
		{
			InstanceID id = default(InstanceID);
			id.CitizenInstance = instance;
			string name = Singleton<InstanceManager>.instance.GetName(id);
			if (name != null)
			{
				return name;
			}
		}
		CitizenInfo info = m_instances.m_buffer[instance].Info;
		return (info != null) ? info.m_citizenAI.GenerateName(instance, false) : null;
	}

	/// <summary>
	/// For an instance with a citizen, the name goes to the citizen. SetCitizenName's iterator is
	/// driven by hand with one MoveNext, so the change is made here and its result passed on.
	/// </summary>
	public IEnumerator<bool> SetInstanceName(ushort instance, string name)
	{
		bool result = false;
		if (instance != 0 && m_instances.m_buffer[instance].m_flags != CitizenInstance.Flags.None)
		{
			uint citizen = m_instances.m_buffer[instance].m_citizen;
			if (citizen != 0)
			{
				IEnumerator<bool> inner = SetCitizenName(citizen, name);
				inner.MoveNext();
				result = inner.Current;
			}
			else
			{
				InstanceID id = default(InstanceID);
				id.CitizenInstance = instance;
				if (string.IsNullOrEmpty(name))
				{
					m_instances.m_buffer[instance].m_flags &= ~CitizenInstance.Flags.CustomName;
					Singleton<InstanceManager>.instance.SetName(id, null);
				}
				else
				{
					m_instances.m_buffer[instance].m_flags |= CitizenInstance.Flags.CustomName;
					Singleton<InstanceManager>.instance.SetName(id, name);
				}
				result = true;
			}
		}
		yield return result;
	}

	// The kind of creature, as the prefab calls it.
	public string GetDefaultInstanceName(ushort instance)
	{
		CitizenInfo info = m_instances.m_buffer[instance].Info;
		return (info != null) ? info.GetLocalizedTitle() : null;
	}

	/// <summary>
	/// Substeps 0 and 1000 do nothing. Each frame steps one sixteenth of the slots, 65536 &gt;&gt;
	/// 4 = 4096, chosen by the frame's low four bits. For example, frame 37 gives 37 &amp; 15 = 5,
	/// which means slots 20480 to 24575, so every slot comes up once every 16 frames. Only Created
	/// instances without Deleted and with a prefab are passed to their AI, together with the
	/// simulation view's position.
	/// </summary>
	protected override void SimulationStepImpl(int subStep)
	{
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		uint frame = simulation.m_currentFrameIndex;
		Vector3 physicsLodRefPos = simulation.m_simulationView.m_position;
		int instanceStep = MAX_INSTANCE_COUNT >> 4;
		int instanceStart = (int)(frame & 15) * instanceStep;
		for (int i = instanceStart; i < instanceStart + instanceStep; i++)
		{
			if ((m_instances.m_buffer[i].m_flags & (CitizenInstance.Flags.Created | CitizenInstance.Flags.Deleted)) == CitizenInstance.Flags.Created)
			{
				CitizenInfo info = m_instances.m_buffer[i].Info;
				if (info != null)
				{
					info.m_citizenAI.SimulationStep((ushort)i, ref m_instances.m_buffer[i], physicsLodRefPos);
				}
			}
		}
	}

	/// <summary>
	/// Adds the Data container so the manager's arrays become part of the save.
	/// </summary>
	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	/// <summary>
	/// These explicit interface members only forward to the base class's methods.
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

	public class Data : IDataContainer
	{
		/// <summary>
		/// Writes in sections, and Deserialize reads them back in the same order. For each kind,
		/// all flags come first as one encoded array, followed by the fields of only those slots
		/// whose flags are not None. Slot 0 is skipped in every section.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "CitizenManager");
			CitizenManager instance = Singleton<CitizenManager>.instance;
			Citizen[] citizens = instance.m_citizens.m_buffer;
			CitizenUnit[] units = instance.m_units.m_buffer;
			CitizenInstance[] instances = instance.m_instances.m_buffer;
			EncodedArray.UInt citizenFlags = EncodedArray.UInt.BeginWrite(s);
			for (int i = 1; i < citizens.Length; i++)
			{
				citizenFlags.Write((uint)citizens[i].m_flags);
			}
			citizenFlags.EndWrite();
			for (int i = 1; i < citizens.Length; i++)
			{
				if (citizens[i].m_flags != Citizen.Flags.None)
				{
					// Age and the 8-bit fields are written as bytes, and building and vehicle ids
					// as 16 bits. The citizen's m_instance is not written; AfterDeserialize
					// rebuilds it.
					s.WriteUInt8((uint)citizens[i].Age);
					s.WriteUInt8(citizens[i].m_family);
					s.WriteUInt8(citizens[i].m_health);
					s.WriteUInt8(citizens[i].m_wellbeing);
					s.WriteUInt16(citizens[i].m_homeBuilding);
					s.WriteUInt16(citizens[i].m_workBuilding);
					s.WriteUInt16(citizens[i].m_visitBuilding);
					s.WriteUInt16(citizens[i].m_vehicle);
				}
			}
			EncodedArray.UShort unitFlags = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < units.Length; i++)
			{
				unitFlags.Write((ushort)units[i].m_flags);
			}
			unitFlags.EndWrite();
			for (int i = 1; i < units.Length; i++)
			{
				if (units[i].m_flags != CitizenUnit.Flags.None)
				{
					// Unit and citizen ids are written in 24 bits.
					s.WriteUInt24(units[i].m_nextUnit);
					s.WriteUInt16(units[i].m_building);
					s.WriteUInt16(units[i].m_vehicle);
					for (int c = 0; c < CITIZENS_PER_UNIT; c++)
					{
						s.WriteUInt24(units[i].GetCitizen(c));
					}
				}
			}
			EncodedArray.UInt instanceFlags = EncodedArray.UInt.BeginWrite(s);
			for (int i = 1; i < instances.Length; i++)
			{
				instanceFlags.Write((uint)instances[i].m_flags);
			}
			instanceFlags.EndWrite();
			try
			{
				// Prefab references go through PrefabCollection's own section. The finally makes
				// sure EndSerialize runs even if a write throws.
				PrefabCollection<CitizenInfo>.BeginSerialize(s);
				for (int i = 1; i < instances.Length; i++)
				{
					if (instances[i].m_flags != CitizenInstance.Flags.None)
					{
						PrefabCollection<CitizenInfo>.Serialize(instances[i].m_infoIndex);
					}
				}
			}
			finally
			{
				PrefabCollection<CitizenInfo>.EndSerialize(s);
			}
			for (int i = 1; i < instances.Length; i++)
			{
				if (instances[i].m_flags != CitizenInstance.Flags.None)
				{
					s.WriteUInt24(instances[i].m_citizen);
					// m_targetPos is a Vector4, so its w component is dropped when it is passed as
					// a Vector3. Of the motion, only frame 0's position is kept.
					s.WriteVector3(instances[i].m_targetPos);
					s.WriteVector3(instances[i].m_frame0.m_position);
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "CitizenManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "CitizenManager");
			CitizenManager instance = Singleton<CitizenManager>.instance;
			Citizen[] citizens = instance.m_citizens.m_buffer;
			CitizenUnit[] units = instance.m_units.m_buffer;
			CitizenInstance[] instances = instance.m_instances.m_buffer;
			// The slots are rebuilt from the stream. Each one is zeroed and given its saved flags,
			// and those with flags None are handed back to the array.
			instance.m_citizens.ClearUnused();
			instance.m_units.ClearUnused();
			instance.m_instances.ClearUnused();
			EncodedArray.UInt citizenFlags = EncodedArray.UInt.BeginRead(s);
			for (int i = 1; i < citizens.Length; i++)
			{
				citizens[i] = default(Citizen);
				citizens[i].m_flags = (Citizen.Flags)citizenFlags.Read();
			}
			citizenFlags.EndRead();
			for (int i = 1; i < citizens.Length; i++)
			{
				if (citizens[i].m_flags != Citizen.Flags.None)
				{
					citizens[i].Age = (int)s.ReadUInt8();
					citizens[i].m_family = (byte)s.ReadUInt8();
					citizens[i].m_health = (byte)s.ReadUInt8();
					citizens[i].m_wellbeing = (byte)s.ReadUInt8();
					citizens[i].m_homeBuilding = (ushort)s.ReadUInt16();
					citizens[i].m_workBuilding = (ushort)s.ReadUInt16();
					citizens[i].m_visitBuilding = (ushort)s.ReadUInt16();
					citizens[i].m_vehicle = (ushort)s.ReadUInt16();
				}
				else
				{
					instance.m_citizens.ReleaseItem((uint)i);
				}
			}
			EncodedArray.UShort unitFlags = EncodedArray.UShort.BeginRead(s);
			for (int i = 1; i < units.Length; i++)
			{
				units[i] = default(CitizenUnit);
				units[i].m_flags = (CitizenUnit.Flags)unitFlags.Read();
			}
			unitFlags.EndRead();
			for (int i = 1; i < units.Length; i++)
			{
				if (units[i].m_flags != CitizenUnit.Flags.None)
				{
					units[i].m_nextUnit = s.ReadUInt24();
					units[i].m_building = (ushort)s.ReadUInt16();
					units[i].m_vehicle = (ushort)s.ReadUInt16();
					for (int c = 0; c < CITIZENS_PER_UNIT; c++)
					{
						units[i].SetCitizen(c, s.ReadUInt24());
					}
				}
				else
				{
					instance.m_units.ReleaseItem((uint)i);
				}
			}
			EncodedArray.UInt instanceFlags = EncodedArray.UInt.BeginRead(s);
			for (int i = 1; i < instances.Length; i++)
			{
				instances[i] = default(CitizenInstance);
				instances[i].m_flags = (CitizenInstance.Flags)instanceFlags.Read();
			}
			instanceFlags.EndRead();
			PrefabCollection<CitizenInfo>.BeginDeserialize(s);
			for (int i = 1; i < instances.Length; i++)
			{
				if (instances[i].m_flags != CitizenInstance.Flags.None)
				{
					// The saved prefab reference becomes a prefab index here. AfterDeserialize
					// binds the prefabs and writes the final index.
					instances[i].m_infoIndex = (ushort)PrefabCollection<CitizenInfo>.Deserialize(true);
				}
			}
			PrefabCollection<CitizenInfo>.EndDeserialize(s);
			for (int i = 1; i < instances.Length; i++)
			{
				if (instances[i].m_flags != CitizenInstance.Flags.None)
				{
					instances[i].m_citizen = s.ReadUInt24();
					instances[i].m_targetPos = s.ReadVector3();
					// All four frames copy frame 0, so GetLastFrameData returns the saved position
					// whatever m_lastFrame holds.
					instances[i].m_frame0.m_position = s.ReadVector3();
					instances[i].m_frame1 = instances[i].m_frame0;
					instances[i].m_frame2 = instances[i].m_frame0;
					instances[i].m_frame3 = instances[i].m_frame0;
				}
				else
				{
					instance.m_instances.ReleaseItem((ushort)i);
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "CitizenManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "CitizenManager");
			// The prefabs must be loaded and bound before Info can resolve the indexes read by
			// Deserialize.
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			PrefabCollection<CitizenInfo>.BindPrefabs();
			CitizenManager instance = Singleton<CitizenManager>.instance;
			CitizenInstance[] instances = instance.m_instances.m_buffer;
			for (int i = 1; i < instances.Length; i++)
			{
				if (instances[i].m_flags != CitizenInstance.Flags.None)
				{
					uint citizen = instances[i].m_citizen;
					if (citizen != 0)
					{
						// The citizen-to-instance link was not saved, so it is restored here from
						// the instance's m_citizen.
						instance.m_citizens.m_buffer[citizen].m_instance = (ushort)i;
					}
					CitizenInfo info = instances[i].Info;
					if (info != null)
					{
						// The index is written back from the bound prefab before the AI's
						// LoadInstance sees the instance.
						instances[i].m_infoIndex = (ushort)info.m_prefabDataIndex;
						info.m_citizenAI.LoadInstance((ushort)i, ref instances[i]);
					}
				}
			}
			// The counts are recomputed from the arrays, again leaving out the held-back item.
			instance.m_citizenCount = (int)(instance.m_citizens.ItemCount() - 1);
			instance.m_unitCount = (int)(instance.m_units.ItemCount() - 1);
			instance.m_instanceCount = (int)(instance.m_instances.ItemCount() - 1);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "CitizenManager");
		}
	}
}
