// Mod API stand-in: the natural resource grid a mod reads and writes, and the extension told of changes.
using UnityEngine;

namespace ICities
{
	public interface IResource
	{
		IManagers managers { get; }

		int gridResolution { get; }

		float cellSize { get; }

		int maxDirt { get; }

		void WorldToGridPosition(Vector3 pos, out int x, out int z);

		Vector3 GridToWorldPosition(int x, int z);

		byte GetResource(int x, int z, NaturalResource type);

		void SetResource(int x, int z, NaturalResource type, byte value, bool refresh);

		int GetDirt();

		void SetDirt(int dirt);
	}

	public interface IResourceExtension
	{
		void OnCreated(IResource resource);

		void OnReleased();

		int OnGetDirt(int amount);

		void OnAfterResourcesModified(int x, int z, NaturalResource type, int amount);

		void OnBeforeResourcesModified(int x, int z, NaturalResource type, int amount);
	}

	// The same values as the game's own resource kinds, so the game passes one over by a cast.
	public enum NaturalResource
	{
		Ore = 0,
		Sand = 1,
		Oil = 2,
		Fertility = 3,
		Forest = 4,
		Pollution = 10,
		Burned = 11,
		Destroyed = 12
	}
}
