/*
 * Shows a spinning icon and a sliding status caption for one background task, which is set through
 * the static activeTask property. The task is also kept in a static field, so a task set while no
 * instance is enabled is picked up in OnEnable. Setting a task slides the caption in from the
 * right. Update spins the sprite and refreshes the caption while the task runs. Once the task
 * completes or fails, Update clears it, which slides the caption out and hides it.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class LoadSaveStatus : UICustomControl
{
	private static AsyncTaskBase sActiveTask;

	private static LoadSaveStatus sInstance;

	public UILabel m_Text;

	public Transform m_Sprite;

	public float m_RotationSpeed = 280f;

	private AsyncTaskBase m_ActiveTask;

	public static AsyncTaskBase activeTask
	{
		get
		{
			// Returns null while no instance exists, even if a task was stored statically.
			return (!(sInstance != null)) ? null : sInstance.internalActiveTask;
		}
		set
		{
			sActiveTask = value;
			if (sInstance != null)
			{
				sInstance.internalActiveTask = value;
			}
		}
	}

	private AsyncTaskBase internalActiveTask
	{
		get
		{
			return m_ActiveTask;
		}
		set
		{
			m_ActiveTask = value;
			if (m_ActiveTask != null)
			{
				if (m_ActiveTask.name != null)
				{
					m_Text.Show();
					if (m_ActiveTask is AsyncCounterWrapper)
					{
						m_Text.text = m_ActiveTask.name;
					}
					else
					{
						m_Text.text = Locale.Get("LOADSTATUS", m_ActiveTask.name);
					}
					float sourceValue = m_Text.relativePosition.x;
					float x = m_Text.parent.size.x;
					// Right-aligns the caption: with a parent width of 300 and a text width of
					// 120, it slides to x = 180 over half a second.
					float targetValue = x - m_Text.size.x;
					ValueAnimator.Animate("LoadingSaveIcon", delegate(float val)
					{
						Vector3 relativePosition = m_Text.relativePosition;
						relativePosition.x = val;
						m_Text.relativePosition = relativePosition;
					}, new AnimatedFloat(sourceValue, targetValue, 0.5f, EasingType.CubicEaseOut));
				}
			}
			else
			{
				float sourceValue2 = m_Text.relativePosition.x;
				// Slides the caption to the parent's full width, past the right edge, and hides it
				// when the animation ends.
				float x2 = m_Text.parent.size.x;
				ValueAnimator.Animate("LoadingSaveIcon", delegate(float val)
				{
					Vector3 relativePosition = m_Text.relativePosition;
					relativePosition.x = val;
					m_Text.relativePosition = relativePosition;
				}, new AnimatedFloat(sourceValue2, x2, 0.5f, EasingType.CubicEaseIn), delegate
				{
					m_Text.Hide();
				});
			}
		}
	}

	private void Awake()
	{
		sInstance = this;
		m_Text.Hide();
	}

	private void OnEnable()
	{
		internalActiveTask = sActiveTask;
	}

	private void OnDisable()
	{
		m_Text.Hide();
	}

	private void Update()
	{
		if (m_ActiveTask != null)
		{
			string text = null;
			if (m_ActiveTask.isExecuting && m_Text.isVisible)
			{
				m_Sprite.Rotate(Vector3.back, m_RotationSpeed * Time.deltaTime);
				// Wrapper tasks show their name as it is, and the label is reassigned only when
				// the text changes.
				text = ((!(m_ActiveTask is AsyncCounterWrapper)) ? Locale.Get("LOADSTATUS", m_ActiveTask.name) : m_ActiveTask.name);
				if (!text.Equals(m_Text.text))
				{
					m_Text.text = text;
				}
			}
			if (m_ActiveTask.completedOrFailed)
			{
				internalActiveTask = null;
			}
		}
	}
}
