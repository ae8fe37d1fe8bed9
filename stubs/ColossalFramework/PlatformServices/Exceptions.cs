// Stand-in for the platform service's exceptions: workshop uploads, staging of upload files, and cloud storage.
using System;

namespace ColossalFramework.PlatformServices
{
	public class WorkshopException : Exception
	{
		public WorkshopException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class StagingException : Exception
	{
		public StagingException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class PlatformServiceIOException : Exception
	{
		public PlatformServiceIOException(string message) : base(message)
		{
		}
	}
}
