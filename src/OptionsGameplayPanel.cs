/*
 * Binds the gameplay options panel's controls to persisted settings in the game settings file, and
 * pushes some changes straight into live game managers. Awake looks up the dropdowns and text
 * fields by name and hides rows for content that is not owned. It then runs
 * InitializeControlSettings and InitializeIngameSettings. Each of these copies a stored value into
 * its control and then subscribes a handler that writes back through the matching property.
 * Setters persist the value first, then update any manager singleton that currently exists, so
 * they work both from the main menu and in a loaded game. A language change runs as a coroutine
 * behind a modal wait panel.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System.Collections;
using System.Globalization;
using UnityEngine;

public class OptionsGameplayPanel : UICustomControl
{
	/// <summary>
	/// Looked up by name in Awake rather than serialized; its item index is also used to read
	/// supportedLocaleIDs in ChangeLanguage.
	/// </summary>
	private UIDropDown m_LanguagesDropdown;

	private UIDropDown m_TemperaturesDropdown;

	/// <summary>
	/// Looked up in Awake; the apply handler rewrites its text after every submission so it always
	/// shows the stored interval.
	/// </summary>
	private UITextField m_AutoSaveIntervalTextField;

	private UITextField m_EditorAutoSaveIntervalTextField;

	/// <summary>
	/// Serialized control references; the init methods skip any that are null, so the panel still
	/// works when a row is absent from the layout.
	/// </summary>
	[SerializeField]
	private UICheckBox m_EdgeScrollCheckBox;

	[SerializeField]
	private UISlider m_EdgeScrollSlider;

	[SerializeField]
	private UISlider m_MouseSensitivitySlider;

	[SerializeField]
	private UICheckBox m_InvertYCheckBox;

	[SerializeField]
	private UICheckBox m_TutorialMessageCheckBox;

	[SerializeField]
	private UICheckBox m_AutoExpandChirperCheckBox;

	[SerializeField]
	private UICheckBox m_EnableDayNightCheckBox;

	[SerializeField]
	private UISlider m_MouseLightIntensitySlider;

	[SerializeField]
	private UICheckBox m_AutoSaveCheckBox;

	[SerializeField]
	private UICheckBox m_EditorAutoSaveCheckBox;

	[SerializeField]
	private UICheckBox m_EnableWeatherCheckBox;

	[SerializeField]
	private UISlider m_RandomDisastersProbabilitySlider;

	[SerializeField]
	private UICheckBox m_RandomDisastersEnabledCheckBox;

	[SerializeField]
	private UICheckBox m_RoadNamesVisibleCheckBox;

	[SerializeField]
	private UICheckBox m_FadeAwayNotificationsCheckBox;

	[SerializeField]
	private UICheckBox m_HideParkLevelUpNotificationsCheckBox;

	[SerializeField]
	private UICheckBox m_HideIndustryLevelUpNotificationsCheckBox;

	/// <summary>
	/// Every wrapper below uses Settings.gameSettingsFile with a default from DefaultSettings;
	/// properties write through .value and read through the wrapper's implicit conversion.
	/// </summary>
	private SavedBool m_EdgeScrolling = new SavedBool(Settings.edgeScrolling, Settings.gameSettingsFile, DefaultSettings.edgeScrolling, true);

	private SavedBool m_InvertYMouse = new SavedBool(Settings.invertYMouse, Settings.gameSettingsFile, DefaultSettings.invertYMouse, true);

	private SavedFloat m_EdgeScrollSensitivity = new SavedFloat(Settings.edgeScrollSensitivity, Settings.gameSettingsFile, DefaultSettings.edgeScrollSensitivity, true);

	private SavedFloat m_MouseSensitivity = new SavedFloat(Settings.mouseSensitivity, Settings.gameSettingsFile, DefaultSettings.mouseSensitivity, true);

	private SavedFloat m_MouseLightIntensity = new SavedFloat(Settings.mouseLightIntensity, Settings.gameSettingsFile, DefaultSettings.mouseLightIntensity, true);

	private SavedString m_LocaleID = new SavedString(Settings.localeID, Settings.gameSettingsFile, DefaultSettings.localeID, true);

	private SavedBool m_TutorialMessages = new SavedBool(Settings.tutorialMessages, Settings.gameSettingsFile, DefaultSettings.tutorialMessages, true);

	private SavedBool m_AutoExpandChirper = new SavedBool(Settings.autoExpandChirper, Settings.gameSettingsFile, DefaultSettings.autoExpandChirper, true);

	private SavedBool m_EnableDayNight = new SavedBool(Settings.enableDayNight, Settings.gameSettingsFile, DefaultSettings.enableDayNight, true);

	private SavedBool m_EnableWeather = new SavedBool(Settings.enableWeather, Settings.gameSettingsFile, DefaultSettings.enableWeather, true);

	private SavedBool m_RandomDisastersEnabled = new SavedBool(Settings.randomDisastersEnabled, Settings.gameSettingsFile, DefaultSettings.randomDisastersEnabled, true);

	private SavedFloat m_RandomDisastersProbability = new SavedFloat(Settings.randomDisastersProbability, Settings.gameSettingsFile, DefaultSettings.randomDisastersProbability, true);

	private SavedBool m_RoadNamesVisible = new SavedBool(Settings.roadNamesVisible, Settings.gameSettingsFile, DefaultSettings.roadNamesVisible, true);

	private SavedBool m_FadeAwayNotifications = new SavedBool(Settings.fadeAwayNotifications, Settings.gameSettingsFile, DefaultSettings.fadeAwayNotifications, true);

	private SavedBool m_HideParkLevelUpNotifications = new SavedBool(Settings.hideParkLevelUpNotifications, Settings.gameSettingsFile, DefaultSettings.hideParkLevelUpNotifications, true);

	private SavedBool m_HideIndustryLevelUpNotifications = new SavedBool(Settings.hideIndustryLevelUpNotifications, Settings.gameSettingsFile, DefaultSettings.hideIndustryLevelUpNotifications, true);

	/// <summary>
	/// Holds the temperature dropdown's selected index as is: 0 for the first localized item
	/// (OPTIONS_TEMP_C) and 1 for the second (OPTIONS_TEMP_F).
	/// </summary>
	private SavedInt m_Temperature = new SavedInt(Settings.temperatureUnit, Settings.gameSettingsFile, DefaultSettings.temperatureUnit, true);

	private SavedBool m_AutoSave = new SavedBool(Settings.autoSave, Settings.gameSettingsFile, DefaultSettings.autoSave, true);

	/// <summary>
	/// Set only by OnApplyAutoSaveInterval, which never stores a value below 1.
	/// </summary>
	private SavedInt m_AutoSaveInterval = new SavedInt(Settings.autoSaveInterval, Settings.gameSettingsFile, DefaultSettings.autoSaveInterval, true);

	private SavedBool m_EditorAutoSave = new SavedBool(Settings.editorAutoSave, Settings.gameSettingsFile, DefaultSettings.editorAutoSave, true);

	private SavedInt m_EditorAutoSaveInterval = new SavedInt(Settings.editorAutoSaveInterval, Settings.gameSettingsFile, DefaultSettings.editorAutoSaveInterval, true);

	/// <summary>
	/// Only persists the value; no live manager is updated for edge scrolling or the other plain
	/// properties that follow.
	/// </summary>
	public bool edgeScrolling
	{
		get
		{
			return m_EdgeScrolling;
		}
		set
		{
			m_EdgeScrolling.value = value;
		}
	}

	public bool invertYMouse
	{
		get
		{
			return m_InvertYMouse;
		}
		set
		{
			m_InvertYMouse.value = value;
		}
	}

	public float mouseSensitivity
	{
		get
		{
			return m_MouseSensitivity;
		}
		set
		{
			m_MouseSensitivity.value = value;
		}
	}

	public float mouseLightIntensity
	{
		get
		{
			return m_MouseLightIntensity;
		}
		set
		{
			m_MouseLightIntensity.value = value;
		}
	}

	public float edgeScrollSensitivity
	{
		get
		{
			return m_EdgeScrollSensitivity;
		}
		set
		{
			m_EdgeScrollSensitivity.value = value;
		}
	}

	public bool tutorialMessages
	{
		get
		{
			return m_TutorialMessages;
		}
		set
		{
			m_TutorialMessages.value = value;
		}
	}

	public bool autoExpandChirper
	{
		get
		{
			return m_AutoExpandChirper;
		}
		set
		{
			m_AutoExpandChirper.value = value;
		}
	}

	public bool enableDayNight
	{
		get
		{
			return m_EnableDayNight;
		}
		set
		{
			m_EnableDayNight.value = value;
			// Each manager call is guarded by exists, so toggling from the main menu only
			// persists; in a loaded game the simulation flag changes immediately, and PopsManager
			// is told afterwards.
			if (Singleton<SimulationManager>.exists)
			{
				SimulationManager.instance.m_enableDayNight = value;
			}
			if (Singleton<PopsManager>.exists)
			{
				PopsManager.instance.DayNightCycleManaged();
			}
		}
	}

	public bool enableWeather
	{
		get
		{
			return m_EnableWeather;
		}
		set
		{
			m_EnableWeather.value = value;
			if (Singleton<WeatherManager>.exists)
			{
				WeatherManager.instance.m_enableWeather = value;
			}
		}
	}

	public bool randomDisastersEnabled
	{
		get
		{
			return m_RandomDisastersEnabled;
		}
		set
		{
			m_RandomDisastersEnabled.value = value;
			if (Singleton<DisasterManager>.exists)
			{
				// The live probability is the stored probability only while enabled. With a stored
				// probability of 0.4, disabling writes 0 to the manager but keeps 0.4 stored, and
				// re-enabling restores 0.4.
				DisasterManager.instance.m_randomDisastersProbability = ((!value) ? 0f : m_RandomDisastersProbability.value);
			}
			if (Singleton<PopsManager>.exists)
			{
				// Toggling the checkbox passes instant: true, while slider moves in
				// randomDisastersProbability pass false.
				PopsManager.instance.DisasterProbabilityManaged(instant: true);
			}
		}
	}

	public float randomDisastersProbability
	{
		get
		{
			return m_RandomDisastersProbability;
		}
		set
		{
			m_RandomDisastersProbability.value = value;
			if (Singleton<DisasterManager>.exists)
			{
				// When disasters are disabled, a slider move is still stored, but the manager
				// stays at 0 until they are re-enabled.
				DisasterManager.instance.m_randomDisastersProbability = ((!m_RandomDisastersEnabled.value) ? 0f : value);
			}
			if (Singleton<PopsManager>.exists)
			{
				PopsManager.instance.DisasterProbabilityManaged(instant: false);
			}
		}
	}

	public bool roadNamesVisible
	{
		get
		{
			return m_RoadNamesVisible;
		}
		set
		{
			m_RoadNamesVisible.value = value;
			if (Singleton<NetManager>.exists)
			{
				NetManager.instance.m_roadNamesVisibleSetting = value;
			}
		}
	}

	public bool fadeAwayNotifications
	{
		get
		{
			return m_FadeAwayNotifications;
		}
		set
		{
			m_FadeAwayNotifications.value = value;
			if (Singleton<NotificationManager>.exists)
			{
				NotificationManager.instance.FadeAwayNotifications = value;
			}
		}
	}

	/// <summary>
	/// InitializeIngameSettings binds the park and industry checkboxes to the backing fields
	/// directly rather than through these two properties; the effect is the same because the
	/// setters only persist.
	/// </summary>
	public bool hideParkAreaUnlockingNotifications
	{
		get
		{
			return m_HideParkLevelUpNotifications;
		}
		set
		{
			m_HideParkLevelUpNotifications.value = value;
		}
	}

	public bool hideIndustryAreaUnlockingNotifications
	{
		get
		{
			return m_HideIndustryLevelUpNotifications;
		}
		set
		{
			m_HideIndustryLevelUpNotifications.value = value;
		}
	}

	public bool autoSave
	{
		get
		{
			return m_AutoSave;
		}
		set
		{
			m_AutoSave.value = value;
			// The shared LoadingManager.autoSaveTimer is touched only in game mode, which needs
			// LoadingManager to exist, ToolManager properties to be non-null and the mode to equal
			// Game. editorAutoSave drives the same timer in editor modes.
			if (Singleton<LoadingManager>.exists && (Object)ToolManager.instance.m_properties != (Object)null && ToolManager.instance.m_properties.m_mode == ItemClass.Availability.Game)
			{
				if (value)
				{
					LoadingManager.instance.autoSaveTimer.Start();
				}
				else
				{
					LoadingManager.instance.autoSaveTimer.Stop();
				}
			}
		}
	}

	/// <summary>
	/// Handler for a submitted interval. "0" or "-5" is clamped to 1. Text that does not parse,
	/// such as "abc", empty text or a number beyond int range, leaves the stored value unchanged.
	/// </summary>
	public void OnApplyAutoSaveInterval(UIComponent comp, string text)
	{
		if (int.TryParse(text, out int result))
		{
			if (result <= 0)
			{
				result = 1;
			}
			m_AutoSaveInterval.value = result;
			// Echoes the clamped value back, so submitting "0" leaves the field showing "1".
			m_AutoSaveIntervalTextField.text = m_AutoSaveInterval.value.ToString();
			// In game mode the shared timer is started after the new interval has been stored.
			if (Singleton<LoadingManager>.exists && (Object)ToolManager.instance.m_properties != (Object)null && ToolManager.instance.m_properties.m_mode == ItemClass.Availability.Game)
			{
				LoadingManager.instance.autoSaveTimer.Start();
			}
		}
		else
		{
			// Reverts the field to the last stored interval so the rejected text does not stay
			// visible.
			m_AutoSaveIntervalTextField.text = m_AutoSaveInterval.value.ToString();
		}
	}

	public bool editorAutoSave
	{
		get
		{
			return m_EditorAutoSave;
		}
		set
		{
			m_EditorAutoSave.value = value;
			// Uses a bit test rather than equality, so any mode that shares a bit with
			// Availability.Editors counts as an editor here.
			if (Singleton<LoadingManager>.exists && (Object)ToolManager.instance.m_properties != (Object)null && (ToolManager.instance.m_properties.m_mode & ItemClass.Availability.Editors) != 0)
			{
				if (value)
				{
					LoadingManager.instance.autoSaveTimer.Start();
				}
				else
				{
					LoadingManager.instance.autoSaveTimer.Stop();
				}
			}
		}
	}

	/// <summary>
	/// Same parse, clamp and echo rules as OnApplyAutoSaveInterval, but it uses the editor interval
	/// and the editor-mode test.
	/// </summary>
	public void OnApplyEditorAutoSaveInterval(UIComponent comp, string text)
	{
		if (int.TryParse(text, out int result))
		{
			if (result <= 0)
			{
				result = 1;
			}
			m_EditorAutoSaveInterval.value = result;
			m_EditorAutoSaveIntervalTextField.text = m_EditorAutoSaveInterval.value.ToString();
			if (Singleton<LoadingManager>.exists && (Object)ToolManager.instance.m_properties != (Object)null && (ToolManager.instance.m_properties.m_mode & ItemClass.Availability.Editors) != 0)
			{
				LoadingManager.instance.autoSaveTimer.Start();
			}
		}
		else
		{
			m_EditorAutoSaveIntervalTextField.text = m_EditorAutoSaveInterval.value.ToString();
		}
	}

	private void Awake()
	{
		m_LanguagesDropdown = Find<UIDropDown>("Languages");
		m_LanguagesDropdown.items = SingletonLite<LocaleManager>.instance.supportedLocales;
		// The stored locale is selected before the handler is attached, so this initial selection
		// does not trigger a language reload.
		m_LanguagesDropdown.selectedIndex = SingletonLite<LocaleManager>.instance.GetLocaleIndex(m_LocaleID);
		m_LanguagesDropdown.eventSelectedIndexChanged += OnChangedLanguage;
		m_AutoSaveIntervalTextField = Find<UITextField>("AutoSaveInterval");
		m_AutoSaveIntervalTextField.text = m_AutoSaveInterval.value.ToString();
		m_EditorAutoSaveIntervalTextField = Find<UITextField>("EditorAutoSaveInterval");
		m_EditorAutoSaveIntervalTextField.text = m_EditorAutoSaveInterval.value.ToString();
		// DLC ownership only hides the matching rows; their controls are still initialized below
		// and keep their stored values.
		bool flag = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
		Find("UnitsSettings").isVisible = flag;
		m_TemperaturesDropdown = Find<UIDropDown>("Temperatures");
		// Item order fixes what m_Temperature stores: index 0 is Celsius and index 1 is
		// Fahrenheit.
		m_TemperaturesDropdown.localizedItems = new string[2]
		{
			"OPTIONS_TEMP_C",
			"OPTIONS_TEMP_F"
		};
		m_TemperaturesDropdown.eventSelectedIndexChanged += delegate(UIComponent c, int i)
		{
			m_Temperature.value = i;
		};
		m_TemperaturesDropdown.selectedIndex = m_Temperature.value;
		flag = SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
		Find("RandomDisastersProbability").isVisible = flag;
		Find("RandomDisastersEnabled").isVisible = flag;
		flag = SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC);
		Find("HideParkLevelUpNotifications").isVisible = flag;
		// In both init methods each control gets its stored value before its handler is attached,
		// so setting up the panel does not write settings back or touch managers.
		InitializeControlSettings();
		InitializeIngameSettings();
	}

	private void InitializeControlSettings()
	{
		// Compares through UnityEngine.Object so Unity's null rules apply;
		// InitializeIngameSettings gets the same check from the implicit bool conversion, which is
		// also false for destroyed objects.
		if ((Object)m_EdgeScrollCheckBox != (Object)null)
		{
			m_EdgeScrollCheckBox.isChecked = edgeScrolling;
			m_EdgeScrollCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				edgeScrolling = v;
			};
		}
		if ((Object)m_EdgeScrollSlider != (Object)null)
		{
			m_EdgeScrollSlider.value = edgeScrollSensitivity;
			m_EdgeScrollSlider.eventValueChanged += delegate(UIComponent c, float v)
			{
				edgeScrollSensitivity = v;
			};
		}
		if ((Object)m_MouseSensitivitySlider != (Object)null)
		{
			m_MouseSensitivitySlider.value = mouseSensitivity;
			m_MouseSensitivitySlider.eventValueChanged += delegate(UIComponent c, float v)
			{
				mouseSensitivity = v;
			};
		}
		if ((Object)m_InvertYCheckBox != (Object)null)
		{
			m_InvertYCheckBox.isChecked = invertYMouse;
			m_InvertYCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				invertYMouse = v;
			};
		}
	}

	private void InitializeIngameSettings()
	{
		if ((bool)m_TutorialMessageCheckBox)
		{
			m_TutorialMessageCheckBox.isChecked = tutorialMessages;
			m_TutorialMessageCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				tutorialMessages = v;
			};
		}
		if ((bool)m_AutoExpandChirperCheckBox)
		{
			m_AutoExpandChirperCheckBox.isChecked = autoExpandChirper;
			m_AutoExpandChirperCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				autoExpandChirper = v;
			};
		}
		if ((bool)m_EnableDayNightCheckBox)
		{
			m_EnableDayNightCheckBox.isChecked = enableDayNight;
			m_EnableDayNightCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				enableDayNight = v;
			};
		}
		if ((bool)m_MouseLightIntensitySlider)
		{
			m_MouseLightIntensitySlider.value = mouseLightIntensity;
			m_MouseLightIntensitySlider.eventValueChanged += delegate(UIComponent c, float v)
			{
				mouseLightIntensity = v;
			};
		}
		if ((bool)m_AutoSaveCheckBox)
		{
			m_AutoSaveCheckBox.isChecked = autoSave;
			m_AutoSaveCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				autoSave = v;
			};
		}
		if ((bool)m_EditorAutoSaveCheckBox)
		{
			m_EditorAutoSaveCheckBox.isChecked = editorAutoSave;
			m_EditorAutoSaveCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				editorAutoSave = v;
			};
		}
		if ((bool)m_EnableWeatherCheckBox)
		{
			m_EnableWeatherCheckBox.isChecked = enableWeather;
			m_EnableWeatherCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				enableWeather = v;
			};
		}
		if ((bool)m_RandomDisastersProbabilitySlider)
		{
			m_RandomDisastersProbabilitySlider.value = randomDisastersProbability;
			m_RandomDisastersProbabilitySlider.eventValueChanged += delegate(UIComponent c, float v)
			{
				randomDisastersProbability = v;
			};
		}
		if ((bool)m_RandomDisastersEnabledCheckBox)
		{
			m_RandomDisastersEnabledCheckBox.isChecked = randomDisastersEnabled;
			m_RandomDisastersEnabledCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				randomDisastersEnabled = v;
			};
		}
		if ((bool)m_RoadNamesVisibleCheckBox)
		{
			m_RoadNamesVisibleCheckBox.isChecked = roadNamesVisible;
			m_RoadNamesVisibleCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				roadNamesVisible = v;
			};
		}
		if ((bool)m_FadeAwayNotificationsCheckBox)
		{
			m_FadeAwayNotificationsCheckBox.isChecked = fadeAwayNotifications;
			m_FadeAwayNotificationsCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				fadeAwayNotifications = v;
			};
		}
		if ((bool)m_HideParkLevelUpNotificationsCheckBox)
		{
			// Reads and writes the SavedBool directly; the hideParkAreaUnlockingNotifications
			// property would do the same.
			m_HideParkLevelUpNotificationsCheckBox.isChecked = m_HideParkLevelUpNotifications.value;
			m_HideParkLevelUpNotificationsCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				m_HideParkLevelUpNotifications.value = v;
			};
		}
		if ((bool)m_HideIndustryLevelUpNotificationsCheckBox)
		{
			m_HideIndustryLevelUpNotificationsCheckBox.isChecked = m_HideIndustryLevelUpNotifications.value;
			m_HideIndustryLevelUpNotificationsCheckBox.eventCheckChanged += delegate(UIComponent c, bool v)
			{
				m_HideIndustryLevelUpNotifications.value = v;
			};
		}
	}

	/// <summary>
	/// Visibility callback; on each show it re-evaluates whether the random disaster controls may
	/// be edited. Hiding the panel changes nothing.
	/// </summary>
	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			// True only after loading has completed and the loaded metadata names a scenario
			// asset; in that case both disaster rows are disabled, and otherwise they are
			// re-enabled.
			bool flag = LoadingManager.instance.m_loadingComplete && !string.IsNullOrEmpty(SimulationManager.instance.m_metaData.m_ScenarioAsset);
			Find("RandomDisastersProbability").isEnabled = !flag;
			Find("RandomDisastersEnabled").isEnabled = !flag;
		}
	}

	private void OnChangedLanguage(UIComponent comp, int sel)
	{
		// Runs as a coroutine so the wait modal is up before the locale load begins.
		StartCoroutine(ChangeLanguage(sel));
	}

	private IEnumerator ChangeLanguage(int id)
	{
		WaitPanel.ShowModal("PLEASEWAIT_DIALOG");
		// The half-second pause gives the modal time on screen before the locale load runs.
		yield return new WaitForSeconds(0.5f);
		SingletonLite<LocaleManager>.instance.LoadLocaleByIndex(id);
		// Rebuilds the formatting culture from the newly loaded strings; MONEY_LOCALE must name a
		// valid culture, or the CultureInfo constructor throws.
		LocaleManager.cultureInfo = new CultureInfo(Locale.Get("MONEY_LOCALE"));
		LocaleManager.cultureInfo.NumberFormat.CurrencySymbol = Locale.Get("MONEY_CURRENCY");
		// Pattern 1 is .NET's "-$n" form, putting the minus sign before the currency symbol.
		LocaleManager.cultureInfo.NumberFormat.CurrencyNegativePattern = 1;
		// Persists the locale ID at the same index as the dropdown selection, so
		// supportedLocaleIDs must stay in the same order as supportedLocales. It is stored only
		// after the load and culture setup have run.
		m_LocaleID.value = SingletonLite<LocaleManager>.instance.supportedLocaleIDs[id];
		WaitPanel.Hide();
	}
}
