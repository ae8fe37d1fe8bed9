/*
 * Scans enabled plugins for a published file ID in a fixed deprecated list. Each match is reported
 * in the debug output panel, disabled, and passed to Act for cleanup tied to that ID. Act compares
 * against kDeprecatedIDs by index, so that array's order must match what Act expects.
 */
using System.Linq;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Plugins;
using ColossalFramework.Packaging;
using ICities;
using ColossalFramework.PlatformServices;

public static class PluginHelper
{
    static PublishedFileId[] kDeprecatedIDs = new PublishedFileId[]
    {
        new PublishedFileId(406018056ul)  // Deprecated: Film Grain
    };

    public static void ValidatePlugins()
    {
        foreach (var plugin in PluginManager.instance.GetPluginsInfo())
        {
            // Plugin is found and it is enabled
            if (plugin.isEnabled)
            {
                // Check for deprecated plugins
                for (int i = 0; i < kDeprecatedIDs.Length; ++i)
                {
                    if (plugin.publishedFileID == kDeprecatedIDs[i])
                    {
                        // The warning uses the Name of the first IUserMod instance, falling back
                        // to the plugin name when the plugin has none.
                        var pluginName = plugin.name;
                        var pluginInstances = plugin.GetInstances<IUserMod>();
                        if (pluginInstances.Length > 0)
                        {
                            pluginName = pluginInstances[0].Name;
                        }
                        DebugOutputPanel.AddMessage(PluginManager.MessageType.Warning, "[DEPRECATED MOD] The mod " + pluginName + " has been marked as redundant by the developers and has been automatically disabled. It can be re-enabled from the Content panel but is likely to conflict with new features added by the developers in the latest patch. (This message is harmless)");
                        plugin.isEnabled = false;

                        // Runs after the plugin is disabled and only for the ID that matched, so
                        // each deprecated mod gets its own follow-up.
                        Act(plugin, kDeprecatedIDs[i]);
                    }
                }
            }
        }
    }

    static void Act(PluginManager.PluginInfo info, PublishedFileId id)
    {
        if (id == kDeprecatedIDs[0])
        {
            // Reads the saved film grain amount from the game settings file, using the default if
            // absent, and overwrites it with zero, as the message below tells the player.
            SavedFloat filmGrainAmount = new SavedFloat(Settings.filmGrainAmount, Settings.gameSettingsFile, DefaultSettings.filmGrainAmount, true);
            filmGrainAmount.value = 0;
            DebugOutputPanel.AddMessage(PluginManager.MessageType.Message, "[DEPRECATED MOD] Your film grain settings has been set to zero to match the deprecated mod parameters. (This message is harmless)");
        }
    }
}
