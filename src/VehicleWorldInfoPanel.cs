/*
 * Runs the info panel for a selected moving or parked vehicle. The panel shows an editable name, a
 * type label, a localized status, and a button for the owner building or citizen. OnSetTarget
 * loads the name and then calls UpdateBindings, which queries the vehicle AI for the status and
 * owner. A rename is queued as a simulation action from a coroutine, and the field is refilled
 * from the manager once that action finishes. Clicking the owner button moves the camera to the
 * InstanceID that UpdateBindings stored in the button's objectUserData.
 */
using System.Collections;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public abstract class VehicleWorldInfoPanel : WorldInfoPanel
{
	protected UITextField m_NameField;

	protected UILabel m_Status;

	protected UIButton m_Target;

	protected UILabel m_Type;

	/// <summary>
	/// Rounds to a whole percentage, but a nonzero share never shows as 0 and a share short of full
	/// never shows as 100. For example, 1 of 200 is 0.5, which rounds to 0 but returns 1; 199 of
	/// 200 is 99.5, which rounds to 100 but returns 99.
	/// </summary>
	protected int GetPercentage(int current, int max)
	{
		float num = (float)current / (float)max * 100f;
		int num2 = Mathf.RoundToInt(num);
		if (num < 1f && !Mathf.Approximately(num, 0f))
		{
			num2 = 1;
		}
		if (num > 99f && !Mathf.Approximately(num, 100f))
		{
			num2 = 99;
		}
		return num2;
	}

	protected override void Start()
	{
		base.Start();
		m_NameField = Find<UITextField>("VehicleName");
		// The name field is optional, so renaming is hooked up only if it exists.
		if (m_NameField != null)
		{
			m_NameField.eventTextSubmitted += OnRename;
		}
		m_Status = Find<UILabel>("Status");
		m_Target = Find<UIButton>("Target");
		m_Target.eventClick += OnTargetClick;
		m_Type = Find<UILabel>("Type");
	}

	protected void OnTargetClick(UIComponent comp, UIMouseEventParameter p)
	{
		if (p.source != null && ToolsModifierControl.cameraController != null)
		{
			// objectUserData holds the owner InstanceID that UpdateBindings put on the button.
			ToolsModifierControl.cameraController.SetTarget((InstanceID)p.source.objectUserData, m_WorldMousePosition, false);
		}
	}

	private void OnRename(UIComponent comp, string text)
	{
		StartCoroutine(SetName(text));
	}

	private IEnumerator SetName(string newName)
	{
		if (Singleton<SimulationManager>.exists)
		{
			if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
			{
				ushort vehicleID = m_InstanceID.Vehicle;
				// Names live on the first vehicle of a chain, so renaming any car or trailer
				// renames the whole chain.
				ushort firstID = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicleID].GetFirstVehicle(vehicleID);
				if (firstID != 0)
				{
					AsyncTask<bool> task = Singleton<SimulationManager>.instance.AddAction(Singleton<VehicleManager>.instance.SetVehicleName(firstID, newName));
					// Waiting lets the simulation apply the name before it is read back.
					yield return task.WaitTaskCompleted(this);
				}
			}
			else if (m_InstanceID.Type == InstanceType.ParkedVehicle && m_InstanceID.ParkedVehicle != 0)
			{
				ushort parkedVehicleID = m_InstanceID.ParkedVehicle;
				AsyncTask<bool> task = Singleton<SimulationManager>.instance.AddAction(Singleton<VehicleManager>.instance.SetParkedVehicleName(parkedVehicleID, newName));
				yield return task.WaitTaskCompleted(this);
			}
			// Reads the name back so the field shows what the manager actually stored.
			m_NameField.text = GetName();
		}
	}

	private string GetName()
	{
		if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
		{
			ushort vehicle = m_InstanceID.Vehicle;
			ushort firstVehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicle].GetFirstVehicle(vehicle);
			if (firstVehicle != 0)
			{
				return Singleton<VehicleManager>.instance.GetVehicleName(firstVehicle);
			}
		}
		else if (m_InstanceID.Type == InstanceType.ParkedVehicle && m_InstanceID.ParkedVehicle != 0)
		{
			ushort parkedVehicle = m_InstanceID.ParkedVehicle;
			return Singleton<VehicleManager>.instance.GetParkedVehicleName(parkedVehicle);
		}
		// Covers other instance types, an ID of 0, and a chain with no first vehicle.
		return string.Empty;
	}

	protected override void OnSetTarget()
	{
		m_NameField.text = GetName();
		UpdateBindings();
	}

	protected override void UpdateBindings()
	{
		base.UpdateBindings();
		InstanceID instance = m_InstanceID;
		InstanceID owner = default(InstanceID);
		string text = null;
		if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
		{
			ushort vehicle = m_InstanceID.Vehicle;
			ushort firstVehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicle].GetFirstVehicle(vehicle);
			if (firstVehicle != 0)
			{
				VehicleInfo info = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[firstVehicle].Info;
				// For rockets, the status, type name and instance use the selected vehicle rather
				// than the chain head, although the AI still comes from the head's info.
				if (info.m_vehicleType == VehicleInfo.VehicleType.Rocket)
				{
					firstVehicle = vehicle;
				}
				text = info.m_vehicleAI.GetLocalizedStatus(firstVehicle, ref Singleton<VehicleManager>.instance.m_vehicles.m_buffer[firstVehicle], out owner);
				m_Type.text = Singleton<VehicleManager>.instance.GetDefaultVehicleName(firstVehicle);
				// The resolved vehicle is passed as context to GetBuildingName below.
				instance.Vehicle = firstVehicle;
			}
		}
		else if (m_InstanceID.Type == InstanceType.ParkedVehicle && m_InstanceID.ParkedVehicle != 0)
		{
			ushort parkedVehicle = m_InstanceID.ParkedVehicle;
			VehicleParked parked = Singleton<VehicleManager>.instance.m_parkedVehicles.m_buffer[parkedVehicle];
			text = parked.Info.m_vehicleAI.GetLocalizedStatus(parkedVehicle, ref Singleton<VehicleManager>.instance.m_parkedVehicles.m_buffer[parkedVehicle], out owner);
			m_Type.text = Singleton<VehicleManager>.instance.GetDefaultParkedVehicleName(parkedVehicle);
		}
		// Hides the whole status row when there is no status text, for example when nothing was
		// resolved.
		m_Status.parent.isVisible = !string.IsNullOrEmpty(text);
		m_Status.text = text;
		if (owner.Building != 0)
		{
			m_Target.objectUserData = owner;
			m_Target.text = Singleton<BuildingManager>.instance.GetBuildingName(owner.Building, instance);
			ShortenTextToFitParent(m_Target);
			m_Target.isVisible = true;
			// The owner button is still shown for buildings flagged IncomingOutgoing, but it is
			// disabled.
			m_Target.isEnabled = (Singleton<BuildingManager>.instance.m_buildings.m_buffer[owner.Building].m_flags & Building.Flags.IncomingOutgoing) == Building.Flags.None;
		}
		else if (owner.Citizen != 0)
		{
			m_Target.objectUserData = owner;
			m_Target.text = Singleton<CitizenManager>.instance.GetCitizenName(owner.Citizen);
			ShortenTextToFitParent(m_Target);
			m_Target.isVisible = true;
			m_Target.isEnabled = true;
		}
		else
		{
			m_Target.isVisible = false;
		}
	}
}
