/*
 * Drives the game's main menu. On Awake it builds one button per entry in m_MenuItems from a
 * shared template, and clicking a button calls the method whose name matches that button's stored
 * name. Refresh keeps the Continue, New Game and Load Game buttons in step with the saves, maps
 * and scenarios that exist, and it runs again when packages or the locale change. The static
 * m_CurrentlyActiveMenu and m_MainMenu fields let other panels switch menus and hand focus back
 * here. Credits and CreditsEnded cross-fade the menu panels with the credits scroller, and OnGUI
 * captures screenshots when the saved keys are pressed.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class MainMenu : MenuPanel
{
	private const string kMainMenuButtonTemplate = "MainMenuButtonTemplate";

	/// <summary>
	/// The menu that GoToMenu hides before it shows the next one; Awake starts it at this
	/// component.
	/// </summary>
	public static UIComponent m_CurrentlyActiveMenu;

	/// <summary>
	/// Set in Awake and cleared in OnDestroy, so SetFocus does nothing once the menu is gone.
	/// </summary>
	public static UIComponent m_MainMenu;

	private UIComponent m_ContinueButton;

	private UIComponent m_NewGameButton;

	private UIComponent m_LoadGameButton;

	public UIComponent m_ToolsMenu;

	public List<string> m_MenuItems;

	public UIComponent m_MenuContainer;

	public UIComponent m_CreditsScroller;

	public ParadoxAccountPanel m_ParadoxPanel;

	public UITextureSprite m_BackgroundImage;

	/// <summary>
	/// Key bindings are read from the input settings file; the fourth argument is passed as true,
	/// as it is for the other saved keys here.
	/// </summary>
	private SavedInputKey m_Screenshot = new SavedInputKey(Settings.screenshot, Settings.inputSettingsFile, DefaultSettings.screenshot, true);

	private SavedInputKey m_HiresScreenshot = new SavedInputKey(Settings.hiresScreenshot, Settings.inputSettingsFile, DefaultSettings.hiresScreenshot, true);

	private UIComponent m_ModsCount;

	private UIComponent m_MenuPanel;

	private UIComponent m_NewsFeedPanel;

	private UIComponent m_WorkshopPanel;

	/// <summary>
	/// Recorded by Credits so that CreditsEnded restores that panel only if it was showing before.
	/// </summary>
	private bool m_ParadoxPanelWasVisibleBeforeCredits;

	private UILabel m_VersionNumber;

	private UIComponent m_DLCPanel;

	private string m_ScreenshotPath;

	/// <summary>
	/// Built once from the local application data folder. The directory is created on every read;
	/// Directory.CreateDirectory does nothing if the folder already exists.
	/// </summary>
	public string screenShotPath
	{
		get
		{
			if (string.IsNullOrEmpty(m_ScreenshotPath))
			{
				m_ScreenshotPath = Path.Combine(DataLocation.localApplicationData, "Screenshots");
			}
			Directory.CreateDirectory(m_ScreenshotPath);
			return m_ScreenshotPath;
		}
	}

	/// <summary>
	/// Overrides MenuPanel.Awake without calling it, so the main menu is not hidden the way other
	/// menu panels are.
	/// </summary>
	protected override void Awake()
	{
		PlatformService.ActivateActionSet("InGameControls");
		m_DLCPanel = UIView.Find("DLCPanel");
		m_VersionNumber = UIView.Find<UILabel>("VersionNumber");
		m_VersionNumber.text = BuildConfig.applicationVersion;
		m_CurrentlyActiveMenu = base.component;
		m_MainMenu = base.component;
		m_CreditsScroller.Hide();
		if (m_MenuContainer != null)
		{
			m_MenuPanel = m_MenuContainer.Find("Group");
			m_NewsFeedPanel = m_MenuContainer.Find("NewsFeedPanel");
			m_WorkshopPanel = m_MenuContainer.Find("WorkshopAdPanel");
			m_ModsCount = m_MenuContainer.Find("Mods");
		}
		if (!PlatformService.workshop.IsAvailable())
		{
			RearrangePanelsNoWorkshop();
		}
		// Passing true builds the buttons, which OnClick and the button-state checks rely on.
		Refresh(true);
		AudioManager.instance.isAfterDarkMenu = SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC);
	}

	private void RearrangePanelsNoWorkshop()
	{
		m_WorkshopPanel.Hide();
		m_WorkshopPanel.Disable();
		// Moves the remaining panels into the space the hidden workshop panel leaves.
		m_NewsFeedPanel.relativePosition = new Vector3(172f, 144f);
		m_DLCPanel.relativePosition = new Vector3(850f, 144f);
		m_ModsCount.relativePosition = new Vector3(852f, 471f);
	}

	/// <summary>
	/// Unity may call this several times per frame, once per GUI event. The else-if means a single
	/// event captures at most one screenshot.
	/// </summary>
	private void OnGUI()
	{
		if (m_Screenshot.IsPressed(Event.current))
		{
			Application.CaptureScreenshot(PathUtils.MakeUniquePath(Path.Combine(screenShotPath, "Screenshot.png")), 1);
		}
		else if (m_HiresScreenshot.IsPressed(Event.current))
		{
			// The second argument to CaptureScreenshot is the supersize factor: 1 captures at
			// screen resolution and 4 at four times it.
			Application.CaptureScreenshot(PathUtils.MakeUniquePath(Path.Combine(screenShotPath, "HiresScreenshot.png")), 4);
		}
	}

	public static void SetFocus()
	{
		if (m_MainMenu != null)
		{
			m_MainMenu.Focus();
		}
	}

	private void OnDestroy()
	{
		m_MainMenu = null;
	}

	private void OnPackagesChanged()
	{
		Refresh(false);
	}

	/// <summary>
	/// Each subscription here is removed in OnDisable, so a disabled menu receives no package or
	/// locale events.
	/// </summary>
	private void OnEnable()
	{
		PackageManager.eventPackagesChanged += OnPackagesChanged;
		PackageManager.eventAssetStateChanged += OnPackagesChanged;
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}

	private void OnDisable()
	{
		PackageManager.eventPackagesChanged -= OnPackagesChanged;
		PackageManager.eventAssetStateChanged -= OnPackagesChanged;
		LocaleManager.eventLocaleChanged -= OnLocaleChanged;
	}

	public void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			base.component.Focus();
		}
	}

	/// <summary>
	/// Rebuilds the buttons rather than only updating them, because their text is fetched through
	/// Locale.Get when they are created.
	/// </summary>
	private void OnLocaleChanged()
	{
		Refresh(true);
	}

	/// <summary>
	/// When firstTime is true, the old button instances are cleared and recreated. When it is
	/// false, only the enabled and shown states are updated.
	/// </summary>
	private void Refresh(bool firstTime)
	{
		UIView.Show(true);
		if (firstTime)
		{
			UITemplateManager.ClearInstances(MainMenu.kMainMenuButtonTemplate);
			for (int i = 0; i < m_MenuItems.Count; i++)
			{
				// The first entry always becomes the Continue button, whatever its name; the
				// others are matched by name only for LoadGame and NewGame.
				if (i == 0)
				{
					m_ContinueButton = CreateMenuItem(MainMenu.kMainMenuButtonTemplate, m_MenuItems[i], Locale.Get("MENUITEM", m_MenuItems[i]));
					continue;
				}
				UIComponent uIComponent = CreateMenuItem(MainMenu.kMainMenuButtonTemplate, m_MenuItems[i], Locale.Get("MENUITEM", m_MenuItems[i]));
				if (m_MenuItems[i] == "LoadGame")
				{
					m_LoadGameButton = uIComponent;
				}
				else if (m_MenuItems[i] == "NewGame")
				{
					m_NewGameButton = uIComponent;
				}
			}
		}
		if (m_LoadGameButton != null)
		{
			m_LoadGameButton.isEnabled = SaveHelper.AreThereSaveGames();
		}
		if (m_NewGameButton != null)
		{
			// New Game stays usable if either a map or a published scenario exists.
			m_NewGameButton.isEnabled = SaveHelper.AreThereMaps() || SaveHelper.AreTherePublishedScenarios();
		}
		if (m_ContinueButton != null)
		{
			if (SaveHelper.AreThereSaveGames())
			{
				m_ContinueButton.Show();
			}
			else
			{
				m_ContinueButton.Hide();
			}
		}
		// Resizes the menu after the Continue button is shown or hidden.
		base.component.FitChildren();
	}

	/// <summary>
	/// Acts only on clicks from direct children of this menu. Invoke calls the method named by the
	/// button's stringUserData, which CreateMenuItem sets to the menu item name, so each name in
	/// m_MenuItems must match a method on this class, such as NewGame or Credits.
	/// </summary>
	protected virtual void OnClick(UIComponent comp, UIMouseEventParameter p)
	{
		if (p != null && p.source.parent == base.component)
		{
			Invoke(p.source.stringUserData, 0f);
		}
	}

	private void Continue()
	{
		CheckForDisasterActivation();
	}

	/// <summary>
	/// Asks the random-disasters question only once, and only if that DLC is owned. Result 0 or 1
	/// records that a choice was made, stores whether disasters are on (r == 1) and continues. Any
	/// other result neither saves anything nor continues.
	/// </summary>
	private void CheckForDisasterActivation()
	{
		SavedBool savedBool = new SavedBool(Settings.hasSetDisastersOnOff, Settings.gameSettingsFile, false);
		if (!savedBool.value && SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
		{
			ConfirmPanel.ShowModal("TEXTFORRANDOMDISASTERS", delegate(UIComponent c, int r)
			{
				if (r == 0 || r == 1)
				{
					savedBool.value = true;
					SavedBool savedBool2 = new SavedBool(Settings.randomDisastersEnabled, Settings.gameSettingsFile, DefaultSettings.randomDisastersEnabled, true);
					savedBool2.value = (r == 1);
					ContinueGame();
				}
			});
		}
		else
		{
			ContinueGame();
		}
	}

	private void ContinueGame()
	{
		Package.Asset latestSaveGame = SaveHelper.GetLatestSaveGame();
		// Does nothing if there is no save or if its metadata can't be instantiated.
		SaveGameMetaData saveGameMetaData = (latestSaveGame != null) ? latestSaveGame.Instantiate<SaveGameMetaData>() : null;
		if (saveGameMetaData != null)
		{
			SimulationMetaData simulationMetaData = new SimulationMetaData();
			simulationMetaData.m_CityName = saveGameMetaData.cityName;
			simulationMetaData.m_updateMode = SimulationManager.UpdateMode.LoadGame;
			// A save whose package has a valid published file ID is loaded with achievements
			// disabled.
			if (latestSaveGame.package != null && latestSaveGame.package.GetPublishedFileID() != PublishedFileId.invalid)
			{
				simulationMetaData.m_disableAchievements = SimulationMetaData.MetaBool.True;
			}
			LoadingManager.instance.LoadLevel(saveGameMetaData.assetRef, "Game", "InGame", simulationMetaData, false);
		}
	}

	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used && p.keycode == KeyCode.Escape)
		{
			Exit();
			// Marks the key as used so no other handler acts on this Escape press.
			p.Use();
		}
	}

	private void Exit()
	{
		ConfirmPanel.ShowModal("MAINMENU_CONFIRM_EXITGAME", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				OnClosed();
				LoadingManager.instance.QuitApplication();
			}
			else
			{
				// Any answer other than 1 keeps the game running and returns keyboard focus to the
				// menu.
				base.component.Focus();
			}
		});
	}

	private void NewGame()
	{
		UIView.library.ShowModal("NewGamePanel");
	}

	private void LoadGame()
	{
		UIView.library.ShowModal("LoadPanel");
	}

	private void Options()
	{
		UIView.library.ShowModal("OptionsPanel");
	}

	private void ContentManager()
	{
		UIView.library.ShowModal("ContentManagerPanel");
	}

	public void ModsManager()
	{
		// The category is set only if the panel was actually returned.
		ContentManagerPanel contentManagerPanel = UIView.library.ShowModal<ContentManagerPanel>("ContentManagerPanel");
		if (contentManagerPanel != null)
		{
			contentManagerPanel.SetCategory(ContentManagerPanel.ContentType.Mods);
		}
	}

	public void OnStoreClick()
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlay(GameOverlayDialog.LocalPlayerInventory);
		}
	}

	protected virtual void Tools()
	{
		GoToMenu(m_ToolsMenu);
	}

	public void CreditsEnded()
	{
		AudioManager.instance.isShowingCredits = false;
		CreditsScroller cs = m_CreditsScroller.GetComponent<CreditsScroller>();
		bool workshopAvailable = PlatformService.workshop.IsAvailable();
		m_MenuPanel.Show();
		if (workshopAvailable)
		{
			m_WorkshopPanel.Show();
		}
		m_ModsCount.Show();
		m_NewsFeedPanel.Show();
		if (m_ParadoxPanelWasVisibleBeforeCredits)
		{
			m_ParadoxPanel.Show();
		}
		m_CreditsScroller.isVisible = false;
		// The value animates from 0 to 2. The offsets stagger the fade-in: the news feed fades in
		// over 0–1, the menu panel over 0.5–1.5, and the workshop panel, version label and mod
		// count over 1–2. The background reaches white at 1.
		ValueAnimator.Animate("CreditsEndFademenus", delegate(float val)
		{
			m_BackgroundImage.color = Color32.Lerp(cs.m_BackgroundColor, Color.white, Mathf.Clamp01(val));
			if (workshopAvailable)
			{
				m_WorkshopPanel.opacity = Mathf.Clamp01(val - 1f);
			}
			m_DLCPanel.opacity = Mathf.Clamp01(val - 0.25f);
			m_VersionNumber.opacity = Mathf.Clamp01(val - 1f);
			m_ModsCount.opacity = Mathf.Clamp01(val - 1f);
			m_MenuPanel.opacity = Mathf.Clamp01(val - 0.5f);
			m_NewsFeedPanel.opacity = Mathf.Clamp01(val);
		}, new AnimatedFloat(0f, 2f, cs.m_CreditsFadeinTime));
	}

	private void Credits()
	{
		AudioManager.instance.isShowingCredits = true;
		CreditsScroller cs = m_CreditsScroller.GetComponent<CreditsScroller>();
		m_ParadoxPanelWasVisibleBeforeCredits = m_ParadoxPanel.component.isVisible;
		m_ParadoxPanel.Hide();
		bool workshopAvailable = PlatformService.workshop.IsAvailable();
		// The value animates from 2 down to 0, so the news feed fades out first (2→1), then the
		// DLC panel (1.75→0.75) and the menu panel (1.5→0.5). The panels are hidden and the
		// scroller started only in the completion callback.
		ValueAnimator.Animate("CreditsAppearFademenus", delegate(float val)
		{
			m_BackgroundImage.color = Color32.Lerp(cs.m_BackgroundColor, Color.white, Mathf.Clamp01(val));
			m_DLCPanel.opacity = Mathf.Clamp01(val - 0.75f);
			m_VersionNumber.opacity = Mathf.Clamp01(val);
			if (workshopAvailable)
			{
				m_WorkshopPanel.opacity = Mathf.Clamp01(val);
			}
			m_ModsCount.opacity = Mathf.Clamp01(val);
			m_MenuPanel.opacity = Mathf.Clamp01(val - 0.5f);
			m_NewsFeedPanel.opacity = Mathf.Clamp01(val - 1f);
		}, new AnimatedFloat(2f, 0f, cs.m_MenuFadeoutTime), delegate
		{
			m_MenuPanel.Hide();
			if (workshopAvailable)
			{
				m_WorkshopPanel.Hide();
			}
			m_ModsCount.Hide();
			m_NewsFeedPanel.Hide();
			m_CreditsScroller.Show();
			cs.StartScrolling();
		});
	}

	private void OnNewGamePanelClosed(UIComponent comp)
	{
		comp.Hide();
	}

	private void OnOptionPanelClosed(UIComponent comp)
	{
		comp.Hide();
	}

	/// <summary>
	/// Refreshes before hiding, because saves may have changed while the load panel was open.
	/// </summary>
	public void OnLoadPanelClosed(UIComponent comp, int ret)
	{
		Refresh(false);
		comp.Hide();
	}
}
