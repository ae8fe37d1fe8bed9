/*
 * Holds the metadata saved with a city: identity strings, map and scenario names, scenario
 * outcome, a per-mod override table, the game clock and version stamps. Serialize writes every
 * field in one fixed order. Deserialize reads them back in that order, skipping fields the
 * stream's version predates and filling those with defaults. Merge lays one instance over another
 * and copies only values that differ from the unset sentinels the constructor puts in place.
 * m_modOverride is guarded by a lock on the instance in all three methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;

using ICities;

[Serializable]
public class SimulationMetaData : IDataContainer
{
    public bool m_SystemMap;
    public bool m_BuiltinAsset;
    public bool m_MapThemeTemplate;

    public string m_gameInstanceIdentifier;
    public string m_environment;

    /// <summary>
    /// Three-state flags, where Undefined means unset so Merge leaves the target alone. Each is
    /// stored as one byte holding the enum's integer value.
    /// </summary>
    public MetaBool m_invertTraffic;
    public MetaBool m_disableAchievements;

    public DateTime m_currentDateTime;
    public DateTime m_startingDateTime;
    public float m_currentDayHour;

    public string m_MapName;
    public string m_ScenarioAsset;
    public string m_ScenarioName;
    /// <summary>
    /// Table from mod key to flag, read and replaced under Monitor on this instance. A null table
    /// and an empty one are both saved as a count of zero.
    /// </summary>
    public Dictionary<string, bool> m_modOverride;
    public string m_CityName;

    public bool m_scenarioWon;
    public bool m_scenarioFailed;

    public PublishedFileId m_WorkshopPublishedFileId = PublishedFileId.invalid;

    public uint m_newMapAppVersion;
    public uint m_newGameAppVersion;
    public uint m_saveAppVersion;
    public uint m_dataFormatVersion;

    public SimulationManager.UpdateMode m_updateMode;

    [NonSerialized]
    public string m_mapEditorMapPackage;

    [NonSerialized]
    public MapThemeMetaData m_MapThemeMetaData;

    /// <summary>
    /// Sets every field to the value Merge treats as unset: null strings, Undefined flags, zero
    /// ticks, hour -1 and zero map and game versions. Hour -1 fails Merge's test of zero or more.
    /// </summary>
    public SimulationMetaData()
    {
        m_gameInstanceIdentifier = null;
        m_environment = null;
        m_invertTraffic = MetaBool.Undefined;
        m_disableAchievements = MetaBool.Undefined;
        m_currentDateTime = new DateTime(0);
        m_startingDateTime = new DateTime(0);
        m_currentDayHour = -1f;
        m_MapName = null;
        m_ScenarioAsset = null;
        m_ScenarioName = null;
        m_CityName = null;
        m_scenarioWon = false;
        m_scenarioFailed = false;
        m_WorkshopPublishedFileId = PublishedFileId.invalid;
        m_newMapAppVersion = 0u;
        m_newGameAppVersion = 0u;
        m_saveAppVersion = 180610064u;
        m_dataFormatVersion = BuildConfig.SAVE_DATA_FORMAT_VERSION;
        m_updateMode = SimulationManager.UpdateMode.Undefined;
        m_MapThemeMetaData = null;
    }

    /// <summary>
    /// Overlays source onto this instance field by field. A field is copied only when the source
    /// holds something other than its unset value. For example, a source with m_currentDayHour -1
    /// and m_MapName set copies the name and keeps the current hour. A null source is ignored.
    /// m_scenarioWon, m_scenarioFailed, m_saveAppVersion and m_dataFormatVersion are never merged.
    /// </summary>
    public void Merge(SimulationMetaData source)
    {
        if (source != null)
        {
            if (!string.IsNullOrEmpty(source.m_gameInstanceIdentifier))
            {
                m_gameInstanceIdentifier = source.m_gameInstanceIdentifier;
            }
            if (!string.IsNullOrEmpty(source.m_environment))
            {
                m_environment = source.m_environment;
            }
            if (source.m_invertTraffic != MetaBool.Undefined)
            {
                m_invertTraffic = source.m_invertTraffic;
            }
            if (source.m_disableAchievements != MetaBool.Undefined)
            {
                m_disableAchievements = source.m_disableAchievements;
            }
            if (source.m_currentDateTime.Ticks != 0)
            {
                m_currentDateTime = source.m_currentDateTime;
            }
            if (source.m_startingDateTime.Ticks != 0)
            {
                m_startingDateTime = source.m_startingDateTime;
            }
            if (source.m_currentDayHour >= 0)
            {
                m_currentDayHour = source.m_currentDayHour;
            }
            if (source.m_newMapAppVersion != 0)
            {
                m_newMapAppVersion = source.m_newMapAppVersion;
            }
            if (source.m_newGameAppVersion != 0)
            {
                m_newGameAppVersion = source.m_newGameAppVersion;
            }
            if (source.m_updateMode != SimulationManager.UpdateMode.Undefined)
            {
                m_updateMode = source.m_updateMode;
            }
            if (!string.IsNullOrEmpty(source.m_MapName))
            {
                m_MapName = source.m_MapName;
            }
            if (!string.IsNullOrEmpty(source.m_ScenarioAsset))
            {
                m_ScenarioAsset = source.m_ScenarioAsset;
            }
            if (!string.IsNullOrEmpty(source.m_ScenarioName))
            {
                m_ScenarioName = source.m_ScenarioName;
            }
            if (source.m_modOverride != null)
            {
                // Retries TryEnter with the simulation's timeout until the lock is held, so this
                // waits rather than giving up. Serialize and Deserialize take the same lock around
                // the table.
                while (!Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
                {
                }
                try
                {
                    // The source's dictionary object itself is assigned, so both instances refer
                    // to the same table afterwards.
                    m_modOverride = source.m_modOverride;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            // These four fields are copied with no unset check, so a null or empty value in the
            // source overwrites this instance's value.
            m_mapEditorMapPackage = source.m_mapEditorMapPackage;
            m_MapThemeMetaData = source.m_MapThemeMetaData;
            m_CityName = source.m_CityName;
            m_WorkshopPublishedFileId = source.m_WorkshopPublishedFileId;
        }
    }

    /// <summary>
    /// Writes fields in the exact order Deserialize reads them. A change here needs the matching
    /// change there, plus a version check for older streams.
    /// </summary>
    public void Serialize(DataSerializer s)
    {
        s.WriteUniqueString(m_gameInstanceIdentifier);
        s.WriteUniqueString(m_environment);
        s.WriteUniqueString(m_ScenarioAsset);
        s.WriteUniqueString(m_ScenarioName);
        s.WriteBool(m_scenarioWon);
        s.WriteBool(m_scenarioFailed);
        s.WriteLong64(m_startingDateTime.Ticks);
        s.WriteUniqueString(m_MapName);
        while (!Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            if (m_modOverride != null)
            {
                s.WriteInt32(m_modOverride.Count);
                var enumerator = m_modOverride.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        s.WriteUniqueString(enumerator.Current.Key);
                        s.WriteBool(enumerator.Current.Value);
                    }
                }
                finally
                {
                    enumerator.Dispose();
                }
            }
            else
            {
                s.WriteInt32(0);
            }
        }
        finally
        {
            Monitor.Exit(this);
        }
        s.WriteUInt8((uint)m_invertTraffic);
        s.WriteUInt8((uint)m_disableAchievements);
        s.WriteLong64(m_currentDateTime.Ticks);
		s.WriteFloat(m_currentDayHour);
        s.WriteUInt32(m_newMapAppVersion);
        s.WriteUInt32(m_newGameAppVersion);
        // The fixed literal and the build's format constant are written, not m_saveAppVersion and
        // m_dataFormatVersion. Values loaded from an older save are therefore replaced by these on
        // the next save.
        s.WriteUInt32(180610064u);
        s.WriteUInt32(BuildConfig.SAVE_DATA_FORMAT_VERSION);
    }

    /// <summary>
    /// Reads fields in Serialize's order. Where the stream's version predates a block, nothing is
    /// read and a default is set instead, so the read position stays in step with what was written.
    /// </summary>
    public void Deserialize(DataSerializer s)
    {
        if (s.version >= 161u)
        {
            m_gameInstanceIdentifier = s.ReadUniqueString();
        }
        else
        {
            // Streams older than 161 carry no identifier, so a new random GUID string is made.
            m_gameInstanceIdentifier = Guid.NewGuid().ToString();
        }
        m_environment = s.ReadUniqueString();
        if (s.version >= 292u)
        {
            m_ScenarioAsset = s.ReadUniqueString();
        }
        else
        {
            m_ScenarioAsset = null;
        }
        if (s.version >= 290u)
        {
            m_ScenarioName = s.ReadUniqueString();
            m_scenarioWon = s.ReadBool();
            m_scenarioFailed = s.ReadBool();
        }
        else
        {
            m_ScenarioName = null;
            m_scenarioWon = false;
            m_scenarioFailed = false;
        }
        // The start time and map name are present from version 322 on, except in streams of
        // exactly version 109000.
        if ((s.version >= 322u && s.version < 109000u) || s.version >= 109001u)
        {
            m_startingDateTime = new DateTime(s.ReadLong64());
            m_MapName = s.ReadUniqueString();
        }
        else
        {
            m_startingDateTime = new DateTime(0);
            m_MapName = null;
        }
        while (!Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            if (s.version >= 298u)
            {
                int count = s.ReadInt32();
                // A count of zero gives a null table, not an empty one. Otherwise an existing
                // dictionary is cleared and refilled in place. A key repeated in the stream makes
                // Dictionary.Add throw.
                if (count == 0)
                {
                    m_modOverride = null;
                }
                else
                {
                    if (m_modOverride == null)
                    {
                        m_modOverride = new Dictionary<string, bool>();
                    }
                    else
                    {
                        m_modOverride.Clear();
                    }
                    for (int i = 0; i < count; i++)
                    {
                        string key = s.ReadUniqueString();
                        bool value = s.ReadBool();
                        m_modOverride.Add(key, value);
                    }
                }
            }
            else
            {
                m_modOverride = null;
            }
        }
        finally
        {
            Monitor.Exit(this);
        }
        m_invertTraffic = (MetaBool)s.ReadUInt8();
        if (s.version >= 192u)
        {
            m_disableAchievements = (MetaBool)s.ReadUInt8();
        }
        else
        {
            m_disableAchievements = MetaBool.Undefined;
        }
        if (s.version >= 183u)
        {
            m_currentDateTime = new DateTime(s.ReadLong64());
        }
        else
        {
            // Before version 183 no game clock was stored, so the machine's current local time is
            // used.
            m_currentDateTime = DateTime.Now;
        }
        // Runs after the current time is settled, so a start time missing from an old stream, or
        // stored as zero, falls back to the current game time.
        if (m_startingDateTime.Ticks == 0)
        {
            m_startingDateTime = m_currentDateTime;
        }
        if (s.version >= 212u)
        {
            m_currentDayHour = s.ReadFloat();
        }
        else
        {
			m_currentDayHour = 12f;
        }
        if (s.version >= 197u)
        {
            m_newMapAppVersion = s.ReadUInt32();
            m_newGameAppVersion = s.ReadUInt32();
        }
        else
        {
            // Streams before 197 get fixed fallback stamps. Streams before 191 record the stream's
            // own version as the data format.
            m_newMapAppVersion = 1000000u;
            m_newGameAppVersion = 1000000u;
        }
        if (s.version >= 191u)
        {
            m_saveAppVersion = s.ReadUInt32();
            m_dataFormatVersion = s.ReadUInt32();
        }
        else
        {
            m_saveAppVersion = 50500u;
            m_dataFormatVersion = s.version;
        }
        // Update mode is never read from the stream. Resetting it to Undefined means Merge will
        // not copy it from a freshly loaded instance.
        m_updateMode = SimulationManager.UpdateMode.Undefined;
    }

    public void AfterDeserialize(DataSerializer s)
    {
    }

    public enum MetaBool
    {
        Undefined,
        False,
        True
    }
}
