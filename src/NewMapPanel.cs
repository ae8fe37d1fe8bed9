/*
 * Hosts the new-map theme tabs and exposes its invert-traffic checkbox to the theme panels. It
 * re-centres itself when shown or when the resolution changes, and closes on Escape.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class NewMapPanel : UICustomControl
{
	[SerializeField]
	private UICheckBox m_InvertTrafficCheckBox;

	public bool InvertTraffic
	{
		get {
			return m_InvertTrafficCheckBox.isChecked;
		}
	}

	private void Awake()
	{
		UITabstrip tabstrip = base.Find<UITabstrip>("Tabstrip");
		// Starts with no tab selected.
		tabstrip.selectedIndex = -1;
	}

	public void OnClosed()
	{
		UIView.library.Hide(GetType().Name, -1);
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			base.component.CenterToParent();
			base.component.Focus();
		}
		else
		{
			// When hidden, focus goes back to the tools menu.
			ToolsMenu.SetFocus();
		}
	}

	private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
	{
		base.component.CenterToParent();
	}

	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used && p.keycode == KeyCode.Escape)
		{
			OnClosed();
			p.Use();
		}
	}
}
