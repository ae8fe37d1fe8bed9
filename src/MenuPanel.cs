/*
 * Base class for menu panels. Each panel starts hidden in Awake and takes focus in Start if it is
 * already visible. The static GoToMenu swaps the shared active menu.
 */
using ColossalFramework.UI;
using UnityEngine;

public abstract class MenuPanel : UICustomControl
{
	protected virtual void Awake()
	{
		base.component.Hide();
	}

	private void Start()
	{
		Initialize();
	}

	protected virtual void Initialize()
	{
		if (base.component.isVisible)
		{
			base.component.Focus();
		}
	}

	public virtual void OnClosed()
	{
		// Hides the library panel named after this concrete type and returns -1 to the modal
		// caller.
		UIView.library.Hide(GetType().Name, -1);
	}

	public static void GoToMenu(UIComponent comp)
	{
		// MainMenu.m_CurrentlyActiveMenu must already be set, which MainMenu.Awake does.
		MainMenu.m_CurrentlyActiveMenu.Hide();
		MainMenu.m_CurrentlyActiveMenu = comp;
		comp.Show();
		comp.Focus();
	}

	protected virtual UIComponent CreateMenuItem(string menuItemPrefab, string menuItemName, string localizedText)
	{
		return CreateMenuItem(menuItemPrefab, menuItemName, localizedText, base.component);
	}

	/// <summary>
	/// The button's stringUserData holds menuItemName, which MainMenu.OnClick uses to pick the
	/// method to invoke. Components that are not buttons get neither text nor user data.
	/// </summary>
	protected virtual UIComponent CreateMenuItem(string menuItemPrefab, string menuItemName, string localizedText, UIComponent parent)
	{
		GameObject asGameObject = UITemplateManager.GetAsGameObject(menuItemPrefab);
		asGameObject.name = menuItemName;
		UIComponent uIComponent = parent.AttachUIComponent(asGameObject);
		UIButton uIButton = uIComponent as UIButton;
		if (uIButton != null)
		{
			uIButton.text = localizedText;
			uIButton.stringUserData = menuItemName;
		}
		return uIComponent;
	}
}
