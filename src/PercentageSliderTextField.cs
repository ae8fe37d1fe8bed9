/*
 * Keeps a text field and a slider in step. A submitted integer sets the slider, and every slider
 * change rewrites the text. Each handler unsubscribes the other's event while it writes.
 */
using ColossalFramework.UI;
using UnityEngine;

[RequireComponent(typeof(UITextField))]
public class PercentageSliderTextField : MonoBehaviour
{
  private UITextField m_textField;

  public UISlider m_slider;

  void Awake()
  {
    m_textField = GetComponent<UITextField>();
    m_textField.eventTextSubmitted += this.OnTextSubmitted;
    m_slider.eventValueChanged += this.OnSliderValueChanged;

    // Fills the text from the slider's starting value; the arguments are unused.
    OnSliderValueChanged(null, 0);
  }

  void OnTextSubmitted(UIComponent component, string value)
  {
    m_slider.eventValueChanged -= this.OnSliderValueChanged;

    int num;

    // Text that does not parse as an integer leaves the slider unchanged.
    if(int.TryParse(value, out num))
      m_slider.value = num;

    m_slider.eventValueChanged += this.OnSliderValueChanged;

    // Rewrites the text from the slider, so invalid input is replaced by the current value.
    OnSliderValueChanged(null, 0);
  }

  void OnSliderValueChanged(UIComponent component, float value)
  {
    m_textField.eventTextSubmitted -= this.OnTextSubmitted;

    m_textField.text = m_slider.value.ToString();

    m_textField.eventTextSubmitted += this.OnTextSubmitted;
  }
}
