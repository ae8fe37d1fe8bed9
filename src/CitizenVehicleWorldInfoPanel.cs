/*
 * Info panel for a citizen's vehicle. It shows a vehicle-type icon and drives a
 * CitizenWorldInfoPanel found among its children, pointing it at the vehicle's owner. OnSetTarget
 * resolves that owner: for a moving vehicle it asks the vehicle AI about the first vehicle of the
 * chain, and for a parked vehicle it reads the owner citizen field. UpdateBindings picks the icon
 * from the vehicle type, and the sprite-change handler resizes the sprite to match.
 */
using ColossalFramework;
using ColossalFramework.UI;

public sealed class CitizenVehicleWorldInfoPanel : VehicleWorldInfoPanel
{
	private CitizenWorldInfoPanel m_CitizenOwner;

	private UISprite m_VehicleType;

	protected override void Start()
	{
		base.Start();
		m_CitizenOwner = GetComponentInChildren<CitizenWorldInfoPanel>();
		m_VehicleType = Find<UISprite>("VehicleType");
		m_VehicleType.eventSpriteNameChanged += IconChanged;
	}

	private void IconChanged(UIComponent comp, string text)
	{
		// A sprite name missing from the atlas gives null, and the size is then left unchanged.
		UITextureAtlas.SpriteInfo spriteInfo = m_VehicleType.atlas[text];
		if (spriteInfo != null)
		{
			m_VehicleType.size = spriteInfo.pixelSize;
		}
	}

	/// <summary>
	/// Only Bicycle gets its own icon; Car and every other type share IconCitizenVehicle.
	/// </summary>
	private static string GetVehicleTypeIcon(VehicleInfo.VehicleType type)
	{
		switch (type)
		{
		case VehicleInfo.VehicleType.Car:
			return "IconCitizenVehicle";
		case VehicleInfo.VehicleType.Bicycle:
			return "IconCitizenBicycleVehicle";
		default:
			return "IconCitizenVehicle";
		}
	}

	protected override void OnSetTarget()
	{
		base.OnSetTarget();
		if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
		{
			ushort vehicle = m_InstanceID.Vehicle;
			// The owner is taken from the first vehicle of the chain. If that resolves to 0, the
			// child panel keeps its previous target.
			ushort firstVehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicle].GetFirstVehicle(vehicle);
			if (firstVehicle != 0)
			{
				VehicleInfo info = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[firstVehicle].Info;
				InstanceID targetInstanceID = info.m_vehicleAI.GetOwnerID(firstVehicle, ref Singleton<VehicleManager>.instance.m_vehicles.m_buffer[firstVehicle]);
				m_CitizenOwner.SetTarget(targetInstanceID);
			}
		}
		else if (m_InstanceID.Type == InstanceType.ParkedVehicle && m_InstanceID.ParkedVehicle != 0)
		{
			VehicleParked vehicleParked = Singleton<VehicleManager>.instance.m_parkedVehicles.m_buffer[m_InstanceID.ParkedVehicle];
			// Only the Citizen part is set, so the owner panel is targeted at a citizen.
			InstanceID targetInstanceID2 = default(InstanceID);
			targetInstanceID2.Citizen = vehicleParked.m_ownerCitizen;
			InstanceID targetInstanceID = targetInstanceID2;
			m_CitizenOwner.SetTarget(targetInstanceID);
		}
	}

	protected override void UpdateBindings()
	{
		base.UpdateBindings();
		if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
		{
			InstanceID instanceID = m_InstanceID;
			ushort vehicle = m_InstanceID.Vehicle;
			ushort firstVehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicle].GetFirstVehicle(vehicle);
			if (firstVehicle != 0)
			{
				instanceID.Vehicle = firstVehicle;
				VehicleInfo info = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[firstVehicle].Info;
				m_VehicleType.spriteName = GetVehicleTypeIcon(info.m_vehicleType);
			}
		}
		else if (m_InstanceID.Type == InstanceType.ParkedVehicle && m_InstanceID.ParkedVehicle != 0)
		{
			VehicleParked vehicleParked = Singleton<VehicleManager>.instance.m_parkedVehicles.m_buffer[m_InstanceID.ParkedVehicle];
			// A parked vehicle has no chain, so its own info gives the type.
			m_VehicleType.spriteName = GetVehicleTypeIcon(vehicleParked.Info.m_vehicleType);
		}
	}
}
