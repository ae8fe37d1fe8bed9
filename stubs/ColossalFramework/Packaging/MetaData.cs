// Replacement for the framework library: MetaData, the base of the descriptions kept as package assets (saves, maps, assets ...).
using System;

namespace ColossalFramework.Packaging
{
	// What lists of packaged content sort and filter by; each kind of description gives its own values.
	public abstract class MetaData
	{
		// The package asset this description was read from or saved as.
		public Package.Asset assetRef;

		public virtual DateTime getTimeStamp => DateTime.MinValue;

		public virtual string[] getTags => new string[0];

		public virtual bool getBuiltin => false;

		public virtual string getEnvironment => string.Empty;

		public virtual int getBuildableArea => 0;

		public virtual string getPopulation => null;
	}
}
