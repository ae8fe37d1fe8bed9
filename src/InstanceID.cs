/*
 * Packs an object reference into one uint so it can be compared, hashed, stored and saved as a
 * single value. The typed properties go through Get and Set, while RawData, Type and Index edit
 * the bits directly. Equality, hashing and serialization all use the whole packed value, so the
 * same index under two types never matches.
 */
using System;
using ColossalFramework.IO;

// A reference to one object of the simulation: the type in the top 8 bits and the index in the
// low 24 bits of one uint. Setting an index through one of the typed properties also sets the type;
// reading a typed property gives 0 when the id is of another type.
public struct InstanceID : IEquatable<InstanceID>
{
	private const uint kIndexMask = 0x00FFFFFFu;

	private uint m_id;

	public static readonly InstanceID Empty = default(InstanceID);

	/// <summary>
	/// Setting replaces type and index at once, with no check.
	/// </summary>
	public uint RawData
	{
		get
		{
			return m_id;
		}
		set
		{
			m_id = value;
		}
	}

	public InstanceType Type
	{
		get
		{
			return (InstanceType)(m_id >> 24);
		}
		set
		{
			// Keeps the index and replaces the top byte; for example, Vehicle (2) with index 5
			// gives 0x02000005.
			m_id = (m_id & kIndexMask) | ((uint)value << 24);
		}
	}

	public uint Index
	{
		get
		{
			return m_id & kIndexMask;
		}
		set
		{
			// Keeps the type; an index above 24 bits loses its high bits, so 0x01000005 is stored
			// as 5.
			m_id = (m_id & ~kIndexMask) | (value & kIndexMask);
		}
	}

	public bool IsEmpty
	{
		get
		{
			// True only when type and index are both zero; Building with index 0 is 0x01000000, so
			// it is not empty.
			return m_id == 0;
		}
	}

	private uint Get(InstanceType type)
	{
		// A result of 0 means either another type or index 0.
		return (Type == type) ? Index : 0u;
	}

	private void Set(InstanceType type, uint index)
	{
		// Replaces the whole id, type included; for example, Building = 300 gives 0x0100012C.
		m_id = ((uint)type << 24) | (index & kIndexMask);
	}

	public ushort Building
	{
		get { return (ushort)Get(InstanceType.Building); }
		set { Set(InstanceType.Building, value); }
	}

	public ushort Vehicle
	{
		get { return (ushort)Get(InstanceType.Vehicle); }
		set { Set(InstanceType.Vehicle, value); }
	}

	public ushort ParkedVehicle
	{
		get { return (ushort)Get(InstanceType.ParkedVehicle); }
		set { Set(InstanceType.ParkedVehicle, value); }
	}

	public byte District
	{
		get { return (byte)Get(InstanceType.District); }
		set { Set(InstanceType.District, value); }
	}

	public byte Park
	{
		get { return (byte)Get(InstanceType.Park); }
		set { Set(InstanceType.Park, value); }
	}

	public uint Citizen
	{
		get { return Get(InstanceType.Citizen); }
		set { Set(InstanceType.Citizen, value); }
	}

	public ushort CitizenInstance
	{
		get { return (ushort)Get(InstanceType.CitizenInstance); }
		set { Set(InstanceType.CitizenInstance, value); }
	}

	public ushort NetNode
	{
		get { return (ushort)Get(InstanceType.NetNode); }
		set { Set(InstanceType.NetNode, value); }
	}

	public ushort NetSegment
	{
		get { return (ushort)Get(InstanceType.NetSegment); }
		set { Set(InstanceType.NetSegment, value); }
	}

	public ushort TransportLine
	{
		get { return (ushort)Get(InstanceType.TransportLine); }
		set { Set(InstanceType.TransportLine, value); }
	}

	public ushort Prop
	{
		get { return (ushort)Get(InstanceType.Prop); }
		set { Set(InstanceType.Prop, value); }
	}

	public uint Tree
	{
		get { return Get(InstanceType.Tree); }
		set { Set(InstanceType.Tree, value); }
	}

	public ushort Event
	{
		get { return (ushort)Get(InstanceType.Event); }
		set { Set(InstanceType.Event, value); }
	}

	public ushort Disaster
	{
		get { return (ushort)Get(InstanceType.Disaster); }
		set { Set(InstanceType.Disaster, value); }
	}

	public void Serialize(DataSerializer s)
	{
		// Type and index travel as one uint, so Deserialize restores both from the same four
		// bytes.
		s.WriteUInt32(m_id);
	}

	public void Deserialize(DataSerializer s)
	{
		m_id = s.ReadUInt32();
	}

	public bool Equals(InstanceID other)
	{
		return m_id == other.m_id;
	}

	public override bool Equals(object obj)
	{
		return obj is InstanceID && Equals((InstanceID)obj);
	}

	public override int GetHashCode()
	{
		return m_id.GetHashCode();
	}

	public static bool operator ==(InstanceID a, InstanceID b)
	{
		return a.m_id == b.m_id;
	}

	public static bool operator !=(InstanceID a, InstanceID b)
	{
		return a.m_id != b.m_id;
	}

	public override string ToString()
	{
		return "[" + Type + ":" + Index + "]";
	}
}
