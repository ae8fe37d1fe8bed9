/*
 * Binds one policy entry's checkbox to whether its policy is set for the panel's target district
 * or for the city. Start reads the owning panel and the policy name that PoliciesPanel stored on
 * the component. A checkbox change goes through isGlobal, which queues a set or unset on the
 * simulation manager only when the state differs. While visible, Update pulls the real state back
 * into the checkbox each frame and keeps the button state matching it.
 */
using UnityEngine;
using System.Collections;
using ColossalFramework;
using ColossalFramework.UI;

public class PolicyContainer : ToolsModifierControl
{
	private PoliciesPanel m_Panel;
	private DistrictPolicies.Policies m_Policy;
	private UIButton m_Button;
	private UICheckBox m_Check;

	void Start()
	{
		m_Panel = component.objectUserData as PoliciesPanel;
		m_Policy = component.stringUserData.GetEnumByName<DistrictPolicies.Policies>();
		m_Button = Find<UIButton>("PolicyButton");
		m_Check = Find<UICheckBox>("Checkbox");
		// Industry-category policies use checkbox sprites, and other categories use toggle
		// sprites.
		if (m_Policy.Category() == "Industry")
		{
			Find<UISprite>("Unchecked").spriteName = "check-unchecked";
			Find<UISprite>("Checked").spriteName = "check-checked";
		}
		else
		{
			Find<UISprite>("Unchecked").spriteName = "ToggleBase";
			Find<UISprite>("Checked").spriteName = "ToggleBaseFocused";
		}
		m_Check.eventCheckChanged += OnPolicyCheckChanged;
	}

	void OnPolicyCheckChanged(UIComponent comp, bool value)
	{
		isGlobal = value;
	}

	bool IsPolicySet(byte district, DistrictPolicies.Policies policy)
	{
		// District zero means the policy applies city-wide.
		if (district > 0)
			return Singleton<DistrictManager>.instance.IsDistrictPolicySet(policy, district);
		else
			return Singleton<DistrictManager>.instance.IsCityPolicySet(policy);
	}

	/// <summary>
	/// Runs as a queued simulation action via AddAction rather than directly from the UI callback.
	/// </summary>
	IEnumerator SetPolicy(byte district, bool value, DistrictPolicies.Policies policy)
	{
		if (value)
		{
			if (district > 0)
				Singleton<DistrictManager>.instance.SetDistrictPolicy(policy, district);
			else
				Singleton<DistrictManager>.instance.SetCityPolicy(policy);
		}
		else
		{
			if (district > 0)
				Singleton<DistrictManager>.instance.UnsetDistrictPolicy(policy, district);
			else
				Singleton<DistrictManager>.instance.UnsetCityPolicy(policy);
		}
		yield return 0;
	}

	public bool isGlobal
	{
		get
		{
			if (Singleton<DistrictManager>.exists && m_Panel != null)
				return IsPolicySet(m_Panel.targetDistrict, m_Policy);
			return false;
		}
		set {
			if (Singleton<SimulationManager>.exists && Singleton<DistrictManager>.exists && m_Panel != null && IsPolicySet(m_Panel.targetDistrict, m_Policy) != value)
			{
				Singleton<SimulationManager>.instance.AddAction(SetPolicy(m_Panel.targetDistrict, value, m_Policy));
			}
		}
	}

	void Update()
	{
		if (component.isVisible)
		{
			if (m_Check.isChecked != isGlobal)
			{
				// The handler is detached while syncing, so reflecting the real state does not
				// queue another change.
				m_Check.eventCheckChanged -= OnPolicyCheckChanged;
				m_Check.isChecked = isGlobal;
				m_Check.eventCheckChanged += OnPolicyCheckChanged;
			}

			// Shows the button focused when the policy is on, normal when it is off, and disabled
			// when the checkbox is disabled.
			m_Button.state = m_Check.isEnabled ? (m_Check.isChecked ? UIButton.ButtonState.Focused : UIButton.ButtonState.Normal) : UIButton.ButtonState.Disabled ;
		}
	}
}
