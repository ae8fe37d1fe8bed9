using System;
using ColossalFramework;
using UnityEngine;
using UnityEngine.SceneManagement;

// The picture shown while the game loads: the loading manager turns it on while it loads, feeds
// it the progress, and calls Complete at the end. During the intro a key or click skips the
// logos, after which the current image fades.
public class LoadingAnimation : MonoBehaviour
{
	// Seconds an image takes to fade out.
	public float m_fadeTime = 0.5f;

	// The full-screen picture drawn while loading.
	public Texture2D m_image;

	private bool m_animationLoaded;

	private bool m_animationSkipped;

	private bool m_fading;

	private float m_fadeStart;

	// How much of the current image still shows (1 fully, 0 gone).
	private float m_fade = 1f;

	private float m_progress;

	// Whether the scene with the animation is there (it is loaded once, additively).
	public bool AnimationLoaded
	{
		get
		{
			if (!m_animationLoaded)
			{
				m_animationLoaded = SceneManager.GetSceneByName("LoadingAnimation").isLoaded;
			}
			return m_animationLoaded;
		}
	}

	public bool AnimationSkipped
	{
		get { return m_animationSkipped; }
	}

	public float LoadingProgress
	{
		get { return m_progress; }
		set { m_progress = Mathf.Clamp01(value); }
	}

	private void OnEnable()
	{
		m_animationSkipped = false;
		m_fading = false;
		m_fade = 1f;
		m_progress = 0f;
	}

	private void Update()
	{
		if (Input.anyKeyDown || Input.GetMouseButtonDown(0))
		{
			m_animationSkipped = true;
		}
		if (m_fading)
		{
			m_fade = 1f - Mathf.Clamp01((Time.realtimeSinceStartup - m_fadeStart) / Mathf.Max(0.01f, m_fadeTime));
			if (m_fade <= 0f)
			{
				m_fading = false;
			}
		}
	}

	private void OnGUI()
	{
		if ((object)m_image == null || m_fade <= 0f)
		{
			return;
		}
		GUI.color = new Color(1f, 1f, 1f, m_fade);
		GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), m_image);
		GUI.color = Color.white;
	}

	public void FadeImage()
	{
		if (!m_fading)
		{
			m_fading = true;
			m_fadeStart = Time.realtimeSinceStartup;
		}
	}

	// Loading is over: the animation stops.
	public void Complete()
	{
		m_progress = 1f;
		m_fading = false;
		enabled = false;
	}
}
