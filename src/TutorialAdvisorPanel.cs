/*
 * Runs the advisor popup docked to the toolbar. It shows a localized title and text, an icon and
 * an optional picture, animates out of the toolbar's advisor button and back into it, and can hide
 * itself after a timeout. Awake finds the child controls, publishes the single instance and hides
 * the panel. Start caches the toolbar, container and trigger button that Show, Hide and LateUpdate
 * depend on, so it has to run before them. Show and SetTimeout reset the timer state that
 * LateUpdate checks every frame, and hovering restarts the timer. Level-load and locale-change
 * events are subscribed only while the panel is enabled.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System.Collections;
using UnityEngine;

public class TutorialAdvisorPanel : UICustomControl
{
	public float m_ShowHideTime = 0.15f;

	public AudioClip m_NotificationSound;

	/// <summary>
	/// These two anchors are the possible resting positions; desiredPosition chooses between them
	/// based on where the toolbar container sits.
	/// </summary>
	public Transform m_LocationHelperOthers;

	public Transform m_LocationHelper169;

	protected UIComponent m_TSBar;

	protected UIComponent m_TSContainer;

	/// <summary>
	/// LateUpdate compares this realtime stamp plus m_Timeout with the current time; a timeout of 0
	/// or less turns off automatic hiding.
	/// </summary>
	private float m_LastShown;

	private float m_Timeout;

	/// <summary>
	/// Set by OnClose and cleared by SetTimeout. It makes isOpen false while the hide animation is
	/// still running and stops hover from bringing the panel back.
	/// </summary>
	private bool m_IsClosing;

	/// <summary>
	/// Stops LateUpdate from starting the timed hide again on every frame once it has begun.
	/// </summary>
	private bool m_IsFadingOut;

	private UIMultiStateButton m_Trigger;

	private UILabel m_Title;

	private UISprite m_Icon;

	private UILabel m_Text;

	private UISprite m_Sprite;

	private Vector2 m_StartSize;

	/// <summary>
	/// Keeps the current message key so OnLocaleChanged can reload the same message in the new
	/// language.
	/// </summary>
	private string m_LocaleID = "Default";

	private static TutorialAdvisorPanel sInstance;

	public static string GetSpriteName(string name)
	{
		// Example: "Welcome" becomes "WelcomeAdvisor".
		return name + "Advisor";
	}

	private void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		// The welcome message appears only for new games started from a map or a scenario; other
		// load modes show nothing.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario)
		{
			StartCoroutine(ShowWelcome());
		}
	}

	public bool isVisible
	{
		get
		{
			return component.isVisible;
		}
	}

	private void OnEnable()
	{
		// If no LoadingManager exists when the panel is enabled, no level-load handler is
		// attached, so OnLevelLoaded will not fire for this enable.
		if (Singleton<LoadingManager>.exists)
		{
			LoadingManager instance = Singleton<LoadingManager>.instance;
			instance.m_levelLoaded += new LoadingManager.LevelLoadedHandler(OnLevelLoaded);
		}
		LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
	}

	private void OnDisable()
	{
		if (Singleton<LoadingManager>.exists)
		{
			LoadingManager instance = Singleton<LoadingManager>.instance;
			instance.m_levelLoaded -= new LoadingManager.LevelLoadedHandler(OnLevelLoaded);
		}
		LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
	}

	private void OnLocaleChanged()
	{
		m_Title.text = Locale.Get("TUTORIAL_ADVISER_TITLE", m_LocaleID);
		m_Text.text = Locale.Get("TUTORIAL_ADVISER", m_LocaleID);
	}

	public static TutorialAdvisorPanel instance
	{
		get
		{
			return sInstance;
		}
	}

	private void Awake()
	{
		m_Title = Find<UILabel>("Title");
		m_Icon = Find<UISprite>("Icon");
		m_Text = Find<UILabel>("Text");
		m_Sprite = Find<UISprite>("Sprite");
		sInstance = this;
		component.Hide();
	}

	private void OnDestroy()
	{
		sInstance = null;
	}

	private Vector3 desiredPosition
	{
		get
		{
			// If the container's left edge is left of the panel's starting width, the Others
			// anchor is used. Example: with a start width of 400 and a container x of 300,
			// m_LocationHelperOthers is chosen.
			if (m_TSContainer.absolutePosition.x < m_StartSize.x)
			{
				return m_LocationHelperOthers.position;
			}
			return m_LocationHelper169.position;
		}
	}

	private Vector2 desiredSize
	{
		get
		{
			// Reading this property also shows or hides the picture. With a valid sprite the full
			// start size is used; otherwise the sprite height is taken off, so a 400x500 start
			// with a 200-high sprite gives 400x300.
			if ((Object)m_Sprite.atlas != (Object)null && !string.IsNullOrEmpty(m_Sprite.spriteName) && m_Sprite.atlas[m_Sprite.spriteName] != null)
			{
				m_Sprite.Show();
				return m_StartSize;
			}
			m_Sprite.Hide();
			return new Vector2(m_StartSize.x, m_StartSize.y - m_Sprite.size.y);
		}
	}

	private void Start()
	{
		// This is captured before SetDefaultMessage resizes the panel, so m_StartSize is the full
		// layout size including the picture area.
		m_StartSize = component.size;
		m_TSBar = UIView.Find("TSBar");
		m_TSContainer = m_TSBar.Find("TSContainer");
		m_Trigger = m_TSBar.Find<UIMultiStateButton>("AdvisorButton");
		SetDefaultMessage();
	}

	private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
	{
		// Snaps to the anchor for the new resolution only when the panel is visible, not
		// animating, and resting on one of the two anchors; a panel at any other position stays
		// where it is.
		if (!((Object)m_TSContainer == (Object)null) && component.isVisible && !ValueAnimator.IsAnimating("TutorialAdvisorPanel") && (m_LocationHelperOthers.position == base.transform.position || m_LocationHelper169.position == base.transform.position))
		{
			component.transformPosition = desiredPosition;
		}
	}

	private void SetDefaultMessage()
	{
		SetBindings("Default", "ToolbarIconZoomOutGlobe", string.Empty);
	}

	private void SetBindings(string localeID, string icon, string sprite)
	{
		m_LocaleID = localeID;
		m_Title.text = Locale.Get("TUTORIAL_ADVISER_TITLE", localeID);
		m_Icon.spriteName = icon;
		m_Text.text = Locale.Get("TUTORIAL_ADVISER", localeID);
		m_Sprite.spriteName = sprite;
		component.size = desiredSize;
	}

	public IEnumerator ShowWelcome()
	{
		// Waits two seconds after the level loads, then shows the welcome with sound and a timeout
		// of 0, so it stays open until the user closes it.
		yield return new WaitForSeconds(2f);
		Show("Welcome", "ToolbarIconZoomOutGlobe", "WelcomeAdvisor", 0f, false, true);
	}

	public UIComponent Refresh(string localeID)
	{
		return Refresh(localeID, string.Empty, string.Empty);
	}

	public UIComponent Refresh(string localeID, string icon, string sprite)
	{
		// A null locale ID restores the default message and ignores the icon and sprite arguments.
		if (localeID == null)
		{
			SetDefaultMessage();
		}
		else
		{
			SetBindings(localeID, icon, sprite);
		}
		component.BringToFront();
		return component;
	}

	public UIComponent Show(string localeID, string icon, string sprite, float timeout)
	{
		return Show(localeID, icon, sprite, timeout, false, false);
	}

	public UIComponent Show(string localeID, string icon, string sprite, float timeout, bool dontUpdate, bool hasAudio)
	{
		// The timeout is restarted and the closing flags are cleared even when the panel is
		// already on screen.
		SetTimeout(timeout);
		// This reduces to "hidden or not fully opaque"; a panel that is visible and fully opaque
		// is not animated again.
		if ((component.opacity != 1f && component.isVisible) || !component.isVisible)
		{
			component.Show(true);
			component.Focus();
			ValueAnimator.Animate("TutorialAdvisorPanel", delegate(float val)
			{
				// As val goes from 0 to 1 the panel grows from the advisor button to its anchor
				// and target size while fading in.
				base.transform.position = Vector3.Lerp(m_Trigger.transform.position, desiredPosition, val);
				component.size = Vector2.Lerp(m_Trigger.size, desiredSize, val);
				component.opacity = val;
			}, new AnimatedFloat(0f, 1f, m_ShowHideTime));
		}
		// With dontUpdate set, the texts and images already shown are kept.
		if (!dontUpdate)
		{
			SetBindings(localeID, icon, sprite);
		}
		if (Singleton<AudioManager>.exists && hasAudio && (Object)m_NotificationSound != (Object)null)
		{
			Singleton<AudioManager>.instance.PlaySound(m_NotificationSound, 1f);
		}
		return component;
	}

	public UIComponent Hide()
	{
		if (component.isVisible)
		{
			ValueAnimator.Animate("TutorialAdvisorPanel", delegate(float val)
			{
				// As val falls from 1 to 0, each frame moves the panel toward the button from
				// wherever it is now; the panel is hidden only when the animation completes.
				base.transform.position = Vector3.Lerp(m_Trigger.transform.position, base.transform.position, val);
				component.size = Vector2.Lerp(m_Trigger.size, desiredSize, val);
				component.opacity = val;
			}, new AnimatedFloat(1f, 0f, m_ShowHideTime), delegate
			{
				component.Hide();
			});
		}
		return component;
	}

	public bool isOpen
	{
		get
		{
			return isVisible && !m_IsClosing;
		}
	}

	public void OnClose()
	{
		Hide();
		// Setting this after Hide makes isOpen false at once, even though the fade is still
		// running.
		m_IsClosing = true;
	}

	public void SetTimeout(float timeout)
	{
		// Places the panel one step below the toolbar in draw order.
		component.zOrder = m_TSBar.zOrder - 1;
		m_IsFadingOut = false;
		m_IsClosing = false;
		m_LastShown = Time.realtimeSinceStartup;
		m_Timeout = timeout;
	}

	public void OnMouseHover(UIComponent comp, UIMouseEventParameter p)
	{
		// Hovering restarts the timeout clock and fades the panel back to full opacity, unless a
		// close is under way.
		if ((Object)component == (Object)comp && !m_IsClosing)
		{
			m_IsFadingOut = false;
			m_LastShown = Time.realtimeSinceStartup;
			if (component.opacity != 1f)
			{
				ValueAnimator.Animate("TutorialAdvisorPanel", delegate(float val)
				{
					component.opacity = val;
				}, new AnimatedFloat(0f, 1f, 0.3f));
			}
		}
	}

	private void LateUpdate()
	{
		// Example: with a timeout of 5 and the panel shown at 100 s realtime, the hide starts once
		// realtime passes 105 s.
		if (component.isVisible && !m_IsFadingOut && m_Timeout > 0f && Time.realtimeSinceStartup - m_LastShown > m_Timeout)
		{
			Hide();
			m_IsFadingOut = true;
		}
		// The trigger button shows state 1 while the panel is open and 0 otherwise, closing
		// included.
		m_Trigger.activeStateIndex = (isOpen ? 1 : 0);
	}

	private void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		// Escape closes the panel and marks the key as used, unless another handler has already
		// used it.
		if (!p.used && p.keycode == KeyCode.Escape)
		{
			OnClose();
			p.Use();
		}
	}
}
