/*
 * Keeps line slots in m_lines and hands them out through CreateLine and ReleaseLine; a slot whose
 * flags are None is free. Names are stored with the InstanceManager under the line's InstanceID,
 * colours on the line itself, and both setters raise an event after storing. Every 256 frames the
 * simulation step resets the per-type totals, steps each created, non-temporary line and adds its
 * counts in. The nested Data class writes and reads the lines in one fixed field order.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the public transport lines with their numbers, names and colours, which transport types
// the loaded prefabs provide, and the city's passenger counts per transport type (the sum of the
// lines' counts, taken every 256 frames).
public class TransportManager : SimulationManagerBase<TransportManager, TransportProperties>, ISimulationManager, IRenderableManager
{
	/// <summary>
	/// Line ids are ushorts indexing m_lines; one slot is taken in Awake, so up to 255 lines can
	/// exist.
	/// </summary>
	public const int MAX_LINE_COUNT = 256;

	public delegate void LineChangedHandler(ushort lineID);

	[NonSerialized]
	public Array16<TransportLine> m_lines;
	[NonSerialized]
	public int m_lineCount;
	/// <summary>
	/// The last number handed out per transport type, indexed by TransportType; it is saved with
	/// the lines.
	/// </summary>
	[NonSerialized]
	public ushort[] m_lineNumber;
	/// <summary>
	/// Rebuilt from scratch on every 256-frame pass, so it never keeps its own running average.
	/// </summary>
	[NonSerialized]
	public TransportPassengerData[] m_passengers;
	[NonSerialized]
	public int m_metroLayer;
	[NonSerialized]
	public int ID_StartOffset;

	public event LineChangedHandler eventLineColorChanged;

	public event LineChangedHandler eventLineNameChanged;

	private bool m_tunnelsVisible;
	private bool m_tunnelsVisibleInfo;
	/// <summary>
	/// All bits set, so lines of every transport type are shown at start.
	/// </summary>
	private int m_linesVisible = -1;

	public bool TunnelsVisible
	{
		get { return m_tunnelsVisible; }
		set { m_tunnelsVisible = value; }
	}

	public bool TunnelsVisibleInfo
	{
		get { return m_tunnelsVisibleInfo; }
		set { m_tunnelsVisibleInfo = value; }
	}

	// One bit for each transport type whose lines are shown.
	public int LinesVisible
	{
		get { return m_linesVisible; }
		set { m_linesVisible = value; }
	}

	protected override void Awake()
	{
		base.Awake();
		m_lines = new Array16<TransportLine>(MAX_LINE_COUNT);
		m_lineNumber = new ushort[TransportInfo.TRANSPORT_TYPE_COUNT];
		m_passengers = new TransportPassengerData[TransportInfo.TRANSPORT_TYPE_COUNT];
		m_metroLayer = LayerMask.NameToLayer("MetroTunnels");
		ID_StartOffset = Shader.PropertyToID("_StartOffset");
		// Takes one item up front. m_lineCount is always ItemCount() - 1 to leave it out, and the
		// loops over lines start at 1.
		ushort reserved;
		m_lines.CreateItem(out reserved);
	}

	public bool TransportTypeLoaded(TransportInfo.TransportType type)
	{
		return GetTransportInfo(type) != null;
	}

	public bool TransportServiceLoaded(ItemClass.SubService subService)
	{
		int count = PrefabCollection<TransportInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			TransportInfo info = PrefabCollection<TransportInfo>.GetLoaded((uint)i);
			if (info != null && info.m_class != null && info.m_class.m_subService == subService)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The first loaded prefab of the type in load order, or null if none is loaded.
	/// </summary>
	public TransportInfo GetTransportInfo(TransportInfo.TransportType type)
	{
		int count = PrefabCollection<TransportInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			TransportInfo info = PrefabCollection<TransportInfo>.GetLoaded((uint)i);
			if (info != null && info.m_transportType == type)
			{
				return info;
			}
		}
		return null;
	}

	// A new line of the prefab's type; with newNumber it takes the next free number of its type.
	public bool CreateLine(out ushort line, ref Randomizer randomizer, TransportInfo info, bool newNumber)
	{
		if (!m_lines.CreateItem(out line, ref randomizer))
		{
			line = 0;
			return false;
		}
		TransportLine data = default(TransportLine);
		data.m_flags = TransportLine.Flags.Created;
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		// Copied from the prefab once; later changes to the prefab do not reach lines that already
		// exist.
		data.m_ticketPrice = (ushort)info.m_ticketPrice;
		data.m_budget = 100;
		if (newNumber)
		{
			// Pre-increment: a type whose counter is 0 gives this line number 1. Releasing a line
			// never lowers the counter, so numbers are not reused.
			data.m_lineNumber = ++m_lineNumber[(int)info.m_transportType];
		}
		m_lines.m_buffer[line] = data;
		m_lineCount = (int)(m_lines.ItemCount() - 1);
		return true;
	}

	// The line goes with its vehicles and its stops, which take the segments between them.
	public void ReleaseLine(ushort line)
	{
		// A free slot or a repeated release does nothing.
		if (line == 0 || m_lines.m_buffer[line].m_flags == TransportLine.Flags.None)
		{
			return;
		}
		// The loop ends only once releasing a vehicle unlinks it from this line's m_vehicles list.
		while (m_lines.m_buffer[line].m_vehicles != 0)
		{
			Singleton<VehicleManager>.instance.ReleaseVehicle(m_lines.m_buffer[line].m_vehicles);
		}
		ushort stop = m_lines.m_buffer[line].m_stops;
		while (stop != 0)
		{
			// The next stop is read before this node goes, because the segment leading to it goes
			// with the node.
			ushort next = TransportLine.GetNextStop(stop);
			Singleton<NetManager>.instance.ReleaseNode(stop);
			stop = next;
		}
		InstanceID id = default(InstanceID);
		id.TransportLine = line;
		// Drops the custom name and anything else kept under the line's InstanceID.
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		// Flags are cleared before the slot is freed, so GetLineName, SetLineName and the save
		// treat the slot as free.
		m_lines.m_buffer[line].m_flags = TransportLine.Flags.None;
		m_lines.ReleaseItem(line);
		m_lineCount = (int)(m_lines.ItemCount() - 1);
	}

	public string GetLineName(ushort line)
	{
		if (line == 0 || m_lines.m_buffer[line].m_flags == TransportLine.Flags.None)
		{
			return null;
		}
		if ((m_lines.m_buffer[line].m_flags & TransportLine.Flags.CustomName) != 0)
		{
			InstanceID id = default(InstanceID);
			id.TransportLine = line;
			string name = Singleton<InstanceManager>.instance.GetName(id);
			if (name != null)
			{
				return name;
			}
		}
		TransportInfo info = m_lines.m_buffer[line].Info;
		string title = (info != null) ? info.GetLocalizedTitle() : string.Empty;
		// With title T and number 3 this gives "T 3"; with no prefab it gives " 3".
		return title + " " + m_lines.m_buffer[line].m_lineNumber;
	}

	/// <summary>
	/// An iterator: the name is stored and the event raised only when the caller enumerates it,
	/// which yields a single success flag. A null or empty name clears the custom name, so
	/// GetLineName falls back to title and number.
	/// </summary>
	public IEnumerator<bool> SetLineName(ushort line, string name)
	{
		bool result = false;
		if (line != 0 && m_lines.m_buffer[line].m_flags != TransportLine.Flags.None)
		{
			InstanceID id = default(InstanceID);
			id.TransportLine = line;
			if (string.IsNullOrEmpty(name))
			{
				m_lines.m_buffer[line].m_flags &= ~TransportLine.Flags.CustomName;
				Singleton<InstanceManager>.instance.SetName(id, null);
			}
			else
			{
				m_lines.m_buffer[line].m_flags |= TransportLine.Flags.CustomName;
				Singleton<InstanceManager>.instance.SetName(id, name);
			}
			result = true;
			LineChangedHandler handler = eventLineNameChanged;
			if (handler != null)
			{
				handler(line);
			}
		}
		yield return result;
	}

	// A custom colour when one is set, else the colour of the line's transport type.
	public Color GetLineColor(ushort line)
	{
		if ((m_lines.m_buffer[line].m_flags & TransportLine.Flags.CustomColor) != 0)
		{
			return m_lines.m_buffer[line].m_color;
		}
		TransportInfo info = m_lines.m_buffer[line].Info;
		if (info != null && m_properties != null && m_properties.m_transportColors != null && (int)info.m_transportType < m_properties.m_transportColors.Length)
		{
			return m_properties.m_transportColors[(int)info.m_transportType];
		}
		return Color.white;
	}

	public IEnumerator<bool> SetLineColor(ushort line, Color color)
	{
		bool result = false;
		if (line != 0 && m_lines.m_buffer[line].m_flags != TransportLine.Flags.None)
		{
			m_lines.m_buffer[line].m_color = color;
			// The custom colour flag is only ever set here; nothing in this class clears it.
			m_lines.m_buffer[line].m_flags |= TransportLine.Flags.CustomColor;
			result = true;
			LineChangedHandler handler = eventLineColorChanged;
			if (handler != null)
			{
				handler(line);
			}
		}
		yield return result;
	}

	protected override void SimulationStepImpl(int subStep)
	{
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		// For example, frame 512 passes and frame 513 returns.
		if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF) != 0)
		{
			return;
		}
		// Totals cover this pass only. Count.Add also sums averages, so a type's average is the
		// sum of its lines' averages.
		for (int t = 0; t < m_passengers.Length; t++)
		{
			m_passengers[t].Reset();
		}
		for (int i = 1; i < MAX_LINE_COUNT; i++)
		{
			// Requires Created set and Temporary unset, so lines still being drawn are skipped.
			if ((m_lines.m_buffer[i].m_flags & (TransportLine.Flags.Created | TransportLine.Flags.Temporary)) != TransportLine.Flags.Created)
			{
				continue;
			}
			// The line's own step first runs Update on its counts, so the period that just closed
			// is what gets added.
			m_lines.m_buffer[i].SimulationStep((ushort)i);
			TransportInfo info = m_lines.m_buffer[i].Info;
			if (info != null)
			{
				// A line whose prefab is missing is still stepped but adds nothing to any type
				// total.
				m_passengers[(int)info.m_transportType].Add(ref m_lines.m_buffer[i].m_passengers);
			}
		}
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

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
		/// Layout: the flags of every slot from 1, then prefab indices for used slots, then each
		/// used slot's number, stops, budget, ticket price and colour r, g, b, then the per-type
		/// counters. Deserialize reads them back in the same order.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "TransportManager");
			TransportManager instance = Singleton<TransportManager>.instance;
			TransportLine[] lines = instance.m_lines.m_buffer;
			for (int i = 1; i < lines.Length; i++)
			{
				s.WriteUInt16((uint)lines[i].m_flags);
			}
			// The finally block makes sure EndSerialize runs even if writing throws.
			try
			{
				PrefabCollection<TransportInfo>.BeginSerialize(s);
				for (int i = 1; i < lines.Length; i++)
				{
					if (lines[i].m_flags != TransportLine.Flags.None)
					{
						PrefabCollection<TransportInfo>.Serialize(lines[i].m_infoIndex);
					}
				}
			}
			finally
			{
				PrefabCollection<TransportInfo>.EndSerialize(s);
			}
			for (int i = 1; i < lines.Length; i++)
			{
				if (lines[i].m_flags != TransportLine.Flags.None)
				{
					s.WriteUInt16(lines[i].m_lineNumber);
					s.WriteUInt16(lines[i].m_stops);
					s.WriteUInt16(lines[i].m_budget);
					s.WriteUInt16(lines[i].m_ticketPrice);
					s.WriteFloat(lines[i].m_color.r);
					s.WriteFloat(lines[i].m_color.g);
					s.WriteFloat(lines[i].m_color.b);
				}
			}
			for (int t = 0; t < instance.m_lineNumber.Length; t++)
			{
				s.WriteUInt16(instance.m_lineNumber[t]);
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "TransportManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "TransportManager");
			TransportManager instance = Singleton<TransportManager>.instance;
			TransportLine[] lines = instance.m_lines.m_buffer;
			// Used slots are rebuilt from the save. Slots saved as free are released below, so the
			// item list matches the loaded flags.
			instance.m_lines.ClearUnused();
			for (int i = 1; i < lines.Length; i++)
			{
				// Fields that are not saved, such as vehicles, total length and passengers, start
				// at zero. The colour's alpha comes back as 1.
				lines[i] = default(TransportLine);
				lines[i].m_flags = (TransportLine.Flags)s.ReadUInt16();
			}
			PrefabCollection<TransportInfo>.BeginDeserialize(s);
			for (int i = 1; i < lines.Length; i++)
			{
				if (lines[i].m_flags != TransportLine.Flags.None)
				{
					lines[i].m_infoIndex = (ushort)PrefabCollection<TransportInfo>.Deserialize(true);
				}
			}
			PrefabCollection<TransportInfo>.EndDeserialize(s);
			for (int i = 1; i < lines.Length; i++)
			{
				if (lines[i].m_flags != TransportLine.Flags.None)
				{
					lines[i].m_lineNumber = (ushort)s.ReadUInt16();
					lines[i].m_stops = (ushort)s.ReadUInt16();
					lines[i].m_budget = (ushort)s.ReadUInt16();
					lines[i].m_ticketPrice = (ushort)s.ReadUInt16();
					lines[i].m_color = new Color(s.ReadFloat(), s.ReadFloat(), s.ReadFloat());
				}
				else
				{
					instance.m_lines.ReleaseItem((ushort)i);
				}
			}
			for (int t = 0; t < instance.m_lineNumber.Length; t++)
			{
				instance.m_lineNumber[t] = (ushort)s.ReadUInt16();
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "TransportManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "TransportManager");
			// Waits for the essential scenes before BindPrefabs resolves the prefab indices that
			// were read.
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			PrefabCollection<TransportInfo>.BindPrefabs();
			TransportManager instance = Singleton<TransportManager>.instance;
			instance.m_lineCount = (int)(instance.m_lines.ItemCount() - 1);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "TransportManager");
		}
	}
}
