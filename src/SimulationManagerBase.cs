/*
 * Each public entry point wraps a protected virtual Impl hook, so the base adds its own work
 * around it. SimulationStep times the step with the profiler, and BeginRendering clears the draw
 * counters first. A properties component registers itself through InitializeProperties and leaves
 * through DestroyProperties. The data, render group and terrain hooks are virtuals with empty or
 * false defaults.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

// Base of every manager: the one instance, its properties component, its own step profiler and draw
// counters, and empty hooks for the simulation, rendering, audio and terrain phases that a manager
// overrides as it needs.
public class SimulationManagerBase<Manager, Properties> : Singleton<Manager> where Manager : MonoBehaviour where Properties : MonoBehaviour
{
	/// <summary>
	/// Set by InitializeProperties and set back to null only by DestroyProperties with the same
	/// component; it can be null before and after.
	/// </summary>
	public Properties m_properties;

	[NonSerialized]
	public DrawCallData m_drawCallData;

	[NonSerialized]
	public ThreadProfiler m_simulationProfiler;

	protected virtual void Awake()
	{
		// SimulationStep also creates the profiler if it is still null when a step runs.
		m_simulationProfiler = new ThreadProfiler();
	}

	public virtual void InitializeProperties(Properties properties)
	{
		m_properties = properties;
	}

	public virtual void DestroyProperties(Properties properties)
	{
		// Destroying a component that has already been replaced leaves the newer one registered.
		if (m_properties == properties)
		{
			m_properties = null;
		}
	}

	public string GetName()
	{
		// Gives the name of the concrete Manager type argument, not of this generic base.
		return typeof(Manager).Name;
	}

	public ThreadProfiler GetSimulationProfiler()
	{
		return m_simulationProfiler;
	}

	public void SimulationStep(int subStep)
	{
		if (m_simulationProfiler == null)
		{
			m_simulationProfiler = new ThreadProfiler();
		}
		m_simulationProfiler.BeginStep();
		// The finally block makes EndStep run even when the implementation throws, so each
		// BeginStep stays paired with an EndStep.
		try
		{
			SimulationStepImpl(subStep);
		}
		finally
		{
			m_simulationProfiler.EndStep();
		}
	}

	protected virtual void SimulationStepImpl(int subStep)
	{
	}

	public virtual void EarlyUpdateData()
	{
	}

	public virtual void UpdateData(SimulationManager.UpdateMode mode)
	{
	}

	public virtual void LateUpdateData(SimulationManager.UpdateMode mode)
	{
	}

	public virtual void GetData(FastList<IDataContainer> data)
	{
	}

	public DrawCallData GetDrawCallData()
	{
		return m_drawCallData;
	}

	public void BeginRendering(RenderManager.CameraInfo cameraInfo)
	{
		// The counters are per frame: they start again with each frame's rendering.
		m_drawCallData = default(DrawCallData);
		BeginRenderingImpl(cameraInfo);
	}

	public void EndRendering(RenderManager.CameraInfo cameraInfo)
	{
		EndRenderingImpl(cameraInfo);
	}

	public void BeginOverlay(RenderManager.CameraInfo cameraInfo)
	{
		BeginOverlayImpl(cameraInfo);
	}

	public void EndOverlay(RenderManager.CameraInfo cameraInfo)
	{
		EndOverlayImpl(cameraInfo);
	}

	public void UndergroundOverlay(RenderManager.CameraInfo cameraInfo)
	{
		UndergroundOverlayImpl(cameraInfo);
	}

	protected virtual void BeginRenderingImpl(RenderManager.CameraInfo cameraInfo)
	{
	}

	protected virtual void EndRenderingImpl(RenderManager.CameraInfo cameraInfo)
	{
	}

	protected virtual void BeginOverlayImpl(RenderManager.CameraInfo cameraInfo)
	{
	}

	protected virtual void EndOverlayImpl(RenderManager.CameraInfo cameraInfo)
	{
	}

	protected virtual void UndergroundOverlayImpl(RenderManager.CameraInfo cameraInfo)
	{
	}

	public virtual void CheckReferences()
	{
	}

	public virtual void InitRenderData()
	{
	}

	public virtual bool CalculateGroupData(int groupX, int groupZ, int layer, ref int vertexCount, ref int triangleCount, ref int objectCount, ref RenderGroup.VertexArrays vertexArrays)
	{
		// Returning false means the manager adds no geometry to the render group unless it
		// overrides this.
		return false;
	}

	public virtual void PopulateGroupData(int groupX, int groupZ, int layer, ref int vertexIndex, ref int triangleIndex, Vector3 groupPosition, RenderGroup.MeshData data, ref Vector3 min, ref Vector3 max, ref float maxRenderDistance, ref float maxInstanceDistance, ref bool requireSurfaceMaps)
	{
	}

	public void PlayAudio(AudioManager.ListenerInfo listenerInfo)
	{
		PlayAudioImpl(listenerInfo);
	}

	protected virtual void PlayAudioImpl(AudioManager.ListenerInfo listenerInfo)
	{
	}

	public virtual void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
	}

	public virtual void AfterTerrainUpdate(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
	}
}
