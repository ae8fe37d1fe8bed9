/*
 * Lets the player edit the loaded map's weather properties: eight text fields hold minimum and
 * maximum temperatures for day, night, rain and fog, and five sliders hold the rain, fog and
 * northern-lights probabilities. On each level load the panel finds its controls and detaches its
 * handlers. It then fills the controls from Singleton<WeatherManager>.instance.m_properties,
 * snapshots those values as defaults and reattaches the handlers. After that, each submitted field
 * or moved slider writes straight into the shared weather properties. The reset methods copy the
 * snapshot back. Show and Hide slide the panel vertically around its parent's bottom edge.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class WorldPropertiesPanel : UICustomControl
{
    /// <summary>
    /// Snapshot of the weather properties taken at the last level load, keyed by short names; the
    /// reset methods read it back. It is recreated empty in OnEnable and only filled again by
    /// OnLevelLoaded.
    /// </summary>
    private ValueStorage m_Defaults;

    /// <summary>
    /// Extra distance past the parent's bottom edge where the slide-in starts and the slide-out
    /// ends, added to the target Y in Show and Hide.
    /// </summary>
    public float m_SafeMargin = 20.0f;
    /// <summary>
    /// Duration passed to AnimatedFloat for both the show and the hide slide.
    /// </summary>
    public float m_ShowHideTime = 0.3f;
    public EasingType m_ShowEasingType = EasingType.QuartEaseOut;
    public EasingType m_HideEasingType = EasingType.QuartEaseOut;

    private UITextField m_MinTemperatureDay;
    private UITextField m_MaxTemperatureDay;
    private UITextField m_MinTemperatureNight;
    private UITextField m_MaxTemperatureNight;
    private UITextField m_MinTemperatureRain;
    private UITextField m_MaxTemperatureRain;
    private UITextField m_MinTemperatureFog;
    private UITextField m_MaxTemperatureFog;

    private UISlider m_RainProbabilityDay;
    private UISlider m_RainProbabilityNight;
    private UISlider m_FogProbabilityDay;
    private UISlider m_FogProbabilityNight;
    private UISlider m_NorthernLightsProbability;

    private UIButton m_ResetTemperaturesButton;
    private UIButton m_ResetProbabilitiesButton;

    /// <summary>
    /// A fresh ValueStorage is created on every enable, so the reset methods have defaults again
    /// only once a level has loaded. Subscribing here and unsubscribing in OnDisable keeps one
    /// level-loaded callback per enable cycle.
    /// </summary>
    private void OnEnable()
    {
        m_Defaults = new ValueStorage();
        LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
    }

    private void OnDisable()
    {
        LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
    }

    /// <summary>
    /// Runs on every level load, so the controls always reflect the map just loaded. UnBindActions
    /// comes first because it is also what assigns the control fields used below. The values are
    /// copied into the controls before BindActions, so the assignments cannot reach this panel's
    /// handlers.
    /// </summary>
    private void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {
        UnBindActions();

        m_MinTemperatureDay.text = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay.ToString("0.0");
        m_MaxTemperatureDay.text = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay.ToString("0.0");
        m_MinTemperatureNight.text = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight.ToString("0.0");
        m_MaxTemperatureNight.text = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight.ToString("0.0");
        m_MinTemperatureRain.text = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain.ToString("0.0");
        m_MaxTemperatureRain.text = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain.ToString("0.0");
        m_MinTemperatureFog.text = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog.ToString("0.0");
        m_MaxTemperatureFog.text = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog.ToString("0.0");
        m_RainProbabilityDay.value = Singleton<WeatherManager>.instance.m_properties.m_rainProbabilityDay;
        m_RainProbabilityNight.value = Singleton<WeatherManager>.instance.m_properties.m_rainProbabilityNight;
        m_FogProbabilityDay.value = Singleton<WeatherManager>.instance.m_properties.m_fogProbabilityDay;
        m_FogProbabilityNight.value = Singleton<WeatherManager>.instance.m_properties.m_fogProbabilityNight;
        m_NorthernLightsProbability.value = Singleton<WeatherManager>.instance.m_properties.m_northernLightsProbability;

        // The defaults are read from the same properties just shown, so a reset returns to the
        // values the map loaded with, not to any fixed constants.
        m_Defaults.Store("minTempDay", Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay);
        m_Defaults.Store("maxTempDay", Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay);
        m_Defaults.Store("minTempNight", Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight);
        m_Defaults.Store("maxTempNight", Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight);
        m_Defaults.Store("minTempRain", Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain);
        m_Defaults.Store("maxTempRain", Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain);
        m_Defaults.Store("minTempFog", Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog);
        m_Defaults.Store("maxTempFog", Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog);
        m_Defaults.Store("rainProbDay", Singleton<WeatherManager>.instance.m_properties.m_rainProbabilityDay);
        m_Defaults.Store("rainProbNight", Singleton<WeatherManager>.instance.m_properties.m_rainProbabilityNight);
        m_Defaults.Store("fogProbDay", Singleton<WeatherManager>.instance.m_properties.m_fogProbabilityDay);
        m_Defaults.Store("fogProbNight", Singleton<WeatherManager>.instance.m_properties.m_fogProbabilityNight);
        m_Defaults.Store("northernLightsProb", Singleton<WeatherManager>.instance.m_properties.m_northernLightsProbability);

        // The three rain labels are switched to snow wording only when the environment string
        // equals "Winter" exactly; nothing in this class sets them back.
        if (Singleton<SimulationManager>.instance.m_metaData.m_environment == "Winter")
        {
            (Find("TempRain").Find("RainLabel") as UILabel).text = Locale.Get("THEME_WORLD_SNOW");
            (Find("DayRainProb").Find("RainLabel") as UILabel).text = Locale.Get("THEME_WORLD_DAYSNOWPROB");
            (Find("NightRainProb").Find("RainLabel") as UILabel).text = Locale.Get("THEME_WORLD_NIGHTSNOWPROB");
        }

        // Reattaching last means every handler is live only after the controls and defaults are
        // consistent.
        BindActions();
    }

    /// <summary>
    /// Both reset methods ignore their event arguments, so passing null for the component and the
    /// mouse parameter is enough here.
    /// </summary>
    public void ResetAll()
    {
        ResetTemperatures(null, null);
        ResetProbabilities(null, null);
    }

    /// <summary>
    /// Restores the text of the temperature fields and writes the defaults back to the weather
    /// properties.
    /// </summary>
    public void ResetTemperatures(UIComponent c, UIMouseEventParameter p)
    {
        // The text fields reach the properties only through their submit handlers, which this
        // method does not call. That is why the properties are also assigned after the field
        // texts. No min/max check runs here; the stored pairs come back exactly as snapshotted.
        m_MinTemperatureDay.text = m_Defaults.Get<float>("minTempDay").ToString("0.0");
        m_MaxTemperatureDay.text = m_Defaults.Get<float>("maxTempDay").ToString("0.0");
        m_MinTemperatureNight.text = m_Defaults.Get<float>("minTempNight").ToString("0.0");
        m_MaxTemperatureNight.text = m_Defaults.Get<float>("maxTempNight").ToString("0.0");
        m_MinTemperatureRain.text = m_Defaults.Get<float>("minTempRain").ToString("0.0");
        m_MaxTemperatureRain.text = m_Defaults.Get<float>("maxTempRain").ToString("0.0");
        m_MinTemperatureFog.text = m_Defaults.Get<float>("minTempFog").ToString("0.0");
        m_MaxTemperatureFog.text = m_Defaults.Get<float>("maxTempFog").ToString("0.0");
        Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay = m_Defaults.Get<float>("minTempDay");
        Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay = m_Defaults.Get<float>("maxTempDay");
        Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight = m_Defaults.Get<float>("minTempNight");
        Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight = m_Defaults.Get<float>("maxTempNight");
        Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain = m_Defaults.Get<float>("minTempRain");
        Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain = m_Defaults.Get<float>("maxTempRain");
        Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog = m_Defaults.Get<float>("minTempFog");
        Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog = m_Defaults.Get<float>("maxTempFog");
    }

    /// <summary>
    /// Only the slider values are set here; the properties change only through each slider's bound
    /// eventValueChanged handler. Reset therefore works for the probabilities only while
    /// BindActions is in effect.
    /// </summary>
    public void ResetProbabilities(UIComponent c, UIMouseEventParameter p)
    {
        m_RainProbabilityDay.value = m_Defaults.Get<int>("rainProbDay");
        m_RainProbabilityNight.value = m_Defaults.Get<int>("rainProbNight");
        m_FogProbabilityDay.value = m_Defaults.Get<int>("fogProbDay");
        m_FogProbabilityNight.value = m_Defaults.Get<int>("fogProbNight");
        m_NorthernLightsProbability.value = m_Defaults.Get<int>("northernLightsProb");
    }

    /// <summary>
    /// Besides detaching, this looks every control up again by child name under "Temperature" and
    /// "Weather" and stores it in the fields. Removing a handler that was never added does nothing.
    /// Calling this before BindActions therefore leaves one subscription per handler however many
    /// levels are loaded.
    /// </summary>
    private void UnBindActions()
    {
        UIComponent uip1 = Find("Temperature");
        m_ResetTemperaturesButton = uip1.Find<UIButton>("Reset");
        m_ResetTemperaturesButton.eventClick -= ResetTemperatures;
        m_MinTemperatureDay = uip1.Find("TempDay").Find<UITextField>("ValueMin");
        m_MinTemperatureDay.eventTextSubmitted -= OnMinTemperatureDayChanged;
        m_MaxTemperatureDay = uip1.Find("TempDay").Find<UITextField>("ValueMax");
        m_MaxTemperatureDay.eventTextSubmitted -= OnMaxTemperatureDayChanged;
        m_MinTemperatureNight = uip1.Find("TempNight").Find<UITextField>("ValueMin");
        m_MinTemperatureNight.eventTextSubmitted -= OnMinTemperatureNightChanged;
        m_MaxTemperatureNight = uip1.Find("TempNight").Find<UITextField>("ValueMax");
        m_MaxTemperatureNight.eventTextSubmitted -= OnMaxTemperatureNightChanged;
        m_MinTemperatureRain = uip1.Find("TempRain").Find<UITextField>("ValueMin");
        m_MinTemperatureRain.eventTextSubmitted -= OnMinTemperatureRainChanged;
        m_MaxTemperatureRain = uip1.Find("TempRain").Find<UITextField>("ValueMax");
        m_MaxTemperatureRain.eventTextSubmitted -= OnMaxTemperatureRainChanged;
        m_MinTemperatureFog = uip1.Find("TempFog").Find<UITextField>("ValueMin");
        m_MinTemperatureFog.eventTextSubmitted -= OnMinTemperatureFogChanged;
        m_MaxTemperatureFog = uip1.Find("TempFog").Find<UITextField>("ValueMax");
        m_MaxTemperatureFog.eventTextSubmitted -= OnMaxTemperatureFogChanged;

        UIComponent uip2 = Find("Weather");
        m_ResetProbabilitiesButton = uip2.Find<UIButton>("Reset");
        m_ResetProbabilitiesButton.eventClick -= ResetProbabilities;
        m_RainProbabilityDay = uip2.Find("DayRainProb").Find<UISlider>("Slider");
        m_RainProbabilityDay.eventValueChanged -= OnAssignRainProbabilityDay;
        m_RainProbabilityNight = uip2.Find("NightRainProb").Find<UISlider>("Slider");
        m_RainProbabilityNight.eventValueChanged -= OnAssignRainProbabilityNight;
        m_FogProbabilityDay = uip2.Find("DayFogProb").Find<UISlider>("Slider");
        m_FogProbabilityDay.eventValueChanged -= OnAssignFogProbabilityDay;
        m_FogProbabilityNight = uip2.Find("NightFogProb").Find<UISlider>("Slider");
        m_FogProbabilityNight.eventValueChanged -= OnAssignFogProbabilityNight;
        m_NorthernLightsProbability = uip2.Find("NorthernLightsProb").Find<UISlider>("Slider");
        m_NorthernLightsProbability.eventValueChanged -= OnAssignNorthernLightsProbability;
    }

    /// <summary>
    /// Keeps min &lt;= max by overwriting the text of the other field. The field being edited wins,
    /// and equal values are accepted. For example, min "25" with max "20" and minPriority set makes
    /// max "25.0". Only field text changes; the handlers then bring the weather property in line. If
    /// either field does not parse as a number, nothing happens.
    /// </summary>
    private static void CheckMinMaxLimits(UITextField minField, UITextField maxField, bool minPriority)
    {
        float minValue;
        if (!float.TryParse(minField.text, out minValue))
            return;

        float maxValue;
        if (!float.TryParse(maxField.text, out maxValue))
            return;

        if (minValue <= maxValue)
            return;

        // Only the opposite field's text is rewritten. The caller must also adjust that field's
        // weather property, because the opposite field's submit handler is not invoked by this
        // method.
        if (minPriority)
        {
            maxField.text = minValue.ToString("0.0");
        }
        else
        {
            minField.text = maxValue.ToString("0.0");
        }
    }

    /// <summary>
    /// Unparsable input leaves the property as it was, and the field is rewritten from the property
    /// either way, so bad text reverts. Example: "150" is clamped to 99, stored, and shown as
    /// "99.0".
    /// </summary>
    private void OnMinTemperatureDayChanged(UIComponent c, string t)
    {
        float val;
        if (float.TryParse(t, out val))
        {
            val = Mathf.Clamp(val, -99.0f, 99.0f);
            Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay = val;
        }
        m_MinTemperatureDay.text = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay.ToString("0.0");

        // With the new minimum in place, the maximum field text is raised if needed. The property
        // is then raised with Mathf.Max to match. Example: min 25 with max 20 makes the max text
        // "25.0" and the max property Max(20, 25) = 25.
        CheckMinMaxLimits(m_MinTemperatureDay, m_MaxTemperatureDay, minPriority: true);
        Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay = Mathf.Max(Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay, Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay);
    }

    /// <summary>
    /// Same flow as the minimum handler, but the edited maximum wins. Example: "-120" clamps to
    /// -99, shown as "-99.0".
    /// </summary>
    private void OnMaxTemperatureDayChanged(UIComponent c, string t)
    {
        float val;
        if (float.TryParse(t, out val))
        {
            val = Mathf.Clamp(val, -99.0f, 99.0f);
            Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay = val;
        }
        m_MaxTemperatureDay.text = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay.ToString("0.0");

        // A maximum below the current minimum pulls the minimum down. Example: max 5 with min 10
        // makes the min text "5.0" and the min property Min(10, 5) = 5.
        CheckMinMaxLimits(m_MinTemperatureDay, m_MaxTemperatureDay, minPriority: false);
        Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay = Mathf.Min(Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay, Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay);
    }

    /// <summary>
    /// Night minimum: the same parse, clamp to [-99, 99], store and redisplay as the day minimum. A
    /// failed parse only restores the text from the current property.
    /// </summary>
    private void OnMinTemperatureNightChanged(UIComponent c, string t)
    {
        float val;
        if (float.TryParse(t, out val))
        {
            val = Mathf.Clamp(val, -99.0f, 99.0f);
            Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight = val;
        }
        m_MinTemperatureNight.text = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight.ToString("0.0");

        // Keeps the night pair ordered with the minimum winning; the max property is raised to the
        // new minimum if it was lower.
        CheckMinMaxLimits(m_MinTemperatureNight, m_MaxTemperatureNight, minPriority: true);
        Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight = Mathf.Max(Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight, Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight);
    }

    /// <summary>
    /// Night maximum: clamps and stores like the other maximum handlers, then redisplays with one
    /// decimal, e.g. "7.25" shows as "7.3".
    /// </summary>
    private void OnMaxTemperatureNightChanged(UIComponent c, string t)
    {
        float val;
        if (float.TryParse(t, out val))
        {
            val = Mathf.Clamp(val, -99.0f, 99.0f);
            Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight = val;
        }
        m_MaxTemperatureNight.text = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight.ToString("0.0");

        // The edited night maximum wins; a larger minimum is lowered to it in both the field text
        // and the property.
        CheckMinMaxLimits(m_MinTemperatureNight, m_MaxTemperatureNight, minPriority: false);
        Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight = Mathf.Min(Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight, Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight);
    }

    /// <summary>
    /// Rain minimum (shown with snow wording in Winter maps): same parse, clamp, store and
    /// redisplay pattern as the other minimum handlers.
    /// </summary>
    private void OnMinTemperatureRainChanged(UIComponent c, string t)
    {
        float val;
        if (float.TryParse(t, out val))
        {
            val = Mathf.Clamp(val, -99.0f, 99.0f);
            Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain = val;
        }
        m_MinTemperatureRain.text = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain.ToString("0.0");

        // The rain maximum follows the rain minimum upward in both text and property when the new
        // minimum exceeds it.
        CheckMinMaxLimits(m_MinTemperatureRain, m_MaxTemperatureRain, minPriority: true);
        Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain = Mathf.Max(Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain, Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain);
    }

    /// <summary>
    /// Rain maximum: clamped to [-99, 99] before it is stored, so out-of-range input shows up as
    /// the nearest limit.
    /// </summary>
    private void OnMaxTemperatureRainChanged(UIComponent c, string t)
    {
        float val;
        if (float.TryParse(t, out val))
        {
            val = Mathf.Clamp(val, -99.0f, 99.0f);
            Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain = val;
        }
        m_MaxTemperatureRain.text = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain.ToString("0.0");

        // The edited rain maximum wins; the rain minimum is lowered to it if it was higher.
        CheckMinMaxLimits(m_MinTemperatureRain, m_MaxTemperatureRain, minPriority: false);
        Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain = Mathf.Min(Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain, Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain);
    }

    /// <summary>
    /// Fog minimum: same pattern; an empty submission fails to parse and just restores the previous
    /// value's text.
    /// </summary>
    private void OnMinTemperatureFogChanged(UIComponent c, string t)
    {
        float val;
        if (float.TryParse(t, out val))
        {
            val = Mathf.Clamp(val, -99.0f, 99.0f);
            Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog = val;
        }
        m_MinTemperatureFog.text = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog.ToString("0.0");

        // The fog maximum is raised to the new fog minimum when needed, in both the field and the
        // property.
        CheckMinMaxLimits(m_MinTemperatureFog, m_MaxTemperatureFog, minPriority: true);
        Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog = Mathf.Max(Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog, Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog);
    }

    /// <summary>
    /// Fog maximum: clamps, stores and redisplays like the other maximum handlers.
    /// </summary>
    private void OnMaxTemperatureFogChanged(UIComponent c, string t)
    {
        float val;
        if (float.TryParse(t, out val))
        {
            val = Mathf.Clamp(val, -99.0f, 99.0f);
            Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog = val;
        }
        m_MaxTemperatureFog.text = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog.ToString("0.0");

        // The edited fog maximum wins; a higher fog minimum is lowered to it in text and property.
        CheckMinMaxLimits(m_MinTemperatureFog, m_MaxTemperatureFog, minPriority: false);
        Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog = Mathf.Min(Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog, Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog);
    }

    /// <summary>
    /// The float slider value is truncated toward zero before storing, e.g. 42.7 becomes 42. The
    /// same applies to every probability handler below.
    /// </summary>
    private void OnAssignRainProbabilityDay(UIComponent c, float t)
    {
        Singleton<WeatherManager>.instance.m_properties.m_rainProbabilityDay = (int)t;
    }

    private void OnAssignRainProbabilityNight(UIComponent c, float t)
    {
        Singleton<WeatherManager>.instance.m_properties.m_rainProbabilityNight = (int)t;
    }

    private void OnAssignFogProbabilityDay(UIComponent c, float t)
    {
        Singleton<WeatherManager>.instance.m_properties.m_fogProbabilityDay = (int)t;
    }

    private void OnAssignFogProbabilityNight(UIComponent c, float t)
    {
        Singleton<WeatherManager>.instance.m_properties.m_fogProbabilityNight = (int)t;
    }

    private void OnAssignNorthernLightsProbability(UIComponent c, float t)
    {
        Singleton<WeatherManager>.instance.m_properties.m_northernLightsProbability = (int)t;
    }

    /// <summary>
    /// Looks the controls up by the same child paths as UnBindActions and attaches one handler per
    /// control. Temperatures react to text submission; probabilities react to every slider value
    /// change.
    /// </summary>
    private void BindActions()
    {
        UIComponent uip1 = Find("Temperature");
        m_ResetTemperaturesButton = uip1.Find<UIButton>("Reset");
        m_ResetTemperaturesButton.eventClick += ResetTemperatures;
        m_MinTemperatureDay = uip1.Find("TempDay").Find<UITextField>("ValueMin");
        m_MinTemperatureDay.eventTextSubmitted += OnMinTemperatureDayChanged;
        m_MaxTemperatureDay = uip1.Find("TempDay").Find<UITextField>("ValueMax");
        m_MaxTemperatureDay.eventTextSubmitted += OnMaxTemperatureDayChanged;
        m_MinTemperatureNight = uip1.Find("TempNight").Find<UITextField>("ValueMin");
        m_MinTemperatureNight.eventTextSubmitted += OnMinTemperatureNightChanged;
        m_MaxTemperatureNight = uip1.Find("TempNight").Find<UITextField>("ValueMax");
        m_MaxTemperatureNight.eventTextSubmitted += OnMaxTemperatureNightChanged;
        m_MinTemperatureRain = uip1.Find("TempRain").Find<UITextField>("ValueMin");
        m_MinTemperatureRain.eventTextSubmitted += OnMinTemperatureRainChanged;
        m_MaxTemperatureRain = uip1.Find("TempRain").Find<UITextField>("ValueMax");
        m_MaxTemperatureRain.eventTextSubmitted += OnMaxTemperatureRainChanged;
        m_MinTemperatureFog = uip1.Find("TempFog").Find<UITextField>("ValueMin");
        m_MinTemperatureFog.eventTextSubmitted += OnMinTemperatureFogChanged;
        m_MaxTemperatureFog = uip1.Find("TempFog").Find<UITextField>("ValueMax");
        m_MaxTemperatureFog.eventTextSubmitted += OnMaxTemperatureFogChanged;

        UIComponent uip2 = Find("Weather");
        m_ResetProbabilitiesButton = uip2.Find<UIButton>("Reset");
        m_ResetProbabilitiesButton.eventClick += ResetProbabilities;
        m_RainProbabilityDay = uip2.Find("DayRainProb").Find<UISlider>("Slider");
        m_RainProbabilityDay.eventValueChanged += OnAssignRainProbabilityDay;
        m_RainProbabilityNight = uip2.Find("NightRainProb").Find<UISlider>("Slider");
        m_RainProbabilityNight.eventValueChanged += OnAssignRainProbabilityNight;
        m_FogProbabilityDay = uip2.Find("DayFogProb").Find<UISlider>("Slider");
        m_FogProbabilityDay.eventValueChanged += OnAssignFogProbabilityDay;
        m_FogProbabilityNight = uip2.Find("NightFogProb").Find<UISlider>("Slider");
        m_FogProbabilityNight.eventValueChanged += OnAssignFogProbabilityNight;
        m_NorthernLightsProbability = uip2.Find("NorthernLightsProb").Find<UISlider>("Slider");
        m_NorthernLightsProbability.eventValueChanged += OnAssignNorthernLightsProbability;
    }

    private void Awake()
    {
    }

    /// <summary>
    /// The panel starts hidden; Show makes it visible and slides it in.
    /// </summary>
    private void Start()
    {
        component.Hide();
    }

    /// <summary>
    /// Does nothing if the panel is already visible. Otherwise it shows the panel immediately, then
    /// animates its Y from just below the parent's bottom edge up so that its own bottom meets that
    /// edge. Example: parent Y 0 and height 600, panel height 200 and margin 20 give a slide from
    /// 620 to 400.
    /// </summary>
    public void Show()
    {
        if (!component.isVisible)
        {
            // The target is the parent's relative Y plus its height, the parent's bottom edge as
            // measured in the parent's own relative position.
            float aimedY = (component.parent.relativePosition.y + component.parent.size.y);
            component.Show();

            // The animation is named after this type, and Hide uses the same name. Each frame, the
            // callback writes the animated value into only the Y of the panel's relative position.
            ValueAnimator.Animate(GetType().ToString(), val => 
            {
                Vector3 pos = component.relativePosition; 
                pos.y = val; 
                component.relativePosition = pos; 
            }, new AnimatedFloat(aimedY + m_SafeMargin, aimedY - component.size.y, m_ShowHideTime, m_ShowEasingType)); 
        }
    }

    /// <summary>
    /// The reverse of Show: animates from the shown position back to margin below the parent's
    /// bottom edge with the hide easing, and hides the panel only in the completion callback. The
    /// panel stays visible during the slide, so another Hide call before it finishes starts the
    /// slide again.
    /// </summary>
    public void Hide()
    {
        if (component.isVisible)
        {
            float aimedY = (component.parent.relativePosition.y + component.parent.size.y);

            ValueAnimator.Animate(GetType().ToString(), val =>
            {
                Vector3 pos = component.relativePosition;
                pos.y = val; 
                component.relativePosition = pos; 
            }, new AnimatedFloat(aimedY - component.size.y, aimedY + m_SafeMargin, m_ShowHideTime, m_HideEasingType), () => 
            {
                component.Hide(); 
            }); 
        }
    }
}
