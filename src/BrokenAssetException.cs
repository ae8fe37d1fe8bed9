using System;

// Reports, after loading, the assets that failed to load.
public class BrokenAssetException : Exception
{
	public BrokenAssetException(string message) : base(message)
	{
	}
}
