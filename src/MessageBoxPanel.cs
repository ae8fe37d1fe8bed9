/*
 * Shows a localized modal message. ShowModal opens the library panel and fills its caption and
 * text from the locale ID, inserting the format values into the text. Escape closes with result
 * -1, and Enter or OK closes with result 0.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class MessageBoxPanel : MenuPanel
{
	public static void ShowModal(string localeID, UIView.ModalPoppedReturnCallback callback, bool showClose = false, params string[] format)
	{
		MessageBoxPanel messageBoxPanel = UIView.library.ShowModal<MessageBoxPanel>("MessageBoxPanel", callback);
		messageBoxPanel.SetValues(localeID, showClose, format);
	}

	private void SetValues(string localeID, bool showClose, params string[] format)
	{
		// StringUtils.SafeFormat inserts the format values into the localized message; the caption
		// is used unformatted.
		Find<UILabel>("Message").text = StringUtils.SafeFormat(Locale.Get(localeID, "Message"), format);
		Find<UILabel>("Caption").text = Locale.Get(localeID, "Title");
		UIButton uIButton = Find<UIButton>("Close");
		if (uIButton != null)
		{
			uIButton.isVisible = showClose;
		}
	}

	private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
	{
		// Forwards focus from the panel itself to the Ok button, so Enter and Escape work as soon
		// as the panel opens.
		if (p.gotFocus == base.component)
		{
			UIButton uIButton = Find<UIButton>("Ok");
			uIButton.Focus();
		}
	}

	protected virtual void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			base.component.Focus();
		}
	}

	protected virtual void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used)
		{
			if (p.keycode == KeyCode.Escape)
			{
				p.Use();
				OnClosed();
			}
			else if (p.keycode == KeyCode.Return)
			{
				p.Use();
				OnOK();
			}
		}
	}

	public virtual void OnOK()
	{
		UIView.library.Hide(GetType().Name, 0);
	}
}
