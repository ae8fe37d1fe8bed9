// Replacement for the framework library: PackageManager, the packages found in the data folders and those made at run time.
using System;
using System.Collections.Generic;
using System.IO;
using ColossalFramework.IO;
using ColossalFramework.Threading;

namespace ColossalFramework.Packaging
{
	// Package files (packageExtension) under the game's content folder and the data root (but its staging areas)
	// are found on first use
	// (and again by Update/Refresh); packages made at run time register themselves. Events can be held back
	// with DisableEvents and are raised again on EnabledEvents if something changed meanwhile.
	public static class PackageManager
	{
		public delegate void PackagesChangedHandler();

		public delegate void AssetStateChangedHandler();

		public const string packageExtension = ".cpk";

		public static string assetStateSettingsFile;

		public static bool noWorkshop;

		public static event PackagesChangedHandler eventPackagesChanged;

		public static event AssetStateChangedHandler eventAssetStateChanged;

		private static readonly List<Package> sPackages = new List<Package>();

		private static bool sScanned;

		private static int sEventsDisabled;

		private static bool sPackagesChangedPending;

		private static bool sAssetStateChangedPending;

		public static IEnumerable<Package> allPackages
		{
			get
			{
				EnsureScanned();
				lock (sPackages)
				{
					return sPackages.ToArray();
				}
			}
		}

		private static void EnsureScanned()
		{
			if (!sScanned)
			{
				sScanned = true;
				Scan(DataLocation.gameContentPath);
				Scan(DataLocation.localApplicationData);
			}
		}

		private static void Scan(string folder)
		{
			if (!Directory.Exists(folder))
			{
				return;
			}
			foreach (string path in Directory.GetFiles(folder, "*" + packageExtension))
			{
				Load(path);
			}
			foreach (string sub in Directory.GetDirectories(folder))
			{
				if (!Path.GetFileName(sub).EndsWith("StagingArea", StringComparison.Ordinal))
				{
					Scan(sub);
				}
			}
		}

		private static Package Load(string path)
		{
			try
			{
				Package package = Package.Open(path);
				lock (sPackages)
				{
					sPackages.RemoveAll(p => p.packagePath == package.packagePath);
					sPackages.Add(package);
				}
				return package;
			}
			catch (Exception ex)
			{
				CODebugBase<InternalLogChannel>.Warn(InternalLogChannel.Packaging, "Package '" + path + "' not loaded: " + ex.Message);
				return null;
			}
		}

		internal static void Add(Package package)
		{
			lock (sPackages)
			{
				if (!sPackages.Contains(package))
				{
					if (package.packagePath != null)
					{
						sPackages.RemoveAll(p => p.packagePath == package.packagePath);
					}
					sPackages.Add(package);
				}
			}
		}

		public static void Remove(Package package, bool raiseEvent)
		{
			bool removed;
			lock (sPackages)
			{
				removed = sPackages.Remove(package);
			}
			if (removed && raiseEvent)
			{
				ForcePackagesChanged();
			}
		}

		// Reads the package file at path again (or drops it if the file is gone).
		public static void Update(string path)
		{
			EnsureScanned();
			string full = Path.GetFullPath(path);
			if (File.Exists(full))
			{
				Load(full);
			}
			else
			{
				lock (sPackages)
				{
					sPackages.RemoveAll(p => p.packagePath == full);
				}
			}
			ForcePackagesChanged();
		}

		public static Package GetPackage(string packageName)
		{
			foreach (Package package in allPackages)
			{
				if (package.packageName == packageName)
				{
					return package;
				}
			}
			return null;
		}

		public static Package FindPackageAt(string path)
		{
			string full = Path.GetFullPath(path);
			foreach (Package package in allPackages)
			{
				if (package.packagePath == full)
				{
					return package;
				}
			}
			if (File.Exists(full))
			{
				return Load(full);
			}
			return null;
		}

		// By full name, "package.asset".
		public static Package.Asset FindAssetByName(string fullName)
		{
			if (string.IsNullOrEmpty(fullName))
			{
				return null;
			}
			foreach (Package package in allPackages)
			{
				string prefix = package.packageName + ".";
				if (fullName.StartsWith(prefix, StringComparison.Ordinal))
				{
					Package.Asset asset = package.Find(fullName.Substring(prefix.Length));
					if (asset != null)
					{
						return asset;
					}
				}
			}
			return null;
		}

		public static Package.Asset FindAssetByName(string fullName, Package.AssetType type)
		{
			if (string.IsNullOrEmpty(fullName))
			{
				return null;
			}
			foreach (Package package in allPackages)
			{
				string prefix = package.packageName + ".";
				if (fullName.StartsWith(prefix, StringComparison.Ordinal))
				{
					Package.Asset asset = package.Find(fullName.Substring(prefix.Length));
					if (asset != null && asset.type == type)
					{
						return asset;
					}
				}
			}
			return null;
		}

		public static Package.Asset[] FilterAssets(params Package.AssetType[] types)
		{
			List<Package.Asset> list = new List<Package.Asset>();
			foreach (Package package in allPackages)
			{
				list.AddRange(package.FilterAssets(types));
			}
			return list.ToArray();
		}

		// Cloud saves are kept in the Cloud folder of the data root.
		internal static string cloudPath => Path.Combine(DataLocation.localApplicationData, "Cloud");

		public static bool IsCloudPath(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}
			string root = Path.GetFullPath(cloudPath) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
		}

		// A cloud package's name in the cloud: its path below the Cloud folder.
		public static string GetCloudPath(string path)
		{
			return Path.GetRelativePath(cloudPath, Path.GetFullPath(path)).Replace(Path.DirectorySeparatorChar, '/');
		}

		public static void DisableEvents()
		{
			sEventsDisabled++;
		}

		public static void EnabledEvents()
		{
			if (sEventsDisabled > 0)
			{
				sEventsDisabled--;
			}
			if (sEventsDisabled == 0)
			{
				if (sPackagesChangedPending)
				{
					ForcePackagesChanged();
				}
				if (sAssetStateChangedPending)
				{
					ForceAssetStateChanged();
				}
			}
		}

		// A package saved on a worker thread is told on the main thread, where the listeners refresh the UI.
		internal static void PackagesChangedOnMainThread()
		{
			if (Dispatcher.currentSafe == ThreadHelper.dispatcher)
			{
				ForcePackagesChanged();
			}
			else
			{
				ThreadHelper.dispatcher.Dispatch(ForcePackagesChanged);
			}
		}

		public static void ForcePackagesChanged()
		{
			if (sEventsDisabled > 0)
			{
				sPackagesChangedPending = true;
				return;
			}
			sPackagesChangedPending = false;
			eventPackagesChanged?.Invoke();
		}

		public static void ForceAssetStateChanged()
		{
			if (sEventsDisabled > 0)
			{
				sAssetStateChangedPending = true;
				return;
			}
			sAssetStateChangedPending = false;
			eventAssetStateChanged?.Invoke();
		}
	}
}
