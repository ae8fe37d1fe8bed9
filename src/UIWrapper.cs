/*
 * Turns game values into display strings and caches them: callers pass the latest value to Check
 * and read result, and each wrapper reformats only when the stored value, or for currency also the
 * culture, changes. For the population and date wrappers, a Check with the constructor's value
 * leaves result at N/A.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

public abstract class UIWrapper<T>
{
	private const string kNA = "N/A";

	protected T m_Value;

	protected string m_String;

  public string result {
    get { return m_String; }
	}

	public UIWrapper(T def)
	{
		m_Value = def;
		m_String = kNA;
	}

	public abstract void Check(T newVal);
}

public class UICurrencyWrapper : UIWrapper<long>
{
	public UICurrencyWrapper(long def) : base(def) {}

	/// <summary>
	/// Starts null, so the first Check formats even when the value equals the default once a
	/// culture is set, and a later culture switch reformats an unchanged amount.
	/// </summary>
	private System.Globalization.CultureInfo m_LastCultureInfo;

	public override void Check(long newVal)
	{
		if (m_Value != newVal || m_LastCultureInfo != LocaleManager.cultureInfo)
		{
		  m_LastCultureInfo = LocaleManager.cultureInfo;
			m_Value = newVal;
			if (m_Value == long.MaxValue)
			{
				m_String = "∞";
			}
			else
			{
				// Values are in hundredths: 123456 becomes 1234.56 before formatting.
				m_String = ((double)m_Value / 100.0).ToString(Settings.moneyFormat, LocaleManager.cultureInfo);
			}
		}
	}

	/// <summary>
	/// Works like Check but with a caller-supplied format; the format is not cached, so changing it
	/// alone does not reformat.
	/// </summary>
	public void Check(long newVal, string specialMoneyFormat)
	{
    if (m_Value != newVal || m_LastCultureInfo != LocaleManager.cultureInfo)
		{
		  m_LastCultureInfo = LocaleManager.cultureInfo;
			m_Value = newVal;
			if (m_Value == long.MaxValue)
			{
				m_String = "∞";
			}
			else
			{
				m_String = ((double)m_Value / 100.0).ToString(specialMoneyFormat, LocaleManager.cultureInfo);
			}
		}
	}
}

public class UICurrencyDeltaWrapper : UIWrapper<long>
{
	private const string kPosPrefix = "<color #006400>+";

	private const string kNegPrefix = "<color #800000>-";

	private const string kNeutralPrefix = "<color #ff4500>";

	private const string kFormat = "{1}{0}</color>";

	public UICurrencyDeltaWrapper(long def) : base(def) {}

  private System.Globalization.CultureInfo m_LastCultureInfo;

  public override void Check(long newVal)
	{
    if (m_Value != newVal || m_LastCultureInfo != LocaleManager.cultureInfo)
		{
      m_LastCultureInfo = LocaleManager.cultureInfo;
      m_Value = newVal;

			// The sign picks the prefix and the amount is shown unsigned: -2500 gives the negative
			// prefix, then 25, then the closing color tag; zero gets the neutral prefix with no
			// sign.
			string prefix = (m_Value > 0L) ? kPosPrefix : ((m_Value < 0L) ? kNegPrefix : kNeutralPrefix);
      m_String = StringUtils.SafeFormat(kFormat, Math.Abs(m_Value / 100.0).ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo), prefix);
		}
	}

	public void Check(long newVal, string specialMoneyFormat)
	{
    if (m_Value != newVal || m_LastCultureInfo != LocaleManager.cultureInfo)
		{
      m_LastCultureInfo = LocaleManager.cultureInfo;
      m_Value = newVal;

			string prefix = (m_Value > 0L) ? kPosPrefix : ((m_Value < 0L) ? kNegPrefix : kNeutralPrefix);
      m_String = StringUtils.SafeFormat(kFormat, Math.Abs(m_Value / 100.0).ToString(specialMoneyFormat, LocaleManager.cultureInfo), prefix);
		}
	}
}

public class UIPopulationWrapper : UIWrapper<uint>
{
	private const string kFormat = "{0:N0}";

	public UIPopulationWrapper(uint def) : base(def) {}

	public override void Check(uint newVal)
	{
		if (m_Value != newVal)
		{
			m_Value = newVal;
			m_String = StringUtils.SafeFormat(kFormat, m_Value);
		}
	}
}

public class UITemperaturWrapper : UIWrapper<float>
{
	private const string kFormatCelsius = "{0:0.0}°C";

	private const string kFormatFahrenheit = "{0:0.0}°F";

  private SavedInt temperatureUnit = new SavedInt(Settings.temperatureUnit, Settings.gameSettingsFile, DefaultSettings.temperatureUnit, true);

	public UITemperaturWrapper(float def) : base(def) {}

	public override void Check(float newVal)
	{
    int unit = temperatureUnit;
		if (unit == 1)
		{
			// The value is converted before comparing, so m_Value holds the displayed unit and a
			// unit switch usually counts as a change.
			newVal = newVal * 1.8f + 32f;
		}
    // Compares at one-decimal precision: 21.34 and 21.36 round to 213 and 214 and reformat, while
    // 21.31 to 21.34 does not.
    int tempValRounded = (int)Mathf.RoundToInt(m_Value * 10f);
    int newValRounded = (int)Mathf.RoundToInt(newVal * 10f);
    if (newValRounded != tempValRounded)
		{
			m_Value = newVal;
			m_String = StringUtils.SafeFormat((unit == 0) ? kFormatCelsius : kFormatFahrenheit, newVal);
		}
	}
}

public class UIDateTimeWrapper : UIWrapper<DateTime>
{
	public UIDateTimeWrapper(DateTime def) : base(def) {}

	public override void Check(DateTime newVal)
	{
		// Only the calendar date is compared, so time-of-day changes keep the cached text; the
		// slashes follow the current culture's date separator.
		if (m_Value.Year != newVal.Year || m_Value.Month != newVal.Month || m_Value.Day != newVal.Day)
		{
			m_Value = newVal;
			m_String = m_Value.Date.ToString("dd/MM/yyyy");
		}
	}
}

public class UIHappinessWrapper : UIWrapper<byte>
{
	public UIHappinessWrapper(byte def) : base(def)
	{
		// Starts as Happy, not one of the NotificationIcon-prefixed names that Check produces.
		m_String = "Happy";
	}

	public override void Check(byte newVal)
	{
		if (m_Value != newVal)
		{
			m_Value = newVal;
			m_String = ToolsModifierControl.GetHappinessString(Citizen.GetHappinessLevel(m_Value));
		}
	}
}
