using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

// Base behaviour of everything that walks (people and animals): the instance's source and
// target buildings, its per-frame movement entry, and what the info panels show.
public class CitizenAI : PrefabAI
{
	[NonSerialized]
	public CitizenInfo m_info;

	public virtual bool IsAnimal()
	{
		return false;
	}

	public virtual bool IsSwimming()
	{
		return false;
	}

	public virtual string GenerateName(ushort instanceID, bool useCitizen)
	{
		return null;
	}

	public virtual Color GetColor(ushort instanceID, ref CitizenInstance data, InfoManager.InfoMode infoMode)
	{
		if (infoMode != InfoManager.InfoMode.None)
		{
			return Singleton<InfoManager>.instance.m_properties.m_neutralColor;
		}
		if ((data.m_flags & CitizenInstance.Flags.CustomColor) != CitizenInstance.Flags.None)
		{
			return data.m_color;
		}
		return m_info.m_color0;
	}

	// Where the instance goes: its target building; with none it is lost.
	public virtual string GetLocalizedStatus(ushort instanceID, ref CitizenInstance data, out InstanceID target)
	{
		target = InstanceID.Empty;
		if (data.m_targetBuilding != 0)
		{
			target.Building = data.m_targetBuilding;
			return Locale.Get("CITIZEN_STATUS_GOINGTO");
		}
		return Locale.Get("CITIZEN_STATUS_CONFUSED");
	}

	// Status of a citizen, told by the instance walking for it; a citizen staying inside a
	// building has none.
	public virtual string GetLocalizedStatus(uint citizenID, ref Citizen data, out InstanceID target)
	{
		ushort instance = data.m_instance;
		if (instance != 0)
		{
			CitizenManager citizenManager = Singleton<CitizenManager>.instance;
			return GetLocalizedStatus(instance, ref citizenManager.m_instances.m_buffer[instance], out target);
		}
		target = InstanceID.Empty;
		return string.Empty;
	}

	public virtual void CreateInstance(ushort instanceID, ref CitizenInstance data)
	{
	}

	public virtual void LoadInstance(ushort instanceID, ref CitizenInstance data)
	{
	}

	public virtual void ReleaseInstance(ushort instanceID, ref CitizenInstance data)
	{
		data.Unspawn(instanceID);
		SetSource(instanceID, ref data, 0);
		SetTarget(instanceID, ref data, 0, false);
	}

	// A transfer matched the citizen with an offer (a job, a shop, a home...).
	public virtual void StartTransfer(uint citizenID, ref Citizen data, TransferManager.TransferReason reason, TransferManager.TransferOffer offer)
	{
	}

	public virtual void SetSource(ushort instanceID, ref CitizenInstance data, ushort sourceBuilding)
	{
		if (sourceBuilding == data.m_sourceBuilding)
		{
			return;
		}
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		if (data.m_sourceBuilding != 0)
		{
			buildingManager.m_buildings.m_buffer[data.m_sourceBuilding].RemoveSourceCitizen(instanceID, ref data);
		}
		data.m_sourceBuilding = sourceBuilding;
		if (sourceBuilding != 0)
		{
			buildingManager.m_buildings.m_buffer[sourceBuilding].AddSourceCitizen(instanceID, ref data);
		}
	}

	public void SetTarget(ushort instanceID, ref CitizenInstance data, ushort targetBuilding)
	{
		SetTarget(instanceID, ref data, targetBuilding, false);
	}

	// The target is a building, or a net node when targetIsNode (a stop, whose list of target
	// citizens holds the instance waiting there).
	public virtual void SetTarget(ushort instanceID, ref CitizenInstance data, ushort targetIndex, bool targetIsNode)
	{
		bool wasNode = (data.m_flags & CitizenInstance.Flags.TargetIsNode) != CitizenInstance.Flags.None;
		if (targetIndex == data.m_targetBuilding && targetIsNode == wasNode)
		{
			return;
		}
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		NetNode[] nodes = Singleton<NetManager>.instance.m_nodes.m_buffer;
		if (data.m_targetBuilding != 0 && wasNode)
		{
			CitizenInstance[] instances = Singleton<CitizenManager>.instance.m_instances.m_buffer;
			ushort node = data.m_targetBuilding;
			if (nodes[node].m_targetCitizens == instanceID)
			{
				nodes[node].m_targetCitizens = data.m_nextTargetInstance;
			}
			for (ushort current = nodes[node].m_targetCitizens; current != 0; current = instances[current].m_nextTargetInstance)
			{
				if (instances[current].m_nextTargetInstance == instanceID)
				{
					instances[current].m_nextTargetInstance = data.m_nextTargetInstance;
					break;
				}
			}
			data.m_nextTargetInstance = 0;
		}
		else if (data.m_targetBuilding != 0)
		{
			buildingManager.m_buildings.m_buffer[data.m_targetBuilding].RemoveTargetCitizen(instanceID, ref data);
		}
		data.m_targetBuilding = targetIndex;
		data.m_flags &= ~(CitizenInstance.Flags.TargetIsNode | CitizenInstance.Flags.WaitingTransport);
		if (targetIndex != 0 && targetIsNode)
		{
			data.m_flags |= CitizenInstance.Flags.TargetIsNode;
			data.m_nextTargetInstance = nodes[targetIndex].m_targetCitizens;
			nodes[targetIndex].m_targetCitizens = instanceID;
		}
		else if (targetIndex != 0)
		{
			buildingManager.m_buildings.m_buffer[targetIndex].AddTargetCitizen(instanceID, ref data);
		}
	}

	public virtual void BuildingRelocated(ushort instanceID, ref CitizenInstance data, ushort building)
	{
	}

	// Strong wind reached the instance; true when it was blown away.
	public virtual bool AddWind(ushort instanceID, ref CitizenInstance citizenData, Vector3 wind, InstanceManager.Group group)
	{
		return false;
	}

	// One simulation step of a spawned instance: its last frame is moved on and stored as the
	// next one. Far from the reference point (the camera) a cheaper physics is used.
	public virtual void SimulationStep(ushort instanceID, ref CitizenInstance data, Vector3 physicsLodRefPos)
	{
		if ((data.m_flags & CitizenInstance.Flags.Character) == CitizenInstance.Flags.None)
		{
			return;
		}
		CitizenInstance.Frame frameData = data.GetLastFrameData();
		bool lodPhysics = Vector3.SqrMagnitude(physicsLodRefPos - frameData.m_position) >= 62500f;
		SimulationStep(instanceID, ref data, ref frameData, lodPhysics);
		data.SetFrameData(Singleton<SimulationManager>.instance.m_currentFrameIndex, frameData);
	}

	public virtual void SimulationStep(ushort instanceID, ref CitizenInstance citizenData, ref CitizenInstance.Frame frameData, bool lodPhysics)
	{
	}

	// Pushes away from the buildings the move from sourcePos to targetPos runs into (except
	// buildingID, the one it is heading for): the push is added to pushAmount with its weight
	// added to pushDivider.
	protected void CheckCollisions(ushort instanceID, ref CitizenInstance citizenData, Vector3 sourcePos, Vector3 targetPos, ushort buildingID, ref Vector3 pushAmount, ref float pushDivider)
	{
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		Vector3 min = Vector3.Min(sourcePos, targetPos);
		Vector3 max = Vector3.Max(sourcePos, targetPos);
		int minX = Mathf.Max((int)((min.x - 72f) / 64f + 135f), 0);
		int minZ = Mathf.Max((int)((min.z - 72f) / 64f + 135f), 0);
		int maxX = Mathf.Min((int)((max.x + 72f) / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)((max.z + 72f) / 64f + 135f), 269);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort building = buildingManager.m_buildingGrid[z * 270 + x];
				int guard = 0;
				while (building != 0)
				{
					if (building != buildingID)
					{
						Vector3 position = buildingManager.m_buildings.m_buffer[building].m_position;
						float radius = Mathf.Max(buildingManager.m_buildings.m_buffer[building].Width, buildingManager.m_buildings.m_buffer[building].Length) * 4f;
						Vector3 away = targetPos - position;
						away.y = 0f;
						float distance = away.magnitude;
						if (distance < radius && distance > 0.01f)
						{
							// The deeper inside, the harder the push out to the edge.
							float weight = 1f - distance / radius;
							pushAmount += away * ((radius - distance) / distance * weight);
							pushDivider += weight;
						}
					}
					building = buildingManager.m_buildings.m_buffer[building].m_nextGridBuilding;
					if (++guard >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}
}
