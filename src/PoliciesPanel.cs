/*
 * Runs a slide-in policies panel that targets either one district or the whole city. Its tabs and
 * per-policy entries are rebuilt from the district manager's loaded policies and the unlock
 * milestones. Set and Show do nothing until RefreshPanel has completed once, and only a locale
 * change or a milestone update calls RefreshPanel from outside Show. Show refreshes the entries,
 * switches to the district select tool, records the target through Set, then animates the panel in
 * from its docked side. Hide animates it back out and hides it when the animation ends. Each entry
 * stores this panel as its objectUserData so it can read targetDistrict.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.DataBinding;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;

public class PoliciesPanel: ToolsModifierControl
{
	public enum DockingPosition
	{
		Right,
		Left
	}

	/// <summary>
	/// Name of the UI template that is instantiated when a tab page has fewer child panels than
	/// entries to show.
	/// </summary>
	private static readonly string kPolicyTemplate = "PolicyTemplate";
	
	public float m_SafeMargin = 20;
	public float m_ShowHideTime = 0.3f;
	public EasingType m_ShowEasingType = (EasingType)13;
	public EasingType m_HideEasingType = (EasingType)13;

	public float m_DistrictChangeBlinkingSpeed = 0.1f;
	public float m_DistrictCityChangeTransitionSpeed = 0.3f;

	/// <summary>
	/// Zero means the whole city and any larger value is a district index, as tested in Set and by
	/// the policy entries.
	/// </summary>
	private byte m_District;
	private UITabstrip m_Tabstrip;

	public AudioClip m_SwooshInSound;
	public AudioClip m_SwooshOutSound;

	public DockingPosition m_DockingPosition;

	public Color32 m_DistrictChangeColor;
	public Color32 m_DistrictColor;
	public Color32 m_CityColor;

	private UILabel m_Caption;
	/// <summary>
	/// Makes the first Set update the tint even when the district equals the default zero.
	/// </summary>
	private bool m_Unset = true;
	private bool m_Initialized;
	private UIButton m_CloseButton;
	private Vector3 m_SavePosition;
	private bool m_EnableAudio;
	/// <summary>
	/// Position of the next entry inside the tab page being filled. It is reset per tab and
	/// advanced by SpawnPolicyEntry, so existing child panels are reused in order.
	/// </summary>
	private int m_ObjectIndex;

	private UIComponent m_DefaultTooltip;
	private UIComponent m_PoliciesTooltip;
	
	private UIComponent defaultTooltip
	{
		// Looked up on first use and cached; while the lookup finds nothing the field stays null
		// and is retried next time.
		get {
			if (m_DefaultTooltip == null)
				m_DefaultTooltip = UIView.Find("DefaultTooltip");
			return m_DefaultTooltip;
		}
	}
	
	private UIComponent policiesTooltip
	{
		get {
			if (m_PoliciesTooltip == null)
				m_PoliciesTooltip = UIView.Find("PoliciesTooltip");
			return m_PoliciesTooltip;
		}
	}

	public byte targetDistrict
	{
		get {
			return m_District;
		}
	}

	void Awake()
	{
		m_CloseButton = Find<UIButton>("Close");
		m_Tabstrip = Find<UITabstrip>("Tabstrip");
		m_Caption = Find<UILabel>("Caption");
		// The panel starts hidden, and Show slides it in.
		component.Hide();
	}

	private void Start()
	{
		// Where the close toolbar button rests while the panel is hidden. Show moves the button
		// along with the panel, and Hide restores it here.
		m_SavePosition = closeToolbarButton.absolutePosition;
	}

	void OnEnable()
	{
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
		if (Singleton<UnlockManager>.exists)
		{
			Singleton<UnlockManager>.instance.m_milestonesUpdated += RefreshPanel;
		}
		if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
			// Both the pre-load and pre-unload events disable audio, so swoosh sounds play only
			// after a level has finished loading.
			Singleton<LoadingManager>.instance.m_levelPreLoaded += OnLevelUnloaded;
			Singleton<LoadingManager>.instance.m_levelPreUnloaded += OnLevelUnloaded;
		}
	}

	void OnDisable()
	{
		LocaleManager.eventLocaleChanged -= OnLocaleChanged;
		if (Singleton<UnlockManager>.exists)
		{
			Singleton<UnlockManager>.instance.m_milestonesUpdated -= RefreshPanel;
		}
		if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
			Singleton<LoadingManager>.instance.m_levelPreLoaded -= OnLevelUnloaded;
			Singleton<LoadingManager>.instance.m_levelPreUnloaded -= OnLevelUnloaded;
		}
		
	}

	void OnLocaleChanged()
	{
		RefreshPanel();
		// Re-renders the caption in the new language; the tint is left alone because the district
		// is unchanged.
		Set(m_District);
	}

	void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		m_EnableAudio = true;
	}

	void OnLevelUnloaded()
	{
		m_EnableAudio = false;
	}
	
	public void SetParentButton(UIButton button)
	{
		for (int i = 0; i < m_Tabstrip.tabCount;i++)
		{
			// Every tab needs a TutorialUITag component for this assignment.
			m_Tabstrip.tabs[i].GetComponent<TutorialUITag>().m_ParentOverride = button;
		}
	}

	void RefreshPanel()
	{
		// With special policies loaded, the tabs share the strip width equally. Otherwise it is
		// divided by one fewer, because the special tab is hidden: a 400-wide strip with 5 tabs
		// gives 80 each, or 100 each when the special tab is hidden.
		if (Singleton<DistrictManager>.instance.IsAnyPolicyLoaded(DistrictPolicies.Types.Special))
		{
			for (int i = 0; i < m_Tabstrip.tabCount; i++)
			{
				m_Tabstrip.tabs[i].width = m_Tabstrip.width / m_Tabstrip.tabCount; ;
			}
			m_Tabstrip.ShowTab("SpecialStrip");
		}
		else
		{
			int tabCount = m_Tabstrip.tabCount - 1;
			for (int i = 0; i < m_Tabstrip.tabCount; i++)
			{
				m_Tabstrip.tabs[i].width = m_Tabstrip.width / tabCount;
			}
			m_Tabstrip.HideTab("SpecialStrip");
		}

		for (int i = 0; i < m_Tabstrip.tabCount; i++)
		{
			UIButton tabButton = m_Tabstrip.tabs[i] as UIButton;
			UIComponent tabPage = m_Tabstrip.tabPages.components[i];

			// The tab's stringUserData names its policy type, and the same string selects the
			// ordered policies listed below.
			DistrictPolicies.Types tabType = tabButton.stringUserData.GetEnumByName<DistrictPolicies.Types>();

			if (IsUnlocked(tabType))
			{
				tabButton.isEnabled = true;
				tabButton.tooltip = null;
			}
			else
			{
				tabButton.isEnabled = false;
				tabButton.tooltip = tabButton.text + " - " + GetUnlockText(tabType);
			}

			PositionData<DistrictPolicies.Policies>[] policies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>(tabButton.stringUserData);
			
			m_ObjectIndex = 0;
			for (int j = 0; j < policies.Length; j++)
			{
				// Only loaded policies get an entry, so skipped ones use no slot; child panels
				// left beyond the last slot keep their previous contents.
				if (Singleton<DistrictManager>.instance.IsPolicyLoaded(policies[j].enumValue))
					SpawnPolicyEntry(tabPage, policies[j].enumName, GetUnlockText(policies[j].enumValue), IsUnlocked(policies[j].enumValue));
			}

		}
		// The first completed refresh is what lets Set and Show run.
		m_Initialized = true;
	}

	public bool isVisible
	{
		get {
			return component.isVisible;
		}
	}

	void UpdateColor(bool isDistrict, bool wasDistrict)
	{
		// A change from one district to another while visible blinks the tint to the change color
		// and then, in a chained animation, back to the district color. Each frame lerps from the
		// current color, so the tint closes in on the target rather than moving linearly.
		if (isDistrict && wasDistrict)
		{
			if (component.isVisible)
			{
				ValueAnimator.Animate("PoliciesColor", delegate(float val)
				{
					component.color = Color32.Lerp(component.color, m_DistrictChangeColor, val);
				}, new AnimatedFloat(0, 1, m_DistrictChangeBlinkingSpeed, EasingType.QuadraticEaseInOut), () =>
				{
					ValueAnimator.Animate("PoliciesColor2", delegate(float val)
					{
						component.color = Color32.Lerp(component.color, m_DistrictColor, val);
					}, new AnimatedFloat(0, 1, m_DistrictChangeBlinkingSpeed, EasingType.QuadraticEaseInOut));
				});
			}
			else
			{
				component.color = m_DistrictColor;
			}
		}
		else
		{
			// Covers city-to-district, district-to-city and city-to-city changes.
			Color32 targetColor = isDistrict ? m_DistrictColor : m_CityColor;
			if (component.isVisible)
			{
				ValueAnimator.Animate("PoliciesColor", delegate(float val)
				{
					component.color = Color32.Lerp(component.color, targetColor, val);
				}, new AnimatedFloat(0, 1, m_DistrictCityChangeTransitionSpeed));
			}
			else
			{
				component.color = targetColor;
			}
		}

	}

	public void Set(byte district)
	{
		if (!m_Initialized)
			return;

		// The tint only animates on the first call or a real change of target, while the caption
		// is always rewritten.
		if (m_Unset || m_District != district)
		{
			m_Unset = false;
			// Reads m_District before it is overwritten below, so wasDistrict describes the
			// previous target.
			UpdateColor(district > 0, m_District > 0);
		}

		m_District = district;
		if (m_District > 0)
		{
			m_Caption.text = StringUtils.SafeFormat(Locale.Get("POLICIES_DISTRICTCAPTION"), Singleton<DistrictManager>.instance.GetDistrictName(m_District));
		}
		else
		{
			m_Caption.text = Locale.Get("POLICIES_CITYCAPTION");
		}
	}

	internal void Show (byte district)
	{
		if (!m_Initialized)
			return;
		
		RefreshPanel();

		// Clicking the map then selects districts. SetTool may return null, in which case the mode
		// is left unset.
		DistrictTool districtTool = SetTool<DistrictTool>();

		if (districtTool != null)
		{
			districtTool.m_mode = DistrictTool.Mode.Select;
			districtTool.m_layer = DistrictTool.Layer.Districts;
		}

		Set(district);

		// When the panel is already visible, Show only refreshes and retargets without animating.
		if (!component.isVisible)
		{
			m_CloseButton.Hide();

			float showPosition;
			float hidePosition;

			// Example docked left, with parent x 0, panel width 300 and margin 20: the panel
			// slides from -320 to 0. Docked right with a parent width of 1000, it slides from 1020
			// to 700.
			if (m_DockingPosition == DockingPosition.Left)
			{
				hidePosition = component.parent.relativePosition.x - component.size.x;
				showPosition = hidePosition + component.size.x;
				hidePosition -= m_SafeMargin;
			}
			else
			{
				hidePosition = component.parent.relativePosition.x + component.parent.size.x;
				showPosition = hidePosition - component.size.x;
				hidePosition += m_SafeMargin;
			}

			component.Show();
			ValueAnimator.Animate(GetType().ToString(), delegate(float val)
			{
				Vector3 pos = component.relativePosition;
				pos.x = val;
				// Keeps the panel's bottom edge on the parent's bottom edge while it slides.
				pos.y = component.parent.relativePosition.y + component.parent.size.y - component.size.y;
				component.relativePosition = pos;
				// Each frame the close toolbar button tracks the panel's own hidden close button.
				closeToolbarButton.absolutePosition = m_CloseButton.absolutePosition;				
			}, new AnimatedFloat(hidePosition, showPosition, m_ShowHideTime, m_ShowEasingType));

			if (m_EnableAudio && Singleton<AudioManager>.exists && m_SwooshInSound != null)
			{
				Singleton<AudioManager>.instance.PlaySound(m_SwooshInSound, 1);
			}
		}
	}

	internal void Hide()
	{
		float showPosition;
		float hidePosition;

		// Hide does not check visibility; it always animates from the shown position to the hidden
		// one.
		if (m_DockingPosition == DockingPosition.Left)
		{
			hidePosition = component.parent.relativePosition.x - component.size.x;
			showPosition = hidePosition + component.size.x;
			hidePosition -= m_SafeMargin;
		}
		else
		{
			hidePosition = component.parent.relativePosition.x + component.parent.size.x;
			showPosition = hidePosition - component.size.x;
			hidePosition += m_SafeMargin;
		}

		ValueAnimator.Animate(GetType().ToString(), delegate(float val)
		{
			Vector3 pos = component.relativePosition;
			pos.x = val;
			pos.y = component.parent.relativePosition.y + component.parent.size.y - component.size.y;
			component.relativePosition = pos;			
		}, new AnimatedFloat(showPosition, hidePosition, m_ShowHideTime, m_HideEasingType), () =>
		{
			component.Hide();
		});

		m_CloseButton.Show();
		closeToolbarButton.absolutePosition = m_SavePosition;

		// component.Hide runs only when the animation finishes, so a panel that was shown still
		// counts as visible here and plays the sound.
		if (component.isVisible && m_EnableAudio && Singleton<AudioManager>.exists && m_SwooshOutSound != null)
		{
			Singleton<AudioManager>.instance.PlaySound(m_SwooshOutSound, 1);
		}
	}

	public void OnCloseButton()
	{
		CloseToolbar();
	}

	private string GetUnlockText(DistrictPolicies.Types policyType)
	{
		if (Singleton<UnlockManager>.exists)
		{
			// Looks up the milestone by the policy type's integer value.
			MilestoneInfo milestone = Singleton<UnlockManager>.instance.m_properties.m_PolicyTypeMilestones[(int)policyType];
			if (!IsUnlocked(milestone))
			{
				// Returns null when the type is unlocked or no UnlockManager exists. Callers
				// concatenate the result into tooltips regardless.
				return "<color #f4a755>" + milestone.GetLocalizedProgress().m_description + "</color>";
			}
		}
		return null;
	}

	private string GetUnlockText(DistrictPolicies.Policies policy)
	{
		if (Singleton<UnlockManager>.exists)
		{
			MilestoneInfo milestone = Singleton<UnlockManager>.instance.GetMilestone(policy);
			if (!IsUnlocked(milestone))
			{
				return "<color #f4a755>" + milestone.GetLocalizedProgress().m_description + "</color>";
			}
		}
		return null;
	}

	private void SpawnPolicyEntry(UIComponent container, string name, string unlockText, bool isEnabled)
	{
		UIPanel panel;
		// Reuses the existing child at the current slot; otherwise it instantiates the template
		// and names it after the policy.
		if (container.childCount > m_ObjectIndex)
		{
			panel = container.components[m_ObjectIndex] as UIPanel;
		}
		else
		{
			GameObject go = UITemplateManager.GetAsGameObject(kPolicyTemplate);
			go.name = name;
			panel = container.AttachUIComponent(go) as UIPanel;
		}
		panel.FitTo(panel.parent);
		panel.stringUserData = name;
		// PolicyContainer reads this back to find the target district.
		panel.objectUserData = this;
		panel.isEnabled = isEnabled;
		UIButton button = panel.Find<UIButton>("PolicyButton");
		button.text = Locale.Get("POLICIES", name);
		// Icon sprites come from the policy name, and the disabled look uses the same name with a
		// Disabled suffix.
		string spriteName = "IconPolicy" + name;
		button.pivot = m_DockingPosition == DockingPosition.Left ? UIPivotPoint.TopRight : UIPivotPoint.TopLeft;
		
		if (isEnabled)
		{
			button.tooltipBox = policiesTooltip;
			button.tooltip = TooltipHelper.Format(
				"title", Locale.Get("POLICIES", name),
				"text", Locale.Get("POLICIES_DETAIL", name)
			);
		}
		else
		{
			button.tooltipBox = defaultTooltip;
			button.tooltip = Locale.Get("POLICIES", name) + " - " + unlockText;
		}
		
		button.normalFgSprite = spriteName;
		button.disabledFgSprite = spriteName + "Disabled";
		m_ObjectIndex++;
	}
}
