/*
 * Tab panel for starting a new game. Whenever the panel becomes visible, the scenario and map tabs
 * are enabled only if scenarios or maps exist. Hiding it returns focus to the main menu.
 */
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class NewGameMainPanel : ToolsModifierControl
{
	private UIButton m_chooseScenario;

	private UIButton m_chooseMap;

	private void Start()
	{
		m_chooseScenario = Find<UIButton>("TabChooseScenario");
		m_chooseMap = Find<UIButton>("TabChooseMap");
	}

	/// <summary>
	/// Refreshes on every show, so the tabs track content that was added or removed since the panel
	/// was last open.
	/// </summary>
	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			Refresh();
			base.component.CenterToParent();
			base.component.Focus();
		}
		else
		{
			MainMenu.SetFocus();
		}
	}

	private void Refresh()
	{
		m_chooseScenario.isEnabled = SaveHelper.AreTherePublishedScenarios();
		if (!m_chooseScenario.isEnabled)
		{
			// A disabled tab shows a tooltip explaining that nothing is available, and the tooltip
			// is cleared when the tab is usable again.
			m_chooseScenario.tooltip = Locale.Get("NEWGAME_NOSCENARIOS");
		}
		else
		{
			m_chooseScenario.tooltip = string.Empty;
		}
		m_chooseMap.isEnabled = SaveHelper.AreThereMaps();
		if (!m_chooseMap.isEnabled)
		{
			m_chooseMap.tooltip = Locale.Get("NEWGAME_NOMAPS");
		}
		else
		{
			m_chooseMap.tooltip = string.Empty;
		}
	}

	public void OnClosed()
	{
		// Hides by the fixed name NewGamePanel with result -1; this class isn't a MenuPanel, so
		// the name is not taken from its type.
		UIView.library.Hide("NewGamePanel", -1);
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
