// Mod API stand-in: the simulation's clock and threads as a mod sees them, and the per-frame extension.
using System;

namespace ICities
{
	public interface IThreading
	{
		IManagers managers { get; }

		DateTime renderTime { get; }

		uint renderFrame { get; }

		float renderFrameOffset { get; }

		float renderDayTimeHour { get; }

		DateTime simulationTime { get; }

		uint simulationFrame { get; }

		uint simulationTick { get; }

		bool simulationPaused { get; set; }

		int simulationSpeed { get; set; }

		float simulationDayTimeHour { get; set; }

		bool simulationNightTime { get; }

		TimeSpan timePerFrame { get; }

		void QueueMainThread(Action action);

		void QueueSimulationThread(Action action);
	}

	public interface IThreadingExtension
	{
		void OnCreated(IThreading threading);

		void OnReleased();

		void OnUpdate(float realTimeDelta, float simulationTimeDelta);

		void OnBeforeSimulationTick();

		void OnBeforeSimulationFrame();

		void OnAfterSimulationFrame();

		void OnAfterSimulationTick();
	}
}
