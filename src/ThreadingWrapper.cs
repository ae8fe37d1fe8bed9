/*
 * Gives mod extensions that implement IThreadingExtension per-frame and per-tick callbacks, access
 * to the simulation's clock, speed, pause and time of day, and a way to schedule work on the main
 * or simulation thread. The extensions are collected from the plugin manager at construction,
 * recreated on plugin events and released by Release. Most properties read fields of the
 * SimulationManager passed to the constructor, and the setters write back into it.
 */
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using ICities;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class ThreadingWrapper : IThreading
{
	private SimulationManager m_simulationManager;

	private List<IThreadingExtension> m_ThreadingExtensions = new List<IThreadingExtension>();

	public ThreadingWrapper(SimulationManager simulationManager)
	{
		m_simulationManager = simulationManager;
		GetImplementations();
		Singleton<PluginManager>.instance.eventPluginsChanged += GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged += GetImplementations;
	}

	private void GetImplementations()
	{
		OnThreadingExtensionsReleased();
		m_ThreadingExtensions = Singleton<PluginManager>.instance.GetImplementations<IThreadingExtension>();
		OnThreadingExtensionsCreated();
	}

	public void Release()
	{
		Singleton<PluginManager>.instance.eventPluginsChanged -= GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged -= GetImplementations;
		OnThreadingExtensionsReleased();
	}

	public IManagers managers => Singleton<SimulationManager>.instance.m_ManagersWrapper;

	private void OnThreadingExtensionsCreated()
	{
		for (int i = 0; i < m_ThreadingExtensions.Count; i++)
		{
			try
			{
				m_ThreadingExtensions[i].OnCreated(this);
			}
			catch (Exception ex)
			{
				Type type = m_ThreadingExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", ex);
					UIView.ForwardException(ex2);
					Debug.LogException(ex2);
				}
				else
				{
					Debug.LogException(ex);
					UIView.ForwardException(new ModException("A Mod caused an error", ex));
				}
			}
		}
	}

	private void OnThreadingExtensionsReleased()
	{
		for (int i = 0; i < m_ThreadingExtensions.Count; i++)
		{
			try
			{
				m_ThreadingExtensions[i].OnReleased();
			}
			catch (Exception ex)
			{
				Type type = m_ThreadingExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", ex);
					UIView.ForwardException(ex2);
					Debug.LogException(ex2);
				}
				else
				{
					Debug.LogException(ex);
					UIView.ForwardException(new ModException("A Mod caused an error", ex));
				}
			}
		}
	}

	/// <summary>
	/// This callback and the tick and frame callbacks below have no try/catch, so an exception from
	/// one extension skips the rest and reaches the caller.
	/// </summary>
	public void OnUpdate(float realTimeDelta, float simulationTimeDelta)
	{
		for (int i = 0; i < m_ThreadingExtensions.Count; i++)
		{
			m_ThreadingExtensions[i].OnUpdate(realTimeDelta, simulationTimeDelta);
		}
	}

	public void OnBeforeSimulationTick()
	{
		for (int i = 0; i < m_ThreadingExtensions.Count; i++)
		{
			m_ThreadingExtensions[i].OnBeforeSimulationTick();
		}
	}

	public void OnBeforeSimulationFrame()
	{
		for (int i = 0; i < m_ThreadingExtensions.Count; i++)
		{
			m_ThreadingExtensions[i].OnBeforeSimulationFrame();
		}
	}

	public void OnAfterSimulationFrame()
	{
		for (int i = 0; i < m_ThreadingExtensions.Count; i++)
		{
			m_ThreadingExtensions[i].OnAfterSimulationFrame();
		}
	}

	public void OnAfterSimulationTick()
	{
		for (int i = 0; i < m_ThreadingExtensions.Count; i++)
		{
			m_ThreadingExtensions[i].OnAfterSimulationTick();
		}
	}

	public DateTime renderTime => m_simulationManager.m_currentGameTime;

	public uint renderFrame => m_simulationManager.m_referenceFrameIndex;

	public float renderFrameOffset => m_simulationManager.m_referenceTimer;

	public float renderDayTimeHour => m_simulationManager.m_currentDayTimeHour;

	/// <summary>
	/// The frame index is cast to long before multiplying by ticks per frame, so the product is
	/// computed in 64 bits; the offset ticks are then added to form the DateTime.
	/// </summary>
	public DateTime simulationTime => new DateTime((long)m_simulationManager.m_currentFrameIndex * m_simulationManager.m_timePerFrame.Ticks + m_simulationManager.m_timeOffsetTicks);

	public uint simulationFrame => m_simulationManager.m_currentFrameIndex;

	public uint simulationTick => m_simulationManager.m_currentTickIndex;

	public bool simulationPaused
	{
		get
		{
			return m_simulationManager.SimulationPaused;
		}
		set
		{
			m_simulationManager.SimulationPaused = value;
		}
	}

	public int simulationSpeed
	{
		get
		{
			return m_simulationManager.SelectedSimulationSpeed;
		}
		set
		{
			// Values outside 1..3 are clamped: 5 becomes 3 and 0 becomes 1.
			m_simulationManager.SelectedSimulationSpeed = Mathf.Clamp(value, 1, 3);
		}
	}

	public float simulationDayTimeHour
	{
		get
		{
			// The frame index plus the day offset, masked by DAYTIME_FRAMES - 1, gives the
			// position within the day cycle when DAYTIME_FRAMES is a power of two; this is scaled
			// to hours, and a result of 24 or more has 24 subtracted.
			float num = (float)(((ulong)m_simulationManager.m_currentFrameIndex + (ulong)m_simulationManager.m_dayTimeOffsetFrames) & (SimulationManager.DAYTIME_FRAMES - 1));
			num *= SimulationManager.DAYTIME_FRAME_TO_HOUR;
			if (num >= 24f)
			{
				num -= 24f;
			}
			return num;
		}
		set
		{
			// The hour is turned into a target frame within the day (12 gives 0.5 ×
			// DAYTIME_FRAMES), and the offset is chosen so the getter's masked sum lands on that
			// frame; the uint subtraction may wrap, and the mask brings it back into range. The
			// night flag uses the unclamped hour.
			float num = value;
			float num2 = Mathf.Clamp01(num / 24f);
			uint num3 = (uint)(num2 * (float)SimulationManager.DAYTIME_FRAMES);
			uint currentFrameIndex = m_simulationManager.m_currentFrameIndex;
			m_simulationManager.m_dayTimeOffsetFrames = ((num3 - currentFrameIndex) & (SimulationManager.DAYTIME_FRAMES - 1));
			m_simulationManager.m_isNightTime = ((num < SimulationManager.SUNRISE_HOUR) | (num > SimulationManager.SUNSET_HOUR));
		}
	}

	public bool simulationNightTime => m_simulationManager.m_isNightTime;

	public TimeSpan timePerFrame => m_simulationManager.m_timePerFrame;

	public void QueueMainThread(Action action)
	{
		// Called from the main dispatcher, the action runs immediately; from any other thread it
		// is queued, so callers cannot rely on it running later.
		if (Dispatcher.currentSafe == ThreadHelper.dispatcher)
		{
			action();
		}
		else
		{
			ThreadHelper.dispatcher.Dispatch(action);
		}
	}

	public void QueueSimulationThread(Action action)
	{
		// Called from the simulation thread, the action runs immediately; from any other thread it
		// is queued on the SimulationManager.
		if (Thread.CurrentThread == m_simulationManager.m_simulationThread)
		{
			action();
		}
		else
		{
			m_simulationManager.AddAction(action);
		}
	}
}
