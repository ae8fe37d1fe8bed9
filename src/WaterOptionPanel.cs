/*
 * Edits the water tool's capacity through a slider and a text field kept in step with each other,
 * plus two saved hotkeys that step the slider. Slider changes write two-decimal text and set the
 * tool capacity. Submitted text that parses moves the slider and sets the capacity; text that
 * fails to parse, or is cancelled, is reset from the slider. The key handler is attached to UI
 * input while the panel is visible and detached when it is hidden.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class WaterOptionPanel : ToolsModifierControl
{
    /// <summary>
    /// Step applied per hotkey press; for example, 0.50 becomes 0.60 on increase.
    /// </summary>
    private static readonly float kCapacityInterval = .1f;
    private SavedInputKey m_IncreaseCapacity;
    private SavedInputKey m_DecreaseCapacity;
    private UISlider m_CapacitySlider;
    private UITextField m_CapacityTextfield;
    
	public WaterOptionPanel()
    {
    }

    public void Show()
    {
        component.Show();
    }

    public void Hide()
    {
        component.Hide();
    }

    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            UIInput.eventProcessKeyEvent += new UIInput.ProcessKeyEventHandler(ProcessKeyEvent);
        }
        else
        {
            UIInput.eventProcessKeyEvent -= new UIInput.ProcessKeyEventHandler(ProcessKeyEvent);
        }
    }

    private void ProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
    {
        // Only key-down events step the value, so releasing the key does not step it again.
        if (eventType != EventType.KeyDown)
        {
            return;
        }
        if (m_IncreaseCapacity.IsPressed(eventType, keyCode, modifiers))
        {
            // Changing the slider value raises its value-changed handler, which updates the text
            // and the tool.
            m_CapacitySlider.value += kCapacityInterval;
        }
        else if (m_DecreaseCapacity.IsPressed(eventType, keyCode, modifiers))
        {
            m_CapacitySlider.value -= kCapacityInterval;
        }
    }

    private void SetCapacity(float capacity)
    {
        // Nothing is set when no WaterTool is available.
        WaterTool tool = GetTool<WaterTool>();
        if (tool != null)
        {
            tool.m_capacity = capacity;
        }
    }

    private void Awake()
    {
        this.m_IncreaseCapacity = new ColossalFramework.SavedInputKey(Settings.mapEditorIncreaseCapacity, Settings.inputSettingsFile, DefaultSettings.mapEditorIncreaseCapacity, true);
        this.m_DecreaseCapacity = new ColossalFramework.SavedInputKey(Settings.mapEditorDecreaseCapacity, Settings.inputSettingsFile, DefaultSettings.mapEditorDecreaseCapacity, true);
        this.Hide();

        m_CapacitySlider = Find<UISlider>("Capacity");
        m_CapacityTextfield = Find<UITextField>("Capacity");
        // The text field starts in the slider's initial value, in two-decimal form.
        this.m_CapacityTextfield.text = this.m_CapacitySlider.value.ToString("0.00");
        
        this.m_CapacitySlider.eventValueChanged += (UIComponent sender, float value) =>
        {
            this.m_CapacityTextfield.text = value.ToString("0.00");
            SetCapacity(value);
        };

        m_CapacityTextfield.eventTextSubmitted += (UIComponent sender, string s) =>
        {
            float resultado;
            if (float.TryParse(s, out resultado))
            {
                // Setting the slider also raises its handler, which rewrites the text in
                // two-decimal form and sets the capacity.
                m_CapacitySlider.value = resultado;
                SetCapacity(resultado);
            }
            else
            {
                this.m_CapacityTextfield.text = this.m_CapacitySlider.value.ToString("0.00");
            }
        };

        m_CapacityTextfield.eventTextCancelled += (UIComponent sender, string s) =>
        {
            this.m_CapacityTextfield.text = this.m_CapacitySlider.value.ToString("0.00");
        };
    }
}
