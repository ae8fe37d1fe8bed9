/*
 * Drives a day-night indicator each frame: the sun-moon sprite turns with the time of day, and the
 * sky and ground sprites take the current colors, forced opaque.
 */
using ColossalFramework.UI;
using UnityEngine;

public class ZoomComposite : UICustomControl
{
	private Transform m_SunMoonSprite;

	private UISprite m_Sky;

	private UISprite m_Ground;

	private void Awake()
	{
		m_SunMoonSprite = Find("SunMoon").transform;
		m_Sky = Find<UISprite>("ZoomComposite");
		m_Ground = Find<UISprite>("Ground");
	}

	private void Update()
	{
		// Time 0.5 gives 0 degrees; time 0 gives -180, so the sprite is half-turned.
		float angle = DayNightProperties.instance.normalizedTimeOfDay * 360f - 180f;
		m_SunMoonSprite.localEulerAngles = new Vector3(0f, 0f, 0f - angle);
		Color currentSkyColor = DayNightProperties.instance.currentSkyColor;
		currentSkyColor.a = 1f;
		m_Sky.color = currentSkyColor;
		Color currentGroundColor = DayNightProperties.instance.currentGroundColor;
		currentGroundColor.a = 1f;
		m_Ground.color = currentGroundColor;
	}
}
