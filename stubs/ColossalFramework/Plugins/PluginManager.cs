// Replacement for the framework library: PluginManager and PluginInfo (mod assemblies loaded from the mods folders), ModException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;
using UnityEngine;

namespace ColossalFramework.Plugins
{
	public class ModException : Exception
	{
		public ModException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	// Each sub-folder of the mods folders is one mod: built-in mods under <gameContentPath>/Mods, the player's
	// under DataLocation.modsPath. Its assemblies are loaded and the types implementing userModType (and
	// cameraScriptType) are its entry points. Whether a mod is on is kept in assetStateSettingsFile
	// (built-in mods start on, the player's off); a save may override it (overrideState).
	public class PluginManager : Singleton<PluginManager>
	{
		public enum MessageType
		{
			Error,
			Warning,
			Message
		}

		public enum OverrideState
		{
			Unchanged,
			Enabled,
			Disabled
		}

		public delegate void PluginsChangedHandler();

		public delegate void AddMessageHandler(MessageType type, string message);

		public class PluginInfo
		{
			private readonly List<Assembly> m_Assemblies = new List<Assembly>();

			private readonly Dictionary<Type, object> m_Instances = new Dictionary<Type, object>();

			public PluginInfo(string path, bool builtin, PublishedFileId id)
			{
				modPath = path;
				isBuiltin = builtin;
				publishedFileID = id;
			}

			public string modPath { get; }

			public bool isBuiltin { get; }

			public PublishedFileId publishedFileID { get; }

			public string name => Path.GetFileName(modPath);

			public OverrideState overrideState { get; set; }

			internal List<Assembly> assemblies => m_Assemblies;

			public int assemblyCount => m_Assemblies.Count;

			public bool isCameraScript => cameraScriptType != null && FindTypes(cameraScriptType).Any();

			private string settingName => (isBuiltin ? "Builtin/" : "User/") + name + ".enabled";

			// The saved choice, unless a save overrides it.
			public bool isEnabled
			{
				get
				{
					if (overrideState != OverrideState.Unchanged)
					{
						return overrideState == OverrideState.Enabled;
					}
					return isEnabledNoOverride;
				}
				set
				{
					SavedBool saved = new SavedBool(settingName, assetStateSettingsFile, isBuiltin);
					if (saved.value != value)
					{
						saved.value = value;
						PluginManager.instance.RaisePluginsStateChanged();
					}
				}
			}

			public bool isEnabledNoOverride => new SavedBool(settingName, assetStateSettingsFile, isBuiltin).value;

			internal IEnumerable<Type> FindTypes(Type wanted)
			{
				foreach (Assembly assembly in m_Assemblies)
				{
					Type[] types;
					try
					{
						types = assembly.GetTypes();
					}
					catch (ReflectionTypeLoadException ex)
					{
						types = ex.Types.Where(t => t != null).ToArray();
					}
					foreach (Type type in types)
					{
						if (wanted.IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface && type.GetConstructor(Type.EmptyTypes) != null)
						{
							yield return type;
						}
					}
				}
			}

			// One instance per type, made on first use.
			private object Instance(Type type)
			{
				if (!m_Instances.TryGetValue(type, out object instance))
				{
					instance = Activator.CreateInstance(type);
					m_Instances.Add(type, instance);
				}
				return instance;
			}

			public T[] GetInstances<T>() where T : class
			{
				return FindTypes(typeof(T)).Select(t => Instance(t) as T).Where(i => i != null).ToArray();
			}

			public override string ToString()
			{
				return name;
			}
		}

		public static Type userModType;

		public static Type cameraScriptType;

		public static string assetStateSettingsFile;

		public static bool noWorkshop;

		public static event AddMessageHandler eventLogMessage;

		private static string[] sAdditionalAssemblies = new string[0];

		private static int sEventsDisabled;

		private static bool sChangedPending;

		private static bool sStateChangedPending;

		private readonly List<PluginInfo> m_Plugins = new List<PluginInfo>();

		public event PluginsChangedHandler eventPluginsChanged;

		public event PluginsChangedHandler eventPluginsStateChanged;

		public static string builtinModsPath => Path.Combine(DataLocation.gameContentPath, "Mods");

		public int modCount => m_Plugins.Count;

		public int enabledModCount => m_Plugins.Count(p => p.isEnabled);

		public int enabledModCountNoOverride => m_Plugins.Count(p => p.isEnabledNoOverride);

		// The assemblies that mod sources would be compiled against.
		public static void SetAdditionalAssemblies(string[] paths)
		{
			sAdditionalAssemblies = paths ?? new string[0];
		}

		// Mods are loaded as built assemblies; a mod folder holding only sources is reported and skipped.
		public static void CompileScripts()
		{
			// In the framework's PluginManager, source-only mod folders are compiled against the
			// additional assemblies. This stub does not compile them; it only warns.
			foreach (string folder in ModFolders())
			{
				if (Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).Length == 0 && Directory.GetFiles(folder, "*.cs", SearchOption.AllDirectories).Length > 0)
				{
					LogMessage(MessageType.Warning, "Mod '" + Path.GetFileName(folder) + "' has only sources; compiling them against " + sAdditionalAssemblies.Length + " assemblies is not available, so it is skipped");
				}
			}
		}

		private static IEnumerable<string> ModFolders()
		{
			foreach (string root in new string[] { builtinModsPath, DataLocation.modsPath })
			{
				if (Directory.Exists(root))
				{
					foreach (string folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
					{
						yield return folder;
					}
				}
			}
		}

		private static void LogMessage(MessageType type, string message)
		{
			if (type == MessageType.Error)
			{
				CODebugBase<InternalLogChannel>.Error(InternalLogChannel.Plugins, message);
			}
			else
			{
				CODebugBase<InternalLogChannel>.Log(InternalLogChannel.Plugins, message);
			}
			eventLogMessage?.Invoke(type, message);
		}

		// Finds the mods and loads their assemblies, replacing what was loaded before.
		public void LoadPlugins()
		{
			m_Plugins.Clear();
			string builtinRoot = Path.GetFullPath(builtinModsPath);
			foreach (string folder in ModFolders())
			{
				bool builtin = Path.GetFullPath(folder).StartsWith(builtinRoot, StringComparison.Ordinal);
				// Every mod found here gets PublishedFileId.invalid, and only the built-in and
				// local mods folders are searched, so subscribed workshop items are never loaded.
				// The framework's PluginManager also loads subscribed workshop mods and sets their
				// ids.
				PluginInfo info = new PluginInfo(folder, builtin, PublishedFileId.invalid);
				foreach (string dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
				{
					try
					{
						info.assemblies.Add(Assembly.LoadFrom(dll));
					}
					catch (Exception ex)
					{
						LogMessage(MessageType.Error, "Assembly " + dll + " of mod '" + info.name + "' not loaded: " + ex.Message);
					}
				}
				if (info.assemblyCount == 0)
				{
					continue;
				}
				if (userModType != null && !info.FindTypes(userModType).Any() && !info.isCameraScript)
				{
					LogMessage(MessageType.Warning, "Mod '" + info.name + "' has no " + userModType.Name + " implementation");
				}
				m_Plugins.Add(info);
				LogMessage(MessageType.Message, "Mod '" + info.name + "' loaded (" + info.assemblyCount + " assemblies)");
			}
			RaisePluginsChanged();
		}

		public PluginInfo[] GetPluginsInfo()
		{
			return m_Plugins.ToArray();
		}

		public PluginInfo[] GetCameraPluginInfos()
		{
			return m_Plugins.Where(p => p.isCameraScript).ToArray();
		}

		public PluginInfo FindPluginInfo(Assembly assembly)
		{
			return m_Plugins.FirstOrDefault(p => p.assemblies.Contains(assembly));
		}

		// The instances of T from the enabled mods, in the mods' order.
		public List<T> GetImplementations<T>() where T : class
		{
			List<T> list = new List<T>();
			foreach (PluginInfo info in m_Plugins)
			{
				if (info.isEnabled)
				{
					list.AddRange(info.GetInstances<T>());
				}
			}
			return list;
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
			if (sEventsDisabled == 0 && exists)
			{
				if (sChangedPending)
				{
					instance.RaisePluginsChanged();
				}
				if (sStateChangedPending)
				{
					instance.RaisePluginsStateChanged();
				}
			}
		}

		public void ForcePluginsChanged()
		{
			RaisePluginsChanged();
		}

		private void RaisePluginsChanged()
		{
			if (sEventsDisabled > 0)
			{
				sChangedPending = true;
				return;
			}
			sChangedPending = false;
			eventPluginsChanged?.Invoke();
		}

		internal void RaisePluginsStateChanged()
		{
			if (sEventsDisabled > 0)
			{
				sStateChangedPending = true;
				return;
			}
			sStateChangedPending = false;
			eventPluginsStateChanged?.Invoke();
		}
	}
}
