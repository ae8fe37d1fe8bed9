/*
 * Makes a building act as an inert attachment of another building. Each method that finds a parent
 * building takes colour, fire parameters, active state, event animation and audio from that
 * parent's record in the shared BuildingManager buffer. When the lookup returns 0 it falls back to
 * the inherited CommonBuildingAI behaviour. Garbage, materials and consumption are reported as
 * zero or hidden, decoration directions are all off, and animals spawn only while the parent is
 * active.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Threading;

public class DummyBuildingAI : CommonBuildingAI
{
	public int m_dummyID;

	/// <summary>
	/// A parent ID of 0 means no parent was found. Otherwise the parent's own AI computes the
	/// colour from the parent's record, so in every info view the attachment shows the same colour
	/// as its parent.
	/// </summary>
	public override Color GetColor(ushort buildingID, ref Building data, InfoManager.InfoMode infoMode)
	{
		var parent = Building.FindParentBuilding(buildingID);

		if (parent != 0)
		{
			var instance = Singleton<BuildingManager>.instance;
			var info = instance.m_buildings.m_buffer[parent].Info;
			return info.m_buildingAI.GetColor(parent, ref instance.m_buildings.m_buffer[parent], infoMode);
		}
		else
		{
			return base.GetColor(buildingID, ref data, infoMode);
		}
	}
	
	/// <summary>
	/// Always false, so consumption is never shown for this building.
	/// </summary>
	protected override bool ShowConsumption(ushort buildingID, ref Building data)
	{
		return false;
	}
	
	public override int GetGarbageAmount(ushort buildingID, ref Building data)
	{
		return 0;
	}

	/// <summary>
	/// With a parent, the render state comes from the parent's Active flag and the parent's event,
	/// not from this building's data. The variation index starts at -1000000 and prop colouring
	/// starts on. The event AI may overwrite these, the active state and both colours through its
	/// ref parameters.
	/// </summary>
	public override void SetRenderParameters(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, Vector3 position, Quaternion rotation, Vector4 buildingState, Vector4 objectIndex, Color color)
	{
		var parent = Building.FindParentBuilding(buildingID);
		
		if (parent != 0)
		{
			var instance = Singleton<BuildingManager>.instance;
			var activeState = ((instance.m_buildings.m_buffer[parent].m_flags & Building.Flags.Active) != Building.Flags.None) ? 1f : 0f;
			var variationIndex = -1000000;
			var colorizeProps = true;
			// The secondary colour starts as a copy of the primary colour, so both match unless
			// the event changes them.
			var secondaryColor = color;
			var eventIndex = instance.m_buildings.m_buffer[parent].m_eventIndex;
			
			if (eventIndex != 0)
			{
				var instance2 = Singleton<EventManager>.instance;
				// If the parent's event has none of the preparing, active, completed, cancelled or
				// ready flags, its chained next building event drives the animation instead, when
				// one exists.
				if ((instance2.m_events.m_buffer[eventIndex].m_flags & (EventData.Flags.Preparing | EventData.Flags.Active | EventData.Flags.Completed | EventData.Flags.Cancelled | EventData.Flags.Ready)) == EventData.Flags.None)
				{
					var nextBuildingEvent = instance2.m_events.m_buffer[eventIndex].m_nextBuildingEvent;
					if (nextBuildingEvent != 0)
					{
						eventIndex = nextBuildingEvent;
					}
				}
				if (eventIndex != 0)
				{
					var info = instance2.m_events.m_buffer[eventIndex].Info;
					if (info != null)
					{
						info.m_eventAI.GetAnimationState(eventIndex, ref instance2.m_events.m_buffer[eventIndex], ref activeState, ref variationIndex, ref colorizeProps, ref color, ref secondaryColor);
					}
				}
			}
			
			// Parameters are applied through the info directly rather than through the base
			// method, so the parent-derived values are the ones used.
			this.m_info.SetRenderParameters(buildingID, position, rotation, buildingState, objectIndex, activeState, variationIndex, colorizeProps, color, secondaryColor);
		}
		else
		{
			base.SetRenderParameters(cameraInfo, buildingID, ref data, position, rotation, buildingState, objectIndex, color);
		}
	}

	/// <summary>
	/// With no sub-meshes or no parent, drawing is left wholly to the base renderer. Otherwise the
	/// main mesh is drawn, and each sub-mesh is chosen by the parent's flags. A sub-mesh with its
	/// own sub-meshes draws those instead of itself, each placed with the outer sub-mesh's matrix.
	/// Only one nested level is walked.
	/// </summary>
	public override void RenderMeshes(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, int layerMask, ref RenderManager.Instance instance)
	{
		if (this.m_info.m_subMeshes == null || this.m_info.m_subMeshes.Length == 0)
		{
			base.RenderMeshes(cameraInfo, buildingID, ref data, layerMask, ref instance);
			return;
		}

		var parent = Building.FindParentBuilding(buildingID);
		
		if (parent == 0)
		{
			base.RenderMeshes(cameraInfo, buildingID, ref data, layerMask, ref instance);
			return;
		}

		this.m_info.m_rendered = true;

		if (this.m_info.m_mesh != null)
			BuildingAI.RenderMesh(cameraInfo, buildingID, ref data, this.m_info, ref instance);

		var flags = Singleton<BuildingManager>.instance.m_buildings.m_buffer[parent].m_flags;
		
		for (int i = 0; i < this.m_info.m_subMeshes.Length; i++)
		{
			BuildingInfo.MeshInfo meshInfo = this.m_info.m_subMeshes[i];
			
			// Passes only if every required flag is set and no forbidden flag is set. For example,
			// with required Active, forbidden Abandoned and parent flags Active|Abandoned, the
			// mask gives Active|Abandoned, which is not Active, so the sub-mesh is skipped.
			if (((meshInfo.m_flagsRequired | meshInfo.m_flagsForbidden) & flags) != meshInfo.m_flagsRequired)
				continue;
			
			var subInfo = meshInfo.m_subInfo as BuildingInfoSub;
			subInfo.m_rendered = true;

			if (subInfo.m_subMeshes != null && subInfo.m_subMeshes.Length != 0)
			{
				for (int j = 0; j < subInfo.m_subMeshes.Length; j++)
				{
					BuildingInfo.MeshInfo meshInfoSub = subInfo.m_subMeshes[j];

					if (((meshInfoSub.m_flagsRequired | meshInfoSub.m_flagsForbidden) & flags) != meshInfoSub.m_flagsRequired)
						continue;
					
					var subInfoSub = meshInfoSub.m_subInfo as BuildingInfoSub;
					subInfoSub.m_rendered = true;
					
					BuildingAI.RenderMesh(cameraInfo, this.m_info, subInfoSub, meshInfo.m_matrix, ref instance);
				}
			}
			else
			{
				BuildingAI.RenderMesh(cameraInfo, this.m_info, subInfo, meshInfo.m_matrix, ref instance);
			}
		}
	}

	/// <summary>
	/// Props switch on the parent's Active flag when a parent exists, otherwise on this building's
	/// own flag. The result goes to the inherited overload that takes the active state.
	/// </summary>
	public override void RenderProps(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, int layerMask, ref RenderManager.Instance instance, bool renderFixed, bool renderNonfixed)
	{
		var parent = Building.FindParentBuilding(buildingID);
		
		if (parent != 0)
		{
			var instance1 = Singleton<BuildingManager>.instance;
			var flags = instance1.m_buildings.m_buffer[parent].m_flags;
			
			RenderProps(cameraInfo, buildingID, ref data, layerMask, ref instance, renderFixed, renderNonfixed, (flags & Building.Flags.Active) != Building.Flags.None);
		}
		else
		{
			RenderProps(cameraInfo, buildingID, ref data, layerMask, ref instance, renderFixed, renderNonfixed, (data.m_flags & Building.Flags.Active) != Building.Flags.None);
		}
	}
	
	/// <summary>
	/// With an event on the parent, the loop sound is the info's custom sound, else the sub-service
	/// sound, else the service sound. The event AI's GetAudioState then decides whether it plays
	/// and may change pitch, volume and sound. Without an event, audio plays at pitch 1 only while
	/// the parent is Active.
	/// </summary>
	public override void PlayAudio(AudioManager.ListenerInfo listenerInfo, ushort buildingID, ref Building data)
	{
		var parent = Building.FindParentBuilding(buildingID);

		if (parent == 0)
		{
			base.PlayAudio(listenerInfo, buildingID, ref data);
			return;
		}
		
		var instance = Singleton<BuildingManager>.instance;
		var eventIndex = instance.m_buildings.m_buffer[parent].m_eventIndex;
		
		if (eventIndex != 0)
		{
			var instance2 = Singleton<EventManager>.instance;
			var info = instance2.m_events.m_buffer[(int)eventIndex].Info;
			var customLoopSound = this.m_info.m_customLoopSound;
			
			if (customLoopSound == null)
			{
				if (this.m_info.m_class.m_subService != ItemClass.SubService.None)
				{
					customLoopSound = instance.m_properties.m_subServiceSounds[(int)this.m_info.m_class.m_subService];
				}
				else
				{
					customLoopSound = instance.m_properties.m_serviceSounds[(int)this.m_info.m_class.m_service];
				}
			}

			if (customLoopSound != null)
			{
				// Volume grows with footprint and is capped. Width 4 and length 4 give 64, so 114.
				// Width 8 and length 8 give 128, capped at 100, so 150.
				float volume = 50f + Mathf.Min((data.Width + data.Length) * 8, 100);
				float pitch = 1f;
				
				if (info != null && info.m_eventAI.GetAudioState(eventIndex, ref instance2.m_events.m_buffer[(int)eventIndex], ref pitch, ref volume, ref customLoopSound))
				{
					PlayAudio(listenerInfo, buildingID, ref data, pitch, customLoopSound, volume);
				}
			}
		}
		else if ((instance.m_buildings.m_buffer[parent].m_flags & Building.Flags.Active) != Building.Flags.None)
		{
			PlayAudio(listenerInfo, buildingID, ref data, 1f);
		}
	}
	
	/// <summary>
	/// Fire behaviour is the parent's, worked out by the parent's AI on the parent's record.
	/// </summary>
	public override bool GetFireParameters(ushort buildingID, ref Building buildingData, out int fireHazard, out int fireSize, out int fireTolerance)
	{
		var parent = Building.FindParentBuilding(buildingID);
		
		if (parent != 0)
		{
			var instance = Singleton<BuildingManager>.instance;
			var info = instance.m_buildings.m_buffer[parent].Info;
			
			return info.m_buildingAI.GetFireParameters(parent, ref instance.m_buildings.m_buffer[parent], out fireHazard, out fireSize, out fireTolerance);
		}
		else
		{
			return base.GetFireParameters(buildingID, ref buildingData, out fireHazard, out fireSize, out fireTolerance);
		}
	}
	
	public override bool ClearOccupiedZoning()
	{
		return true;
	}
	
	/// <summary>
	/// Every material change is zeroed, and GetMaterialAmount reports zero stock and zero capacity,
	/// so the building holds no materials.
	/// </summary>
	public override void ModifyMaterialBuffer(ushort buildingID, ref Building data, TransferManager.TransferReason material, ref int amountDelta)
	{
		amountDelta = 0;
	}

	public override void GetMaterialAmount(ushort buildingID, ref Building data, TransferManager.TransferReason material, out int amount, out int max)
	{
		amount = 0;
		max = 0;
	}
	
	public override bool GetWaterStructureCollisionRange(out float min, out float max)
	{
		if (m_info.m_placementMode == BuildingInfo.PlacementMode.Shoreline)
		{
			// For shoreline placement the lower bound shrinks as the building gets longer. Cell
			// length 4 gives 20/32 = 0.625. Cell length 2 gives 16, raised to 22, so about 0.909.
			min = 20f / Mathf.Max(22f, m_info.m_cellLength * 8);
			max = 1f;
			return true;
		}
		else
		{
			return base.GetWaterStructureCollisionRange(out min, out max);
		}
	}
	
	public override bool CanUseGroupMesh(ushort buildingID, ref Building buildingData)
	{
		// Group meshes are refused whenever any mesh needs the water map, whatever the base answer
		// would be.
		return !this.m_info.m_anyMeshRequireWaterMap && base.CanUseGroupMesh(buildingID, ref buildingData);
	}
	
	public override void SimulationStep(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
		// Animals spawn after the base step only when the info has animal places and the parent is
		// Active. A building without a parent spawns none here.
		base.SimulationStep(buildingID, ref buildingData, ref frameData);

		if (this.m_info.m_animalPlaces != null && this.m_info.m_animalPlaces.Length > 0)
		{
			var parent = Building.FindParentBuilding(buildingID);
			
			if (parent != 0)
			{
				var instance = Singleton<BuildingManager>.instance;
				
				if ((instance.m_buildings.m_buffer[parent].m_flags & Building.Flags.Active) != Building.Flags.None)
				{
					SpawnAnimals(buildingID, ref buildingData);	
				}
			}
		}
	}
	
	/// <summary>
	/// The body is empty, so the inherited active-step logic is replaced with nothing.
	/// </summary>
	protected override void SimulationStepActive(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
	}

	public override void GetDecorationDirections(out bool negX, out bool posX, out bool negZ, out bool posZ)
	{
		negX = false;
		posX = false;
		negZ = false;
		posZ = false;
	}
}
