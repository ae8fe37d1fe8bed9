using ColossalFramework;
using ColossalFramework.IO;

// What SimulationManager calls on every registered manager: stepping, the load phases and the save data.
public interface ISimulationManager
{
	string GetName();

	ThreadProfiler GetSimulationProfiler();

	void SimulationStep(int subStep);

	void EarlyUpdateData();

	void UpdateData(SimulationManager.UpdateMode mode);

	void LateUpdateData(SimulationManager.UpdateMode mode);

	void GetData(FastList<IDataContainer> data);
}
