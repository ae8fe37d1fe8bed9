// Mod API stand-in: buildings a mod creates, moves and releases, and the extension told of them.
using System.Collections.Generic;
using UnityEngine;

namespace ICities
{
	public interface IBuilding
	{
		IManagers managers { get; }

		IEnumerable<string> BuildingTypes();

		ushort CreateBuilding(Vector3 position, float angle, string name);

		void RelocateBuilding(ushort building, Vector3 position, float angle);

		void ReleaseBuilding(ushort building);
	}

	public interface IBuildingExtension
	{
		void OnCreated(IBuilding building);

		void OnReleased();

		SpawnData OnCalculateSpawn(Vector3 location, SpawnData spawn);

		void OnBuildingCreated(ushort id);

		void OnBuildingRelocated(ushort id);

		void OnBuildingReleased(ushort id);
	}

	// What a zoned building about to spawn will be; an extension may change it.
	public struct SpawnData
	{
		public ItemClass.Service service;

		public ItemClass.SubService subService;

		public ItemClass.Level level;

		public ushort style;
	}
}
