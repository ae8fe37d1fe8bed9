/*
 * Shows a modal question whose title and message come either from locale entries or from given
 * text, and turns the panel's buttons and keys into a result for the modal callback. Escape goes
 * to the base close path and Return counts as yes; OnYes and OnNo hide the panel by its type name
 * with the result value.
 */
using System;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

// A modal yes/no question; the callback gets 1 for yes, 0 for no and -1 when closed.
public class ConfirmPanel : MenuPanel
{
	private BindPropertyByKey m_Binding;

	protected override void Initialize()
	{
		base.Initialize();
		m_Binding = GetComponent<BindPropertyByKey>();
		component.eventVisibilityChanged += OnVisibilityChanged;
		component.eventKeyDown += OnKeyDown;
	}

	// Title and message from the locale entries of the id.
	public static void ShowModal(string id, UIView.ModalPoppedReturnCallback callback)
	{
		ShowModal(Locale.Get(id, "Title"), Locale.Get(id, "Message"), callback);
	}

	public static void ShowModal(string title, string message, UIView.ModalPoppedReturnCallback callback)
	{
		ConfirmPanel panel = UIView.library.ShowModal<ConfirmPanel>("ConfirmPanel", callback);
		panel.SetMessage(title, message);
	}

	public virtual void SetMessage(string title, string message)
	{
		// The binding may be missing if SetMessage runs before Initialize, so it is looked up
		// again here.
		if ((object)m_Binding == null)
		{
			m_Binding = GetComponent<BindPropertyByKey>();
		}
		if ((object)m_Binding != null)
		{
			m_Binding.SetProperties(TooltipHelper.Format("title", title, "message", message));
		}
	}

	protected virtual void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			// Focus is taken on show so that the key handler receives Escape and Return.
			component.Focus();
		}
	}

	protected virtual void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		// A key already used by another handler is ignored, so one press never answers twice.
		if (p.used)
		{
			return;
		}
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

	public void OnYes()
	{
		// Hiding by the runtime type name also works for subclasses registered under their own
		// name.
		UIView.library.Hide(GetType().Name, 1);
	}

	public void OnNo()
	{
		UIView.library.Hide(GetType().Name, 0);
	}
}
