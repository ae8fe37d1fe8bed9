/*
 * Passes the engine's render, overlay, audio, terrain and simulation callbacks to the
 * ToolController set as its properties and to that controller's current tool. It also renders the
 * prefab being edited, along with any vehicle trailers. Every hook does nothing while no
 * controller is set. Calls into the tool are wrapped so that an exception is forwarded to the UI
 * and logged rather than thrown out of the hook. The explicit interface members forward each
 * interface call to the base method of the same name.
 */
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using UnityEngine;

public class ToolManager : SimulationManagerBase<ToolManager, ToolController>, ISimulationManager, IRenderableManager, IAudibleManager, ITerrainManager
{
	protected override void EndRenderingImpl(RenderManager.CameraInfo cameraInfo)
	{
		ToolController properties = m_properties;
		if (properties != null)
		{
			PrefabInfo editPrefabInfo = properties.m_editPrefabInfo;
			if (editPrefabInfo != null)
			{
				editPrefabInfo.RenderMesh(cameraInfo);
				VehicleInfo vehicleInfo = editPrefabInfo as VehicleInfo;
				if (vehicleInfo != null && vehicleInfo.m_trailers != null)
				{
					// The trailer offset starts at half the lead vehicle's length. Each trailer
					// adds its half length minus its front attach offset, is drawn that far back
					// along -z, and then adds its other half minus its back attach offset. With a
					// lead of length 10 and a trailer of length 8 with offsets of 1, the trailer
					// is drawn at z = -8, and the next one starts from 11.
					float num = vehicleInfo.m_generatedInfo.m_size.z * 0.5f;
					for (int i = 0; i < vehicleInfo.m_trailers.Length; i++)
					{
						VehicleInfo info = vehicleInfo.m_trailers[i].m_info;
						num += info.m_generatedInfo.m_size.z * 0.5f - info.m_attachOffsetFront;
						info.RenderMesh(cameraInfo, new Vector3(0f, 0f, 0f - num));
						num += info.m_generatedInfo.m_size.z * 0.5f - info.m_attachOffsetBack;
					}
				}
			}
			try
			{
				ToolBase currentTool = properties.CurrentTool;
				if (currentTool != null)
				{
					currentTool.RenderGeometry(cameraInfo);
				}
			}
			catch (System.Exception e)
			{
				UIView.ForwardException(e);
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Tool error: " + e.Message + "\n" + e.StackTrace);
			}
		}
	}

	protected override void EndOverlayImpl(RenderManager.CameraInfo cameraInfo)
	{
		ToolController properties = m_properties;
		if (properties != null)
		{
			try
			{
				ToolBase currentTool = properties.CurrentTool;
				if (currentTool != null)
				{
					currentTool.RenderOverlay(cameraInfo);
				}
			}
			catch (System.Exception e)
			{
				UIView.ForwardException(e);
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Tool error: " + e.Message + "\n" + e.StackTrace);
			}
		}
	}

	protected override void PlayAudioImpl(AudioManager.ListenerInfo listenerInfo)
	{
		ToolController properties = m_properties;
		if (properties != null)
		{
			try
			{
				ToolBase currentTool = properties.CurrentTool;
				if (currentTool != null)
				{
					currentTool.PlayAudio(listenerInfo);
				}
			}
			catch (System.Exception e)
			{
				UIView.ForwardException(e);
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Tool error: " + e.Message + "\n" + e.StackTrace);
			}
		}
	}

	public override void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		ToolController properties = m_properties;
		if (properties != null)
		{
			PrefabInfo editPrefabInfo = properties.m_editPrefabInfo;
			if (editPrefabInfo != null)
			{
				editPrefabInfo.TerrainUpdated(heightArea, surfaceArea, zoneArea);
			}
		}
	}

	/// <summary>
	/// The tool is stepped only after loading has completed, and only for sub-steps 0 and 1.
	/// </summary>
	protected override void SimulationStepImpl(int subStep)
	{
		if (Singleton<LoadingManager>.instance.m_loadingComplete && subStep <= 1)
		{
			try
			{
				ToolController properties = m_properties;
				if (properties != null)
				{
					ToolBase currentTool = properties.CurrentTool;
					if (currentTool != null)
					{
						currentTool.SimulationStep();
					}
				}
			}
			catch (System.Exception e)
			{
				UIView.ForwardException(e);
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Tool error: " + e.Message + "\n" + e.StackTrace);
			}
		}
	}

	public override void LateUpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("ToolManager.LateUpdateData");
		base.LateUpdateData(mode);
		ToolController properties = m_properties;
		// Runs only when a new asset is created or an asset is loaded.
		if (properties != null && (mode == SimulationManager.UpdateMode.NewAsset || mode == SimulationManager.UpdateMode.LoadAsset))
		{
			PrefabInfo editPrefabInfo = properties.m_editPrefabInfo;
			if (editPrefabInfo != null)
			{
				TerrainModify.UpdateArea(-500f, -500f, 500f, 500f, heights: true, surface: true, zones: true);
				editPrefabInfo.LoadDecorations();
				// Marking the prefab as already processed keeps ToolController.Update from running
				// ChangeEditPrefab for it again.
				properties.m_prevPrefabInfo = editPrefabInfo;
				// The mesh read is handed to ThreadHelper.dispatcher rather than run inline.
				ThreadHelper.dispatcher.Dispatch(delegate
				{
					properties.ReadPrefabMesh();
				});
			}
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	/// <summary>
	/// Explicit interface members that forward each call to the same-named base method.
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

	string IRenderableManager.GetName()
	{
		return GetName();
	}

	DrawCallData IRenderableManager.GetDrawCallData()
	{
		return GetDrawCallData();
	}

	void IRenderableManager.BeginRendering(RenderManager.CameraInfo cameraInfo)
	{
		BeginRendering(cameraInfo);
	}

	void IRenderableManager.EndRendering(RenderManager.CameraInfo cameraInfo)
	{
		EndRendering(cameraInfo);
	}

	void IRenderableManager.BeginOverlay(RenderManager.CameraInfo cameraInfo)
	{
		BeginOverlay(cameraInfo);
	}

	void IRenderableManager.EndOverlay(RenderManager.CameraInfo cameraInfo)
	{
		EndOverlay(cameraInfo);
	}

	void IRenderableManager.UndergroundOverlay(RenderManager.CameraInfo cameraInfo)
	{
		UndergroundOverlay(cameraInfo);
	}

	void IAudibleManager.PlayAudio(AudioManager.ListenerInfo listenerInfo)
	{
		PlayAudio(listenerInfo);
	}
}
