// Replacement for the framework library: CODebugBase<T> log channels (to the engine's Debug) and the framework's own InternalLogChannel.
using System;
using UnityEngine;

namespace ColossalFramework
{
	[Flags]
	public enum InternalLogChannel
	{
		None = 0,
		System = 1,
		Serialization = 2,
		Packaging = 4,
		Plugins = 8,
		Locale = 16,
		Threading = 32,
		Settings = 64,
		Importers = 128,
		Editor = 32768
	}

	// Messages of a channel are written when the channel's bit is in the enabled mask (all, until EnableChannels);
	// errors are always written; VerboseLog only when verbose is set.
	public class CODebugBase<T> where T : struct, Enum
	{
		private static long sEnabled = -1L;

		public static bool verbose;

		public static void EnableChannels(T channels)
		{
			sEnabled = Convert.ToInt64(channels);
		}

		public static bool IsChannelEnabled(T channel)
		{
			return (sEnabled & Convert.ToInt64(channel)) != 0;
		}

		public static void Log(T channel, string message)
		{
			Log(channel, message, null);
		}

		public static void Log(T channel, string message, UnityEngine.Object context)
		{
			if (IsChannelEnabled(channel))
			{
				Debug.Log(Format(channel, message), context);
			}
		}

		public static void VerboseLog(T channel, string message)
		{
			if (verbose && IsChannelEnabled(channel))
			{
				Debug.Log(Format(channel, message));
			}
		}

		public static void Warn(T channel, string message)
		{
			Warn(channel, message, null);
		}

		public static void Warn(T channel, string message, UnityEngine.Object context)
		{
			if (IsChannelEnabled(channel))
			{
				Debug.LogWarning(Format(channel, message), context);
			}
		}

		public static void Error(T channel, string message)
		{
			Error(channel, message, null);
		}

		public static void Error(T channel, string message, UnityEngine.Object context)
		{
			Debug.LogError(Format(channel, message), context);
		}

		private static string Format(T channel, string message)
		{
			return "[" + channel + "] " + message;
		}
	}
}
