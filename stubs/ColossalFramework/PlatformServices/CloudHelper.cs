// Stand-in for the platform's cloud debug view: the cloud is off offline, so it has no files to list or draw.
namespace ColossalFramework.PlatformServices
{
	public static class CloudHelper
	{
		public static void OnGUI()
		{
		}
	}
}
