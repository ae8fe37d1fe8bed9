// Stand-in for the analytics service: tracking calls are accepted and nothing leaves the machine.
using System.Collections.Generic;

namespace BuffPanel
{
	public static class BuffPanel
	{
		// Offline: the tracking call is dropped here.
		public static void Track(string gameToken, string playerToken, bool isExistingPlayer, Dictionary<string, string> attributes = null, object logger = null)
		{
		}
	}
}
