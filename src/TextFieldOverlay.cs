/*
 * Modal text editor used by message effect items. ShowTextField loads the text, selects all of it,
 * remembers the requesting item and centres the overlay. Done returns the typed text to that item,
 * Cancel returns an empty string, and the item itself hides the overlay.
 */
using ColossalFramework.UI;

public class TextFieldOverlay : UICustomControl
{
	UIButton m_done;
	UIButton m_cancel;
	UITextField m_textField;
	EffectItemMessage m_currentEffectItem;
	
	void Awake()
	{
		m_done = Find<UIButton>("Done");
		m_cancel = Find<UIButton>("Cancel");
		m_textField = Find<UITextField>("TextField");

		m_done.eventClicked += OnDoneClicked;
		m_cancel.eventClicked += OnCancelClicked;
	}

	public void ShowTextField(EffectItemMessage effectItem, string text)
	{
		m_textField.text = text;
		m_textField.SelectAll();
		// Only one requesting item is held; each call replaces the previous one.
		m_currentEffectItem = effectItem;

		this.component.CenterToParent();
	}

	void OnDoneClicked(UIComponent component, UIMouseEventParameter eventParam)
	{
		m_currentEffectItem.OnTextOverLaySubmitted(m_textField.text);
	}

	void OnCancelClicked(UIComponent component, UIMouseEventParameter eventParam)
	{
		m_currentEffectItem.OnTextOverLaySubmitted(string.Empty);
	}
}
