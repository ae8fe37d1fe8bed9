// Mod API stand-in: a mod's own data saved with the game, and the extension told of loads and saves.
namespace ICities
{
	public interface ISerializableData
	{
		IManagers managers { get; }

		string[] EnumerateData();

		byte[] LoadData(string id);

		void SaveData(string id, byte[] data);

		void EraseData(string id);

		bool SaveGame(string saveName);

		bool LoadGame(string saveName);
	}

	public interface ISerializableDataExtension
	{
		void OnCreated(ISerializableData serializedData);

		void OnReleased();

		void OnLoadData();

		void OnSaveData();
	}
}
