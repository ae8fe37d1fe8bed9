using System;
using ColossalFramework;
using UnityEngine;

// The life of a disaster: created, started (emerging), activated, deactivated (clearing) and
// finished. The base moves a disaster from phase to phase when the subclass says the current one
// is over (IsStillEmerging/IsStillActive/IsStillClearing); the subclasses do the damage.
public class DisasterAI : PrefabAI
{
	[NonSerialized]
	public DisasterInfo m_info;

	// Scratch list for the instances of a disaster's group; simulation thread only.
	public static FastList<InstanceID> m_tempList = new FastList<InstanceID>();

	public virtual void CreateDisaster(ushort disasterID, ref DisasterData data)
	{
		data.m_casualtiesCount = 0u;
		data.m_destroyedRoadLength = 0u;
		data.m_destroyedTrackLength = 0u;
		data.m_destroyedPowerLength = 0u;
		data.m_treeFireCount = 0u;
		data.m_collapsedCount = 0;
		data.m_upgradedCount = 0;
		data.m_buildingFireCount = 0;
		data.m_chirpCooldown = 0;
		data.m_broadcastCooldown = 0;
	}

	public virtual void SimulationStep(ushort disasterID, ref DisasterData data)
	{
		DisasterData.Flags phases = DisasterData.Flags.Emerging | DisasterData.Flags.Active | DisasterData.Flags.Clearing | DisasterData.Flags.Finished;
		if ((data.m_flags & phases) == DisasterData.Flags.None)
		{
			// A created disaster starts by itself once its start frame has come.
			if (data.m_startFrame != 0 && Singleton<SimulationManager>.instance.m_currentFrameIndex >= data.m_startFrame)
			{
				StartNow(disasterID, ref data);
			}
		}
		else if ((data.m_flags & DisasterData.Flags.Emerging) != DisasterData.Flags.None)
		{
			if (!IsStillEmerging(disasterID, ref data))
			{
				ActivateNow(disasterID, ref data);
			}
		}
		else if ((data.m_flags & DisasterData.Flags.Active) != DisasterData.Flags.None)
		{
			if (!IsStillActive(disasterID, ref data))
			{
				DeactivateNow(disasterID, ref data);
			}
		}
		else if ((data.m_flags & DisasterData.Flags.Clearing) != DisasterData.Flags.None)
		{
			if (!IsStillClearing(disasterID, ref data))
			{
				data.m_flags = (data.m_flags & ~DisasterData.Flags.Clearing) | DisasterData.Flags.Finished;
				EndDisaster(disasterID, ref data);
				DisasterWrapper wrapper = Singleton<DisasterManager>.instance.m_DisasterWrapper;
				if (wrapper != null)
				{
					wrapper.OnDisasterFinished(disasterID);
				}
			}
		}
	}

	// Starts the disaster now, whatever its start frame said.
	public void StartNow(ushort disasterID, ref DisasterData data)
	{
		if ((data.m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active | DisasterData.Flags.Clearing | DisasterData.Flags.Finished)) != DisasterData.Flags.None)
		{
			return;
		}
		data.m_startFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		// The warning phase lasts until the disaster activates.
		data.m_flags |= DisasterData.Flags.Emerging | DisasterData.Flags.Warning;
		StartDisaster(disasterID, ref data);
		DisasterWrapper wrapper = Singleton<DisasterManager>.instance.m_DisasterWrapper;
		if (wrapper != null)
		{
			wrapper.OnDisasterStarted(disasterID);
		}
	}

	public void ActivateNow(ushort disasterID, ref DisasterData data)
	{
		if ((data.m_flags & DisasterData.Flags.Emerging) == DisasterData.Flags.None)
		{
			return;
		}
		// Once it has struck, the disaster is due in the next disaster report.
		data.m_flags = (data.m_flags & ~(DisasterData.Flags.Emerging | DisasterData.Flags.Warning)) | DisasterData.Flags.Active | DisasterData.Flags.UnReported;
		data.m_activationFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		ActivateDisaster(disasterID, ref data);
		if ((data.m_flags & DisasterData.Flags.Detected) != DisasterData.Flags.None)
		{
			// The warning is over: the lists of detected disasters show it as striking now.
			Singleton<DisasterManager>.instance.DetectedDisastersUpdated();
		}
		DisasterWrapper wrapper = Singleton<DisasterManager>.instance.m_DisasterWrapper;
		if (wrapper != null)
		{
			wrapper.OnDisasterActivated(disasterID);
		}
	}

	public void DeactivateNow(ushort disasterID, ref DisasterData data)
	{
		if ((data.m_flags & DisasterData.Flags.Active) == DisasterData.Flags.None)
		{
			return;
		}
		data.m_flags = (data.m_flags & ~DisasterData.Flags.Active) | DisasterData.Flags.Clearing;
		DeactivateDisaster(disasterID, ref data);
		DisasterWrapper wrapper = Singleton<DisasterManager>.instance.m_DisasterWrapper;
		if (wrapper != null)
		{
			wrapper.OnDisasterDeactivated(disasterID);
		}
	}

	protected virtual void StartDisaster(ushort disasterID, ref DisasterData data)
	{
		// A disaster the player placed is known from the start.
		if ((data.m_flags & DisasterData.Flags.SelfTrigger) == DisasterData.Flags.None)
		{
			data.m_flags |= DisasterData.Flags.Located;
		}
	}

	protected virtual void ActivateDisaster(ushort disasterID, ref DisasterData data)
	{
		data.m_flags |= DisasterData.Flags.Located;
	}

	protected virtual void DeactivateDisaster(ushort disasterID, ref DisasterData data)
	{
	}

	protected virtual void EndDisaster(ushort disasterID, ref DisasterData data)
	{
		data.m_flags &= ~(DisasterData.Flags.Detected | DisasterData.Flags.Warning);
	}

	// Each phase ends at once unless the subclass keeps it going.
	protected virtual bool IsStillEmerging(ushort disasterID, ref DisasterData data)
	{
		return false;
	}

	protected virtual bool IsStillActive(ushort disasterID, ref DisasterData data)
	{
		return false;
	}

	protected virtual bool IsStillClearing(ushort disasterID, ref DisasterData data)
	{
		return false;
	}

	// How far a target must stay from the map edge.
	protected virtual float GetMinimumEdgeDistance()
	{
		return 100f;
	}

	// Keeps a target inside the map, far enough from the edge for the disaster to fit.
	public void ClampDisasterTarget(ref Vector3 position)
	{
		float limit = Mathf.Max(0f, 4800f - GetMinimumEdgeDistance());
		position.x = Mathf.Clamp(position.x, -limit, limit);
		position.z = Mathf.Clamp(position.z, -limit, limit);
	}

	// Whether the disaster can reach the position now, and how urgent it is there (0..1).
	public virtual bool CanAffectAt(ushort disasterID, ref DisasterData data, Vector3 position, out float priority)
	{
		priority = 0f;
		return (data.m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active)) != DisasterData.Flags.None;
	}

	// Chance (of 10000) per step that a fire near the disaster spreads.
	public virtual int GetFireSpreadProbability(ushort disasterID, ref DisasterData data)
	{
		return 0;
	}

	public virtual void UpdateHazardMap(ushort disasterID, ref DisasterData data, byte[] map)
	{
	}

	public virtual bool GetHazardSubMode(out InfoManager.SubInfoMode subMode)
	{
		subMode = InfoManager.SubInfoMode.Default;
		return false;
	}

	public virtual bool CanSelfTrigger()
	{
		return false;
	}

	public virtual bool SupportIntensity()
	{
		return true;
	}

	public virtual bool HasDirection()
	{
		return false;
	}

	public virtual string GenerateName(ushort disasterID, ref DisasterData data)
	{
		return m_info.GetLocalizedTitle();
	}

	public virtual void RenderInstance(RenderManager.CameraInfo cameraInfo, ushort disasterID, ref DisasterData data, ref Vector3 shake)
	{
	}

	public virtual void PlayInstance(AudioManager.ListenerInfo listenerInfo, ushort disasterID, ref DisasterData data)
	{
	}
}
