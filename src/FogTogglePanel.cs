/*
 * Lets a checkbox turn the DayNightFogEffect on the object named Main Camera on or off; the effect
 * is looked up once in Start, and the handler is attached only while this control is enabled.
 */
using ColossalFramework.UI;
using UnityEngine;

public class FogTogglePanel : UICustomControl
{
	[SerializeField]
	private UICheckBox m_CheckBox;

	private DayNightFogEffect m_FogEffect;

	protected void Start()
	{
		m_FogEffect = FindFogEffect();
	}

	private void OnEnable()
	{
		m_CheckBox.eventCheckChanged += OnFogCheckChanged;
	}

	private void OnDisable()
	{
		m_CheckBox.eventCheckChanged -= OnFogCheckChanged;
	}

	private DayNightFogEffect FindFogEffect()
	{
		var mainCamera = GameObject.Find("Main Camera");
		if (mainCamera != null)
		{
			return mainCamera.GetComponent<DayNightFogEffect>();
		}
		return null;
	}

	private void OnFogCheckChanged(UIComponent comp, bool value)
	{
		// Does nothing if no effect was found.
		if (m_FogEffect != null && m_FogEffect.enabled != value)
		{
			m_FogEffect.enabled = value;
		}
	}
}
