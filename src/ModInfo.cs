// A mod (or asset) a save or asset was made with.
public class ModInfo
{
	public string modName;

	public ulong modWorkshopID;
}
