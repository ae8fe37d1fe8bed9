// Replacement for the framework library: AutoProfile (times a block and logs it when verbose) and Clipboard.
using System;
using System.Diagnostics;
using UnityEngine;

namespace ColossalFramework
{
	// using (AutoProfile.Start("name")) { ... }: the block's time goes to the verbose framework log.
	public struct AutoProfile : IDisposable
	{
		private readonly string m_Name;

		private readonly Stopwatch m_Watch;

		private AutoProfile(string name)
		{
			m_Name = name;
			m_Watch = Stopwatch.StartNew();
		}

		public static AutoProfile Start(string name)
		{
			return new AutoProfile(name);
		}

		public void Dispose()
		{
			if (m_Watch != null)
			{
				m_Watch.Stop();
				CODebugBase<InternalLogChannel>.VerboseLog(InternalLogChannel.System, m_Name + " took " + m_Watch.Elapsed.TotalMilliseconds.ToString("0.###") + " ms");
			}
		}
	}

	// The system copy buffer, as the engine keeps it.
	public static class Clipboard
	{
		public static string text
		{
			get { return GUIUtility.systemCopyBuffer; }
			set { GUIUtility.systemCopyBuffer = value; }
		}
	}
}
