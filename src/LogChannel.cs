using System;

// The game's log channels; the saved mask 127 turns all seven on.
[Flags]
public enum LogChannel
{
	None = 0,
	Core = 1,
	Serialization = 2,
	Modding = 4,
	HTTP = 8,
	AssetImporter = 16,
	CommandLine = 32,
	Editor = 64
}
