// Stand-in for the Unity engine: Debug logging to the console (stdout), raising Application's log events.
using System;

namespace UnityEngine
{
	public enum LogType
	{
		Error,
		Assert,
		Warning,
		Log,
		Exception
	}

	public class UnityException : Exception
	{
		public UnityException()
		{
		}
		public UnityException(string message) : base(message)
		{
		}
		public UnityException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public static class Debug
	{
		private static readonly object s_lock = new object();

		/// <summary>
		/// Fixed at false here; Unity reports true in the editor and in development builds.
		/// </summary>
		public static bool isDebugBuild { get { return false; } }

		public static void Log(object message) { Write(LogType.Log, message); }
		/// <summary>
		/// The context argument is ignored here; in Unity it only ties the message to an object in
		/// the editor's console.
		/// </summary>
		public static void Log(object message, Object context) { Write(LogType.Log, message); }
		public static void LogWarning(object message) { Write(LogType.Warning, message); }
		public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
		public static void LogError(object message) { Write(LogType.Error, message); }
		public static void LogError(object message, Object context) { Write(LogType.Error, message); }
		public static void LogException(Exception exception) { LogException(exception, null); }
		public static void LogException(Exception exception, Object context)
		{
			if (exception == null)
				return;
			string condition = exception.GetType().Name + ": " + exception.Message;
			lock (s_lock)
				Console.WriteLine(exception.ToString());
			Application.RaiseLog(condition, exception.StackTrace ?? string.Empty, LogType.Exception);
		}

		private static void Write(LogType type, object message)
		{
			string text = message == null ? "Null" : message.ToString();
			string prefix = type == LogType.Warning ? "Warning: " : type == LogType.Error ? "Error: " : string.Empty;
			lock (s_lock)
				Console.WriteLine(prefix + text);
			string stackTrace = type == LogType.Log ? string.Empty : new System.Diagnostics.StackTrace(2, false).ToString();
			Application.RaiseLog(text, stackTrace, type);
		}
	}
}
