/*
 * Builds fixed tables that pair localization keys and hands back the one that fits the platform
 * the game is running on. A static constructor fills three static arrays of
 * LocaleManager.SubstitutionSetting rows. Each row pairs a source Locale.Key with a target
 * Locale.Key. The GetKey overloads act as small factories that set only the Key fields passed to
 * them, so each row reads as a short source/target pair. SubstitutionRules compares
 * PlatformService.platformType against Rail, QQGame and Origin and returns the matching array, or
 * null for any other platform. The tables are built once, before any static member is used, and
 * every caller shares them from then on.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
/// <summary>
/// A static class with no instance state beyond the three tables. SubstitutionRules is its only
/// public member, so the GetKey helpers and the table fields are reached only through it or through
/// the static constructor.
/// </summary>
public static class LocaleSubstitution
{
    /// <summary>
    /// Rule table returned on the Rail platform. Every source identifier in it ends in _TGP, and
    /// its target is the same identifier without the suffix, for example WORKSHOP_WORKSHOP_TGP
    /// paired with WORKSHOP_WORKSHOP. It is assigned only in the static constructor.
    /// </summary>
    static ColossalFramework.Globalization.LocaleManager.SubstitutionSetting[] tgpSubstitution;
    /// <summary>
    /// Rule table returned on QQGame. It has the same rows in the same order as tgpSubstitution,
    /// with each _TGP suffix replaced by _QQ. A row added to one of these two tables has to be
    /// copied into the other by hand to keep them matching.
    /// </summary>
    static ColossalFramework.Globalization.LocaleManager.SubstitutionSetting[] qqSubstitution;
    /// <summary>
    /// Rule table returned on Origin, and shorter than the other two. Its loading-tip rows take
    /// index 6 of the plain identifier as the source instead of a suffixed identifier. Beyond
    /// those, it carries only the achievements, disclaimer and CONTENT_BUY rows.
    /// </summary>
    static ColossalFramework.Globalization.LocaleManager.SubstitutionSetting[] originSubstitution;

    /// <summary>
    /// Builds a key from an identifier alone, without setting m_Key or m_Index. Rows use it when
    /// the whole identifier is what gets paired, such as CONTENT_VIEW_TGP with CONTENT_VIEW.
    /// </summary>
    static ColossalFramework.Globalization.Locale.Key GetKey(string id)
    {
        // Each call yields a fresh key value, so rows never share a key even when they name the
        // same identifier, as the CONTENT_BUY targets do.
        return new ColossalFramework.Globalization.Locale.Key
        {
            m_Identifier = id
        };
    }

    /// <summary>
    /// Identifier plus sub-key. For example, GetKey("CONTENT_BUY_TGP", "DeluxeDLC") gives
    /// m_Identifier CONTENT_BUY_TGP and m_Key DeluxeDLC. Targets such as
    /// CONTENT_CONFIRM_WORKSHOPDELETE use it with the sub-key Message.
    /// </summary>
    static ColossalFramework.Globalization.Locale.Key GetKey(string id, string key)
    {
        // m_Index is not set here, so a row built with this overload carries a sub-key and no
        // index.
        return new ColossalFramework.Globalization.Locale.Key
        {
            m_Identifier = id,
            m_Key = key
        };
    }

    /// <summary>
    /// Identifier plus index. The loading-tip rows use it so that a target names a numbered entry,
    /// LOADING_TIP_TITLE at index 7. In the Origin table the source uses it too, with the same
    /// identifier at index 6.
    /// </summary>
    static ColossalFramework.Globalization.Locale.Key GetKey(string id, int index)
    {
        // m_Key is not set, so a key built here is told apart from its neighbours only by
        // identifier and index.
        return new ColossalFramework.Globalization.Locale.Key
        {
            m_Identifier = id,
            m_Index = index
        };
    }

    /// <summary>
    /// Fills identifier, sub-key and index together, for a key that needs both a sub-key and a
    /// position.
    /// </summary>
    static ColossalFramework.Globalization.Locale.Key GetKey(string id, string key, int index)
    {
        // Same initializer shape as the other overloads, with all three Key fields assigned.
        return new ColossalFramework.Globalization.Locale.Key
        {
            m_Identifier = id,
            m_Key = key,
            m_Index = index
        };
    }

	/// <summary>
	/// Returns the rule table for the running platform by comparing PlatformService.platformType
	/// with three enum members in turn. The array handed back is the static field itself, not a
	/// copy. Every caller therefore receives the same instance, and a change one caller makes to
	/// its elements is seen by all later callers.
	/// </summary>
	public static ColossalFramework.Globalization.LocaleManager.SubstitutionSetting[] SubstitutionRules(string codeString)
	{
        // platformType holds a single value and the three checks test different enum members, so
        // at most one of them can match. Reordering them would not change the result.
        if (PlatformService.platformType == PlatformType.Rail)
        {
            // The field is assigned only in the static constructor, so this returns the same array
            // on every call. That constructor has always finished before this line can run.
            return tgpSubstitution;
        }

        // QQGame gets the _QQ table, whose rows line up one for one with the Rail table and
        // resolve to the same targets.
        if (PlatformService.platformType == PlatformType.QQGame)
        {
            // The same sharing applies here: the caller receives the static array itself, not a
            // copy.
            return qqSubstitution;
        }

        // Origin is checked last, but that order has no effect because the checks cannot overlap.
        if (PlatformService.platformType == PlatformType.Origin)
        {
            // Returns the shorter Origin table. Its disclaimer rows hold a sub-key captured when
            // the type was initialized.
            return originSubstitution;
        }

        // Any other platform falls through to null rather than an empty array. A caller that
        // iterates the result has to test for null before looping.
        return null;
    }

    /// <summary>
    /// C# runs this static constructor once, before the first access to any static member of the
    /// class, so SubstitutionRules can never see the fields still unassigned. Everything it reads
    /// from elsewhere, such as Settings.agreedModsDisclaimer in the Origin table, is read at that
    /// moment and stays fixed in the keys for the rest of the process. If anything in it throws,
    /// the type fails to initialize, and every later call into it throws
    /// TypeInitializationException.
    /// </summary>
    static LocaleSubstitution()
    {
        // Holds 49 rows, source first and target second, as the column header marks. The first two
        // map unindexed _TGP identifiers to index 7 of the loading-tip identifiers. The next 26
        // pair whole identifiers, with some targets carrying a sub-key such as Message or
        // agreedModsDisclaimer. The last 21 pair CONTENT_BUY_TGP with CONTENT_BUY under the same
        // sub-key on both sides, for example (CONTENT_BUY_TGP, ParksDLC) with (CONTENT_BUY,
        // ParksDLC).
        tgpSubstitution = new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting[]
        {
//          source                                                  target
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("LOADING_TIP_TITLE_TGP"),          target = GetKey("LOADING_TIP_TITLE", 7)},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("LOADING_TIP_TEXT_TGP"),           target = GetKey("LOADING_TIP_TEXT", 7)},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_WORKSHOP_TGP"),           target = GetKey("WORKSHOP_WORKSHOP")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_ACHIEVEMENTS_TGP"), target = GetKey("CONTENTMANAGER_ACHIEVEMENTS")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHMOD_TGP"),        target = GetKey("WORKSHOP_PUBLISHMOD")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHSAVE_TGP"),        target = GetKey("WORKSHOP_PUBLISHSAVE")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHMAP_TGP"),         target = GetKey("WORKSHOP_PUBLISHMAP")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHASSET_TGP"),        target = GetKey("WORKSHOP_PUBLISHASSET")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_STEAMWORKSHOP_TGP"),target = GetKey("CONTENTMANAGER_STEAMWORKSHOP")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("SAVEMAP_USECLOUD_TGP"),            target = GetKey("SAVEMAP_USECLOUD")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("SAVEGAME_CLOUDUNSUPPORTED_TGP"),   target = GetKey("SAVEGAME_CLOUDUNSUPPORTED")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_CONFIRM_WORKSHOPDELETE_TGP"), target = GetKey("CONTENT_CONFIRM_WORKSHOPDELETE", "Message")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_MAPPUBLISHED_UPDATE_TGP"),    target = GetKey("CONTENT_MAPPUBLISHED_UPDATE")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_MAPPUBLISHED_TGP"),        target = GetKey("CONTENT_MAPPUBLISHED")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_VIEW_TGP"),                target = GetKey("CONTENT_VIEW")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_TITLE_TGP"),              target = GetKey("WORKSHOP_TITLE")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_DESC_TGP"),               target = GetKey("WORKSHOP_DESC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_USINGCLOUD_TGP"),   target = GetKey("CONTENTMANAGER_USINGCLOUD")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_AD_BUY_TGP"),              target = GetKey("CONTENT_AD_BUY")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("LOADPANEL_ACHSTATUS_WORKSHOP_TGP"),target = GetKey("LOADPANEL_ACHSTATUS_WORKSHOP")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONFIRM_UNSUBSCRIBEALL_TGP"),      target = GetKey("CONFIRM_UNSUBSCRIBEALL", "Message")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_SUBS_TGP"),          target = GetKey("CONTENTMANAGER_SUBS")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHSTYLE_TGP"),        target = GetKey("WORKSHOP_PUBLISHSTYLE")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("DISCLAIMER_MESSAGE_TGP"),           target = GetKey("DISCLAIMER_MESSAGE", "agreedModsDisclaimer")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_SF_BUY_TGP"),              target = GetKey("CONTENT_SF_BUY")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("NEWMAP_UNPUBLISHED_THEME_TGP"),    target = GetKey("NEWMAP_UNPUBLISHED_THEME", "Message")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_ND_BUY_TGP"),              target = GetKey("CONTENT_ND_BUY")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("NEWSFEED_ERROR_TGP"),              target = GetKey("NEWSFEED_ERROR")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "DeluxeDLC"),    target = GetKey("CONTENT_BUY", "DeluxeDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "AfterDarkDLC"), target = GetKey("CONTENT_BUY", "AfterDarkDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "SnowFallDLC"),  target = GetKey("CONTENT_BUY", "SnowFallDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "NaturalDisastersDLC"), target = GetKey("CONTENT_BUY", "NaturalDisastersDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "InMotionDLC"), target = GetKey("CONTENT_BUY", "InMotionDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "GreenCitiesDLC"), target = GetKey("CONTENT_BUY", "GreenCitiesDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "Football"),     target = GetKey("CONTENT_BUY", "Football")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "Football2345"),target = GetKey("CONTENT_BUY", "Football2345")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "RadioStation1"),target = GetKey("CONTENT_BUY", "RadioStation1")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "OrientalBuildings"),target = GetKey("CONTENT_BUY", "OrientalBuildings")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "RadioStation2"), target = GetKey("CONTENT_BUY", "RadioStation2")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "MusicFestival"),target = GetKey("CONTENT_BUY", "MusicFestival")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "ModderPack1"),  target = GetKey("CONTENT_BUY", "ModderPack1")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "ModderPack2"),  target = GetKey("CONTENT_BUY", "ModderPack2")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "ModderPack3"),  target = GetKey("CONTENT_BUY", "ModderPack3")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "Christmas"),    target = GetKey("CONTENT_BUY", "Christmas")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "RadioStation3"),target = GetKey("CONTENT_BUY", "RadioStation3")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "ParksDLC"),     target = GetKey("CONTENT_BUY", "ParksDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "RadioStation4"),target = GetKey("CONTENT_BUY", "RadioStation4")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "IndustryDLC"),  target = GetKey("CONTENT_BUY", "IndustryDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_TGP", "RadioStation5"),target = GetKey("CONTENT_BUY", "RadioStation5")},
        };

        // Built in the same shape as the Rail table: 49 rows in matching order. Each source equals
        // its Rail counterpart except for the _QQ suffix, and every target is unchanged, so both
        // platforms land on the same target keys. For example, (CONTENT_BUY_QQ, IndustryDLC) pairs
        // with (CONTENT_BUY, IndustryDLC), just as (CONTENT_BUY_TGP, IndustryDLC) does in the Rail
        // table.
        qqSubstitution = new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting[]
        {
//          source                                                  target
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("LOADING_TIP_TITLE_QQ"),          target = GetKey("LOADING_TIP_TITLE", 7)},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("LOADING_TIP_TEXT_QQ"),           target = GetKey("LOADING_TIP_TEXT", 7)},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_WORKSHOP_QQ"),           target = GetKey("WORKSHOP_WORKSHOP")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_ACHIEVEMENTS_QQ"), target = GetKey("CONTENTMANAGER_ACHIEVEMENTS")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHMOD_QQ"),        target = GetKey("WORKSHOP_PUBLISHMOD")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHSAVE_QQ"),        target = GetKey("WORKSHOP_PUBLISHSAVE")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHMAP_QQ"),         target = GetKey("WORKSHOP_PUBLISHMAP")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHASSET_QQ"),        target = GetKey("WORKSHOP_PUBLISHASSET")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_STEAMWORKSHOP_QQ"),target = GetKey("CONTENTMANAGER_STEAMWORKSHOP")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("SAVEMAP_USECLOUD_QQ"),            target = GetKey("SAVEMAP_USECLOUD")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("SAVEGAME_CLOUDUNSUPPORTED_QQ"),   target = GetKey("SAVEGAME_CLOUDUNSUPPORTED")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_CONFIRM_WORKSHOPDELETE_QQ"), target = GetKey("CONTENT_CONFIRM_WORKSHOPDELETE", "Message")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_MAPPUBLISHED_UPDATE_QQ"),    target = GetKey("CONTENT_MAPPUBLISHED_UPDATE")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_MAPPUBLISHED_QQ"),        target = GetKey("CONTENT_MAPPUBLISHED")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_VIEW_QQ"),                target = GetKey("CONTENT_VIEW")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_TITLE_QQ"),              target = GetKey("WORKSHOP_TITLE")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_DESC_QQ"),               target = GetKey("WORKSHOP_DESC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_USINGCLOUD_QQ"),   target = GetKey("CONTENTMANAGER_USINGCLOUD")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_AD_BUY_QQ"),              target = GetKey("CONTENT_AD_BUY")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("LOADPANEL_ACHSTATUS_WORKSHOP_QQ"),target = GetKey("LOADPANEL_ACHSTATUS_WORKSHOP")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONFIRM_UNSUBSCRIBEALL_QQ"),      target = GetKey("CONFIRM_UNSUBSCRIBEALL", "Message")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_SUBS_QQ"),          target = GetKey("CONTENTMANAGER_SUBS")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("WORKSHOP_PUBLISHSTYLE_QQ"),        target = GetKey("WORKSHOP_PUBLISHSTYLE")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("DISCLAIMER_MESSAGE_QQ"),           target = GetKey("DISCLAIMER_MESSAGE", "agreedModsDisclaimer")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_SF_BUY_QQ"),              target = GetKey("CONTENT_SF_BUY")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("NEWMAP_UNPUBLISHED_THEME_QQ"),    target = GetKey("NEWMAP_UNPUBLISHED_THEME", "Message")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_ND_BUY_QQ"),              target = GetKey("CONTENT_ND_BUY")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("NEWSFEED_ERROR_QQ"),              target = GetKey("NEWSFEED_ERROR")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "DeluxeDLC"),    target = GetKey("CONTENT_BUY", "DeluxeDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "AfterDarkDLC"), target = GetKey("CONTENT_BUY", "AfterDarkDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "SnowFallDLC"),  target = GetKey("CONTENT_BUY", "SnowFallDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "NaturalDisastersDLC"), target = GetKey("CONTENT_BUY", "NaturalDisastersDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "InMotionDLC"), target = GetKey("CONTENT_BUY", "InMotionDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "GreenCitiesDLC"), target = GetKey("CONTENT_BUY", "GreenCitiesDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "Football"),     target = GetKey("CONTENT_BUY", "Football")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "Football2345"),target = GetKey("CONTENT_BUY", "Football2345")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "RadioStation1"),target = GetKey("CONTENT_BUY", "RadioStation1")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "OrientalBuildings"),target = GetKey("CONTENT_BUY", "OrientalBuildings")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "RadioStation2"), target = GetKey("CONTENT_BUY", "RadioStation2")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "MusicFestival"),target = GetKey("CONTENT_BUY", "MusicFestival")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "ModderPack1"),  target = GetKey("CONTENT_BUY", "ModderPack1")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "ModderPack2"),  target = GetKey("CONTENT_BUY", "ModderPack2")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "ModderPack3"),  target = GetKey("CONTENT_BUY", "ModderPack3")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "Christmas"),    target = GetKey("CONTENT_BUY", "Christmas")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "RadioStation3"),target = GetKey("CONTENT_BUY", "RadioStation3")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "ParksDLC"),     target = GetKey("CONTENT_BUY", "ParksDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "RadioStation4"),target = GetKey("CONTENT_BUY", "RadioStation4")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "IndustryDLC"),  target = GetKey("CONTENT_BUY", "IndustryDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_QQ", "RadioStation5"),target = GetKey("CONTENT_BUY", "RadioStation5")},
        };

        // Holds 26 rows. In the two loading-tip rows, source and target share the identifier and
        // differ only in index, 6 against 7. Most of the remaining rows pair CONTENT_BUY_ORIGIN
        // with CONTENT_BUY under the same sub-key. Of the two disclaimer rows targeting
        // DISCLAIMER_MESSAGE, one uses the literal sub-key agreedModsDisclaimer. The other uses
        // the value of Settings.agreedModsDisclaimer as the sub-key on both sides, read once when
        // this constructor runs.
        originSubstitution = new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting[]
        {
//          source                                                                target
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("LOADING_TIP_TITLE", 6),                       target = GetKey("LOADING_TIP_TITLE", 7)},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("LOADING_TIP_TEXT", 6),                        target = GetKey("LOADING_TIP_TEXT", 7)},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENTMANAGER_ACHIEVEMENTS_ORIGIN"),         target = GetKey("CONTENTMANAGER_ACHIEVEMENTS")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("DISCLAIMER_MESSAGE_TGP"),                     target = GetKey("DISCLAIMER_MESSAGE", "agreedModsDisclaimer")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "DeluxeDLC"),            target = GetKey("CONTENT_BUY", "DeluxeDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "AfterDarkDLC"),         target = GetKey("CONTENT_BUY", "AfterDarkDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "SnowFallDLC"),          target = GetKey("CONTENT_BUY", "SnowFallDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "NaturalDisastersDLC"), target = GetKey("CONTENT_BUY", "NaturalDisastersDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "InMotionDLC"),          target = GetKey("CONTENT_BUY", "InMotionDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "GreenCitiesDLC"),      target = GetKey("CONTENT_BUY", "GreenCitiesDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "Football"),             target = GetKey("CONTENT_BUY", "Football")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "Football2345"),         target = GetKey("CONTENT_BUY", "Football2345")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "RadioStation1"),         target = GetKey("CONTENT_BUY", "RadioStation1")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "OrientalBuildings"),     target = GetKey("CONTENT_BUY", "OrientalBuildings")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "RadioStation2"),         target = GetKey("CONTENT_BUY", "RadioStation2")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "MusicFestival"),         target = GetKey("CONTENT_BUY", "MusicFestival")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "ModderPack1"),          target = GetKey("CONTENT_BUY", "ModderPack1")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "ModderPack2"),          target = GetKey("CONTENT_BUY", "ModderPack2")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "ModderPack3"),          target = GetKey("CONTENT_BUY", "ModderPack3")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "Christmas"),            target = GetKey("CONTENT_BUY", "Christmas")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "RadioStation3"),         target = GetKey("CONTENT_BUY", "RadioStation3")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "ParksDLC"),             target = GetKey("CONTENT_BUY", "ParksDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "RadioStation4"),         target = GetKey("CONTENT_BUY", "RadioStation4")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("DISCLAIMER_MESSAGE_ORIGIN", Settings.agreedModsDisclaimer), target = GetKey("DISCLAIMER_MESSAGE", Settings.agreedModsDisclaimer)},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "IndustryDLC"),          target = GetKey("CONTENT_BUY", "IndustryDLC")},
            new ColossalFramework.Globalization.LocaleManager.SubstitutionSetting {source = GetKey("CONTENT_BUY_ORIGIN", "RadioStation5"),         target = GetKey("CONTENT_BUY", "RadioStation5")},
        };
    }
}
