/*
 * Keeps a slider and a text field showing one whole-number probability from 0 to 100. Slider moves
 * and submitted text both go through the probability setter, which clamps the value, updates both
 * controls with the slider handler detached, then raises EventProbabilityChanged.
 */
using ColossalFramework.UI;
using UnityEngine;

public class DisasterProbabilityPanel : UICustomControl
{
    public delegate void EventProbabilityChangedHandler(DisasterProbabilityPanel source); 
    public event EventProbabilityChangedHandler EventProbabilityChanged;

    private UISlider m_Slider;
    private UILabel m_NameLabel;
    private UITextField m_Prob;

    public string label
    {
        get { return m_NameLabel.text; }
        set { m_NameLabel.text = value; }
    }

    public int probability
    {
        get { return (int)m_Slider.value; }
        set
        {
            // Out-of-range input is pinned, so typing 150 gives 100 and -5 gives 0.
            int clampedValue = Mathf.Clamp(value, 0, 100);
            
            // Detaching first stops the slider's own change event from re-entering this setter
            // while its value is set.
            UnBindEvents();

            m_Slider.value = clampedValue;
            m_Prob.text = clampedValue.ToString();

            BindEvents();
            OnProbabilityChanged();
        }
    }

    public void Awake()
    {
        m_Slider = component.Find<UISlider>("Slider");
        m_Slider.eventValueChanged += OnSliderValueChanged;
        m_Prob = component.Find<UITextField>("Prob");
        m_Prob.eventTextSubmitted += OnTextSubmitted;
        m_NameLabel = component.Find<UILabel>("Name");
    }

    private void BindEvents()
    {
        // Removing before adding leaves exactly one subscription, even if the handler is already
        // attached.
        UnBindEvents();
        m_Slider.eventValueChanged += OnSliderValueChanged;
    }

    private void UnBindEvents()
    {
        m_Slider.eventValueChanged -= OnSliderValueChanged;
    }

    private void OnTextSubmitted(UIComponent comp, string value)
    {
        int intValue;
        if (!int.TryParse(value, out intValue))
        {
            // Text that does not parse as an integer becomes 0.
            intValue = 0;
        }
        probability = intValue;
    }

    private void OnSliderValueChanged(UIComponent comp, float value)
    {
        // Slider values are rounded to the nearest whole number, so 42.6 becomes 43.
        probability = Mathf.RoundToInt(value);
    }

    private void OnProbabilityChanged()
    {
        if (EventProbabilityChanged != null)
        {
            EventProbabilityChanged(this);
        }
    }
}
