/*
 * Modal disclaimer dialog. ShowModal opens it with a callback, then fills a localized message and
 * presets the don't-show checkbox. Closing it hands the callback 0 for no, 1 for yes, and 2 for
 * yes with the checkbox ticked.
 */
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class DisclaimerPanel : MenuPanel
{
	public static void ShowModal(string localeID, bool check, UIView.ModalPoppedReturnCallback callback)
	{
		var comp = UIView.library.ShowModal<DisclaimerPanel>("DisclaimerPanel", callback);
		// Values are set after showing, on the instance the library returned.
		comp.SetValues(localeID, check);
	}

	private void SetValues(string localeID, bool check)
	{
		Find<UICheckBox>("DontShow").isChecked = check;
		Find<UILabel>("Message").text = Locale.Get("DISCLAIMER_MESSAGE", localeID);
	}

	private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
	{
		// When the panel itself gains focus, focus moves on to the Ok button.
		if (p.gotFocus == component)
		{
			var button = Find<UIButton>("Ok");
			button.Focus();
		}
	}

    protected virtual void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			component.Focus();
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
				OnYes();
			}
		}
	}

	public virtual void OnNo()
	{
		UIView.library.Hide(GetType().Name, 0);
	}

	public virtual void OnYes()
	{
		if (Find<UICheckBox>("DontShow").isChecked)
		{
			UIView.library.Hide(GetType().Name, 2);
		}
		else
		{
			UIView.library.Hide(GetType().Name, 1);
		}
	}
}
