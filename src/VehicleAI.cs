using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

// Base behaviour of every vehicle: where it comes from and goes to, what it carries, and what
// the info panels show about it.
public class VehicleAI : PrefabAI
{
	[NonSerialized]
	public VehicleInfo m_info;

	// How far above the ground the asset editor shows the model.
	public virtual float GetEditorVerticalOffset()
	{
		return 0f;
	}

	public virtual string GetLocalizedStatus(ushort vehicleID, ref Vehicle data, out InstanceID target)
	{
		target = InstanceID.Empty;
		if (data.m_targetBuilding != 0)
		{
			target.Building = data.m_targetBuilding;
		}
		return Locale.Get("VEHICLE_STATUS_DEFAULT");
	}

	public virtual string GetLocalizedStatus(ushort parkedVehicleID, ref VehicleParked data, out InstanceID target)
	{
		target = InstanceID.Empty;
		return Locale.Get("VEHICLE_STATUS_PARKED");
	}

	// The owner shown for the vehicle: the building it belongs to.
	public virtual InstanceID GetOwnerID(ushort vehicleID, ref Vehicle data)
	{
		InstanceID id = InstanceID.Empty;
		id.Building = data.m_sourceBuilding;
		return id;
	}

	// What the vehicle carries, as a locale key, an amount and a capacity.
	public virtual void GetBufferStatus(ushort vehicleID, ref Vehicle data, out string localeKey, out int current, out int max)
	{
		localeKey = "Default";
		GetSize(vehicleID, ref data, out current, out max);
	}

	// How far along its route the vehicle is; false for vehicles without a route.
	public virtual bool GetProgressStatus(ushort vehicleID, ref Vehicle data, out float current, out float max)
	{
		current = 0f;
		max = 0f;
		return false;
	}

	public virtual void GetSize(ushort vehicleID, ref Vehicle data, out int size, out int max)
	{
		size = data.m_transferSize;
		max = 0;
	}

	public virtual void SetSource(ushort vehicleID, ref Vehicle data, ushort sourceBuilding)
	{
		data.m_sourceBuilding = sourceBuilding;
	}

	public virtual void SetTarget(ushort vehicleID, ref Vehicle data, ushort targetBuilding)
	{
		data.m_targetBuilding = targetBuilding;
	}

	// A transfer matched this vehicle with an offer: it takes the material and heads for the
	// offer's building.
	public virtual void StartTransfer(ushort vehicleID, ref Vehicle data, TransferManager.TransferReason material, TransferManager.TransferOffer offer)
	{
		data.m_transferType = (byte)material;
		SetTarget(vehicleID, ref data, offer.Building);
	}

	// The vehicle passes a toll booth: the toll is paid to the city and the booth counts it.
	public virtual void EnterTollRoad(ushort vehicleID, ref Vehicle data, ushort buildingID, ushort segmentID, int basePrice)
	{
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		buildingManager.m_buildings.m_buffer[buildingID].m_customBuffer1 = (ushort)Mathf.Min(65535, buildingManager.m_buildings.m_buffer[buildingID].m_customBuffer1 + 1);
		if (basePrice != 0)
		{
			BuildingInfo info = buildingManager.m_buildings.m_buffer[buildingID].Info;
			Singleton<EconomyManager>.instance.AddResource(EconomyManager.Resource.PublicIncome, basePrice, info.m_class);
		}
	}
}
