// Replacement for the framework library: CommandLine (the program's arguments, settable by the host) and BootStrapper.
using System;
using System.Linq;
using ColossalFramework.Threading;

namespace ColossalFramework
{
	public static class CommandLine
	{
		private static string[] sArguments;

		public static string[] arguments
		{
			get { return sArguments ?? (sArguments = Environment.GetCommandLineArgs().Skip(1).ToArray()); }
			set { sArguments = value; }
		}
	}

	// The framework's start: Preload binds the main thread's dispatcher, Boot sets the framework's logging.
	public static class BootStrapper
	{
		public static void Preload()
		{
			ThreadHelper.BindMainThread();
		}

		public static void Boot(InternalLogChannel channels, bool verbose)
		{
			ThreadHelper.BindMainThread();
			CODebugBase<InternalLogChannel>.EnableChannels(channels);
			CODebugBase<InternalLogChannel>.verbose = verbose;
			CODebugBase<InternalLogChannel>.Log(InternalLogChannel.System, "Framework booted, log channels " + channels);
		}
	}
}
