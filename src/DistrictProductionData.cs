/*
 * Keeps a district's service totals in two copies so that one period can be gathered while the
 * last finished one stays readable. Add sums another record's temp fields into this one. Update
 * copies every temp into its final twin. Reset zeroes the temps for the next period. Final fields
 * change only in Update and Deserialize. Update must run before Reset within a period, since Reset
 * clears the temps that Update copies from. Serialize and Deserialize write and read all forty
 * fields as unsigned 32-bit values.
 */
using ColossalFramework.IO;

// The service capacities and stored amounts of a district's buildings: temp values collect during a
// period, Update moves them to final.
public struct DistrictProductionData
{
	/// <summary>
	/// Temp fields hold the sums of the period being gathered. Each has a final twin further down,
	/// and the two lists run in the same order.
	/// </summary>
	public uint m_tempElectricityCapacity;

	public uint m_tempRenewableElectricity;

	public uint m_tempHeatingCapacity;

	public uint m_tempWaterCapacity;

	public uint m_tempSewageCapacity;

	public uint m_tempWaterStorageCapacity;

	/// <summary>
	/// Amount fields sit beside their capacities (water storage, garbage, dead, criminals) and are
	/// summed the same way. Nothing here caps an amount at its capacity.
	/// </summary>
	public uint m_tempWaterStorageAmount;

	public uint m_tempGarbageCapacity;

	public uint m_tempGarbageAmount;

	public uint m_tempIncinerationCapacity;

	public uint m_tempHealCapacity;

	public uint m_tempDeadCapacity;

	public uint m_tempDeadAmount;

	public uint m_tempCremateCapacity;

	public uint m_tempCriminalCapacity;

	public uint m_tempCriminalAmount;

	public uint m_tempCriminalExtra;

	public uint m_tempEducation1Capacity;

	public uint m_tempEducation2Capacity;

	public uint m_tempEducation3Capacity;

	/// <summary>
	/// Final fields hold the totals of the last period that Update closed. They stay fixed while
	/// the temps build up again after Reset.
	/// </summary>
	public uint m_finalElectricityCapacity;

	public uint m_finalRenewableElectricity;

	public uint m_finalHeatingCapacity;

	public uint m_finalWaterCapacity;

	public uint m_finalSewageCapacity;

	public uint m_finalWaterStorageCapacity;

	public uint m_finalWaterStorageAmount;

	public uint m_finalGarbageCapacity;

	public uint m_finalGarbageAmount;

	public uint m_finalIncinerationCapacity;

	public uint m_finalHealCapacity;

	public uint m_finalDeadCapacity;

	public uint m_finalDeadAmount;

	public uint m_finalCremateCapacity;

	public uint m_finalCriminalCapacity;

	public uint m_finalCriminalAmount;

	public uint m_finalCriminalExtra;

	public uint m_finalEducation1Capacity;

	public uint m_finalEducation2Capacity;

	public uint m_finalEducation3Capacity;

	/// <summary>
	/// Sums only the temp fields of data into this record, field by field, leaving the final fields
	/// of both records as they are. In C#'s default unchecked context a sum past the uint limit
	/// wraps, so 4,294,967,295 + 1 gives 0. Passing by ref avoids copying the forty-field struct
	/// for every call.
	/// </summary>
	public void Add(ref DistrictProductionData data)
	{
		m_tempElectricityCapacity += data.m_tempElectricityCapacity;
		m_tempRenewableElectricity += data.m_tempRenewableElectricity;
		m_tempHeatingCapacity += data.m_tempHeatingCapacity;
		m_tempWaterCapacity += data.m_tempWaterCapacity;
		m_tempSewageCapacity += data.m_tempSewageCapacity;
		m_tempWaterStorageCapacity += data.m_tempWaterStorageCapacity;
		m_tempWaterStorageAmount += data.m_tempWaterStorageAmount;
		m_tempGarbageCapacity += data.m_tempGarbageCapacity;
		m_tempGarbageAmount += data.m_tempGarbageAmount;
		m_tempIncinerationCapacity += data.m_tempIncinerationCapacity;
		m_tempHealCapacity += data.m_tempHealCapacity;
		m_tempDeadCapacity += data.m_tempDeadCapacity;
		m_tempDeadAmount += data.m_tempDeadAmount;
		m_tempCremateCapacity += data.m_tempCremateCapacity;
		m_tempCriminalCapacity += data.m_tempCriminalCapacity;
		m_tempCriminalAmount += data.m_tempCriminalAmount;
		m_tempCriminalExtra += data.m_tempCriminalExtra;
		m_tempEducation1Capacity += data.m_tempEducation1Capacity;
		m_tempEducation2Capacity += data.m_tempEducation2Capacity;
		m_tempEducation3Capacity += data.m_tempEducation3Capacity;
	}

	/// <summary>
	/// Copies rather than adds, so after Update each final equals its temp. If no Add ran since the
	/// last Reset, every final becomes 0. The temps keep their values until Reset.
	/// </summary>
	public void Update()
	{
		m_finalElectricityCapacity = m_tempElectricityCapacity;
		m_finalRenewableElectricity = m_tempRenewableElectricity;
		m_finalHeatingCapacity = m_tempHeatingCapacity;
		m_finalWaterCapacity = m_tempWaterCapacity;
		m_finalSewageCapacity = m_tempSewageCapacity;
		m_finalWaterStorageCapacity = m_tempWaterStorageCapacity;
		m_finalWaterStorageAmount = m_tempWaterStorageAmount;
		m_finalGarbageCapacity = m_tempGarbageCapacity;
		m_finalGarbageAmount = m_tempGarbageAmount;
		m_finalIncinerationCapacity = m_tempIncinerationCapacity;
		m_finalHealCapacity = m_tempHealCapacity;
		m_finalDeadCapacity = m_tempDeadCapacity;
		m_finalDeadAmount = m_tempDeadAmount;
		m_finalCremateCapacity = m_tempCremateCapacity;
		m_finalCriminalCapacity = m_tempCriminalCapacity;
		m_finalCriminalAmount = m_tempCriminalAmount;
		m_finalCriminalExtra = m_tempCriminalExtra;
		m_finalEducation1Capacity = m_tempEducation1Capacity;
		m_finalEducation2Capacity = m_tempEducation2Capacity;
		m_finalEducation3Capacity = m_tempEducation3Capacity;
	}

	/// <summary>
	/// Clears only the twenty temp fields. The finals keep the last period's totals so they stay
	/// readable while the next period gathers.
	/// </summary>
	public void Reset()
	{
		m_tempElectricityCapacity = 0u;
		m_tempRenewableElectricity = 0u;
		m_tempHeatingCapacity = 0u;
		m_tempWaterCapacity = 0u;
		m_tempSewageCapacity = 0u;
		m_tempWaterStorageCapacity = 0u;
		m_tempWaterStorageAmount = 0u;
		m_tempGarbageCapacity = 0u;
		m_tempGarbageAmount = 0u;
		m_tempIncinerationCapacity = 0u;
		m_tempHealCapacity = 0u;
		m_tempDeadCapacity = 0u;
		m_tempDeadAmount = 0u;
		m_tempCremateCapacity = 0u;
		m_tempCriminalCapacity = 0u;
		m_tempCriminalAmount = 0u;
		m_tempCriminalExtra = 0u;
		m_tempEducation1Capacity = 0u;
		m_tempEducation2Capacity = 0u;
		m_tempEducation3Capacity = 0u;
	}

	// Field order is the file format and must match Deserialize.
	public void Serialize(DataSerializer s)
	{
		// The twenty temps are written first, then the twenty finals, each half in declaration
		// order. Saving the temps lets a load in mid-period resume the sums gathered so far.
		s.WriteUInt32(m_tempElectricityCapacity);
		s.WriteUInt32(m_tempRenewableElectricity);
		s.WriteUInt32(m_tempHeatingCapacity);
		s.WriteUInt32(m_tempWaterCapacity);
		s.WriteUInt32(m_tempSewageCapacity);
		s.WriteUInt32(m_tempWaterStorageCapacity);
		s.WriteUInt32(m_tempWaterStorageAmount);
		s.WriteUInt32(m_tempGarbageCapacity);
		s.WriteUInt32(m_tempGarbageAmount);
		s.WriteUInt32(m_tempIncinerationCapacity);
		s.WriteUInt32(m_tempHealCapacity);
		s.WriteUInt32(m_tempDeadCapacity);
		s.WriteUInt32(m_tempDeadAmount);
		s.WriteUInt32(m_tempCremateCapacity);
		s.WriteUInt32(m_tempCriminalCapacity);
		s.WriteUInt32(m_tempCriminalAmount);
		s.WriteUInt32(m_tempCriminalExtra);
		s.WriteUInt32(m_tempEducation1Capacity);
		s.WriteUInt32(m_tempEducation2Capacity);
		s.WriteUInt32(m_tempEducation3Capacity);
		s.WriteUInt32(m_finalElectricityCapacity);
		s.WriteUInt32(m_finalRenewableElectricity);
		s.WriteUInt32(m_finalHeatingCapacity);
		s.WriteUInt32(m_finalWaterCapacity);
		s.WriteUInt32(m_finalSewageCapacity);
		s.WriteUInt32(m_finalWaterStorageCapacity);
		s.WriteUInt32(m_finalWaterStorageAmount);
		s.WriteUInt32(m_finalGarbageCapacity);
		s.WriteUInt32(m_finalGarbageAmount);
		s.WriteUInt32(m_finalIncinerationCapacity);
		s.WriteUInt32(m_finalHealCapacity);
		s.WriteUInt32(m_finalDeadCapacity);
		s.WriteUInt32(m_finalDeadAmount);
		s.WriteUInt32(m_finalCremateCapacity);
		s.WriteUInt32(m_finalCriminalCapacity);
		s.WriteUInt32(m_finalCriminalAmount);
		s.WriteUInt32(m_finalCriminalExtra);
		s.WriteUInt32(m_finalEducation1Capacity);
		s.WriteUInt32(m_finalEducation2Capacity);
		s.WriteUInt32(m_finalEducation3Capacity);
	}

	public void Deserialize(DataSerializer s)
	{
		// Reads in exactly the order Serialize writes. A new field must be added at the same place
		// in both methods, or every later field loads into the wrong member.
		m_tempElectricityCapacity = s.ReadUInt32();
		m_tempRenewableElectricity = s.ReadUInt32();
		m_tempHeatingCapacity = s.ReadUInt32();
		m_tempWaterCapacity = s.ReadUInt32();
		m_tempSewageCapacity = s.ReadUInt32();
		m_tempWaterStorageCapacity = s.ReadUInt32();
		m_tempWaterStorageAmount = s.ReadUInt32();
		m_tempGarbageCapacity = s.ReadUInt32();
		m_tempGarbageAmount = s.ReadUInt32();
		m_tempIncinerationCapacity = s.ReadUInt32();
		m_tempHealCapacity = s.ReadUInt32();
		m_tempDeadCapacity = s.ReadUInt32();
		m_tempDeadAmount = s.ReadUInt32();
		m_tempCremateCapacity = s.ReadUInt32();
		m_tempCriminalCapacity = s.ReadUInt32();
		m_tempCriminalAmount = s.ReadUInt32();
		m_tempCriminalExtra = s.ReadUInt32();
		m_tempEducation1Capacity = s.ReadUInt32();
		m_tempEducation2Capacity = s.ReadUInt32();
		m_tempEducation3Capacity = s.ReadUInt32();
		m_finalElectricityCapacity = s.ReadUInt32();
		m_finalRenewableElectricity = s.ReadUInt32();
		m_finalHeatingCapacity = s.ReadUInt32();
		m_finalWaterCapacity = s.ReadUInt32();
		m_finalSewageCapacity = s.ReadUInt32();
		m_finalWaterStorageCapacity = s.ReadUInt32();
		m_finalWaterStorageAmount = s.ReadUInt32();
		m_finalGarbageCapacity = s.ReadUInt32();
		m_finalGarbageAmount = s.ReadUInt32();
		m_finalIncinerationCapacity = s.ReadUInt32();
		m_finalHealCapacity = s.ReadUInt32();
		m_finalDeadCapacity = s.ReadUInt32();
		m_finalDeadAmount = s.ReadUInt32();
		m_finalCremateCapacity = s.ReadUInt32();
		m_finalCriminalCapacity = s.ReadUInt32();
		m_finalCriminalAmount = s.ReadUInt32();
		m_finalCriminalExtra = s.ReadUInt32();
		m_finalEducation1Capacity = s.ReadUInt32();
		m_finalEducation2Capacity = s.ReadUInt32();
		m_finalEducation3Capacity = s.ReadUInt32();
	}
}
