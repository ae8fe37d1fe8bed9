/*
 * Static helpers that turn integer cost and upkeep values into localized money strings, plus a set
 * of string key constants. Each format method scales its input, picks a money format from
 * Settings, formats the number with the current locale culture, and fills a localized template
 * through StringUtils.SafeFormat.
 */
using ColossalFramework;
using ColossalFramework.Globalization;

public static class LocaleFormatter
{
    /// <summary>
    /// These are plain key strings with no logic; each value is the field name in lower camel case.
    /// </summary>
    public static readonly string Title = "title";

    public static readonly string Cost = "cost";

    public static readonly string Upkeep = "upkeep";

    public static readonly string Sprite = "sprite";

    public static readonly string Text = "text";

    public static readonly string Locked = "locked";

    public static readonly string IsUpkeepVisible = "isUpkeepVisible";

    public static readonly string Speed = "speed";

    public static readonly string Info1 = "info1";

    public static readonly string Info2 = "info2";

    public static readonly string Pollution = "pollution";

    public static readonly string NoisePollution = "noisePollution";

    public static readonly string Entertainment = "entertainment";

    public static readonly string WorkplaceCount = "workplaceCount";

    public static readonly string LockedInfo = "lockedInfo";

    public static readonly string UnlockDesc = "unlockDesc";

    public static readonly string UnlockPopulationProgressText = "unlockPopulationProgressText";

    public static readonly string UnlockPopulationTarget = "unlockPopulationTarget";

    public static readonly string UnlockPopulationCurrent = "unlockPopulationCurrent";

    public static string FormatCost(int inCost, int inDistanceCost)
    {
        // Costs are scaled by 0.01, so 12345 becomes 123.45 and is shown with the no-cents format.
        // The distance cost fills the second placeholder.
        float f = ((float)inCost * 0.01f);
        float f2 = ((float)inDistanceCost * 0.01f);
        return StringUtils.SafeFormat(Locale.Get("AIINFO_CUMULATIVECOST"), f.ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo), f2.ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo));
    }

    public static string FormatPercentage(int p)
    {
        return StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), p);
    }

    public static string FormatGeneric(string localeID, params object[] p)
    {
        return StringUtils.SafeFormat(Locale.Get(localeID), p);
    }

    public static string FormatCost(int inCost, bool isDistanceBased)
    {
        float f = ((float)inCost * 0.01f);
        // The flag only chooses between the per-cell template and the plain cost template; the
        // number is formatted the same way in both.
        return StringUtils.SafeFormat(Locale.Get(isDistanceBased ? "AIINFO_COSTPERCELL" : "AIINFO_COST"), f.ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo));
    }

    public static string FormatCubicCost(float cost)
    {
        // The cost is already a float and uses the full money format, so cents are shown.
        return StringUtils.SafeFormat(Locale.Get("AIINFO_COSTPERCUBICCELL"), cost.ToString(Settings.moneyFormat, LocaleManager.cultureInfo));
    }

    public static string FormatUpkeep(int inUpkeep, int inDistanceUpkeep)
    {
        // Upkeep is scaled by 0.0016. For example, 10000 becomes 16 and is shown without cents,
        // while 5000 becomes 8 and keeps cents.
        float f = ((float)inUpkeep * 0.0016f);
        float f2 = ((float)inDistanceUpkeep * 0.0016f);
        // Both values keep their cents below 10.0.
        return StringUtils.SafeFormat(Locale.Get("AIINFO_CUMULATIVEUPKEEP"), f.ToString(((double)f >= 10.0) ? Settings.moneyFormatNoCents : Settings.moneyFormat, LocaleManager.cultureInfo), f2.ToString(((double)f2 >= 10.0) ? Settings.moneyFormatNoCents : Settings.moneyFormat, LocaleManager.cultureInfo));
    }

    public static string FormatUpkeep(int inUpkeep, bool isDistanceBased)
    {
        // A negative upkeep is shown as its absolute value; for example, -2500 becomes 4 and is
        // formatted with cents.
        float num = ((inUpkeep < 0) ? (-((float)inUpkeep * 0.0016f)) : ((float)inUpkeep * 0.0016f));
        return StringUtils.SafeFormat(Locale.Get(isDistanceBased ? "AIINFO_UPKEEPPERCELL" : "AIINFO_UPKEEP"), num.ToString(((double)num >= 10.0) ? Settings.moneyFormatNoCents : Settings.moneyFormat, LocaleManager.cultureInfo));
    }
}
