// Mod API stand-in: the extension that reads and writes a mod's own data kept with each asset.
using System.Collections.Generic;

namespace ICities
{
	public interface IAssetData
	{
		IManagers managers { get; }
	}

	public interface IAssetDataExtension
	{
		void OnCreated(IAssetData assetData);

		void OnReleased();

		// asset is the loaded or saved prefab.
		void OnAssetLoaded(string name, object asset, Dictionary<string, byte[]> userData);

		void OnAssetSaved(string name, object asset, out Dictionary<string, byte[]> userData);
	}
}
