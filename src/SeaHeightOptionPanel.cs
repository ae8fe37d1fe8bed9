using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

/// <summary>
/// Tool options panel for sea level control
/// </summary>
public class SeaHeightOptionPanel : ToolsModifierControl
{
    // Parameters
    private static readonly float kSeaHeightInterval = 10f;

    // Keyboard bindings
    private SavedInputKey m_RaiseSeaHeight;
    /// <summary>
    /// Bound through the shared input settings file, so these keys follow the player's own
    /// rebinding rather than fixed key codes.
    /// </summary>
    private SavedInputKey m_LowerSeaHeight;

    // Components
    private UISlider m_HeightSlider;
    private UITextField m_HeightTextfield;


    /// <summary>
    /// Show this options panel
    /// </summary>
    public void Show()
    {
        component.Show();
    }


    /// <summary>
    /// Hide this options panel
    /// </summary>
    public void Hide()
    {
        component.Hide();
    }

    /// <summary>
    /// Called by Unity when visibility changed
    /// </summary>
    /// <param name="comp"></param>
    /// <param name="visible"></param>
    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
            UIInput.eventProcessKeyEvent += ProcessKeyEvent;
        else
            UIInput.eventProcessKeyEvent -= ProcessKeyEvent;
    }

    /// <summary>
    /// Check if we have pushed a height control key
    /// </summary>
    /// <param name="eventType"></param>
    /// <param name="keyCode"></param>
    /// <param name="modifiers"></param>
    private void ProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
    {
        // Reacting only to KeyDown means a held key steps once per repeat event, not once per
        // frame.
        if (eventType != EventType.KeyDown)
            return;

        if (m_RaiseSeaHeight.IsPressed(eventType, keyCode, modifiers))
        {
            // Changing the slider raises its value-changed handler, which updates the text field
            // and the sea level, so both keys go through one path.
            m_HeightSlider.value += kSeaHeightInterval;
        }
        else if (m_LowerSeaHeight.IsPressed(eventType, keyCode, modifiers))
        {
            m_HeightSlider.value -= kSeaHeightInterval;
        }
    }

    /// <summary>
    /// Change sea level
    /// </summary>
    /// <param name="height">New value</param>
    private void SetHeight(float height)
    {
        // This only stages the next sea level; the water simulation owns the live value.
        Singleton<TerrainManager>.instance.WaterSimulation.m_nextSeaLevel = height;
    }


    /// <summary>
    /// Called by Unity to update visual components
    /// </summary>
    private void Update()
    {
        // Reading back each frame keeps the slider in step when something else changes the sea
        // level. The assignment fires the slider's change handler, which writes the same value
        // back.
        if (component.isVisible)
        {
            // Update slider
            m_HeightSlider.value = Singleton<TerrainManager>.instance.WaterSimulation.m_nextSeaLevel;
        }

    }

    /// <summary>
    /// Called by unity to initialize this panel
    /// </summary>
    private void Awake()
    {
        // Set keyboard bindings
        m_RaiseSeaHeight = new SavedInputKey(Settings.mapEditorRaiseSeaHeight, Settings.inputSettingsFile, DefaultSettings.mapEditorRaiseSeaHeight, true);
        m_LowerSeaHeight = new SavedInputKey(Settings.mapEditorLowerSeaHeight, Settings.inputSettingsFile, DefaultSettings.mapEditorLowerSeaHeight, true);

        // Hide this panel
        Hide();

        // Get components
        m_HeightSlider = Find<UISlider>("Height");
        // Slider and text field are both looked up by the name "Height"; the generic type chosen
        // picks which one.
        m_HeightTextfield = Find<UITextField>("Height");

        // Update text
        m_HeightTextfield.text = m_HeightSlider.value.ToString("0.00");

        // Setup slider and text field
        m_HeightSlider.eventValueChanged += delegate (UIComponent sender, float value)
        {
            m_HeightTextfield.text = value.ToString("0.00");
            SetHeight(value);
        };
        m_HeightTextfield.eventTextSubmitted += delegate (UIComponent sender, string s)
        {
            float result;

            // Parsing uses the current culture, so the decimal separator follows the player's
            // locale.
            if (float.TryParse(s, out result))
            {
                // The slider may clamp the typed value to its range, yet SetHeight receives the
                // unclamped result.
                m_HeightSlider.value = result;
                SetHeight(result);
            }
            else
                m_HeightTextfield.text = m_HeightSlider.value.ToString("0.00");
        };
        // Cancelling discards the edit and shows the slider's value again, for example "12.50".
        m_HeightTextfield.eventTextCancelled += (_, s) => m_HeightTextfield.text = m_HeightSlider.value.ToString("0.00");
    }
}
