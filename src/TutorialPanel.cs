/*
 * Shows one tutorial bubble with localized text, pointing at a tag's position, and keeps it placed
 * while it is visible. Static Show positions the panel, stores the tag if it is dynamic, fades in,
 * fills the text, fits the height and plays a sound. Each frame, LateUpdate finds the tag again by
 * name if it is lost, moves the bubble, highlights a UI target and hides the panel once the
 * timeout passes. SetTimeout, OnMouseHover and LateUpdate share the timing fields m_LastShown,
 * m_Timeout and m_IsFadingOut. The static instance is set in Awake and cleared in OnDestroy.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.DataBinding;


public class TutorialPanel : UICustomControl
{
	public AudioClip m_NotificationSound;
	public float m_BlinkingTimeScale = 1.5f;
	public float m_BottomMargin = 20f;

	IUITag m_Tag;
	private float m_LastShown;
	private float m_Timeout;
	private bool m_IsClosing;
	private bool m_IsFadingOut;
	private string m_TagString;
	private bool m_IsBlinking;
	UIComponent m_HighLight;
	UISlicedSprite m_BackgroundSprite;
	UILabel m_Text;
	static TutorialPanel sInstance;
	static Action act;

	void Awake()
	{
		sInstance = this;
		m_HighLight = Find<UISlicedSprite>("HighLight");
		m_BackgroundSprite = Find<UISlicedSprite>("BackgroundSprite");
		m_Text = Find<UILabel>("Label");
		m_HighLight.Hide();
	}

	public static UIComponent Show(IUITag tag, string info)
	{
		return Show(tag, info, 0f);
	}

	public static TutorialPanel instance
	{
		get
		{
			return sInstance;
		}
	}

	void OnDestroy()
	{
		sInstance = null;
	}

	/// <summary>
	/// Picks the pivot and sprite so the bubble stays on screen. Example: screen width 1920, GUI x
	/// 1800 and panel width 300 give 2100 &gt; 1920, so the pivot becomes BottomRight and the
	/// sprite is mirrored.
	/// </summary>
	void AdjustPosition(bool locationLess, Vector3 position)
	{
		UIPivotPoint pivot = UIPivotPoint.BottomLeft;

		if (!locationLess)
		{
			UIView view = component.GetUIView();
			Vector2 res = view.GetScreenResolution();
			Vector3 posAdjust = UIPivotPoint.BottomLeft.UpperLeftToTransform(component.size, component.arbitraryPivotOffset);
			Vector2 guiPosition = view.WorldPointToGUI(view.uiCamera, position) + new Vector2(posAdjust.x, posAdjust.y);

			if (guiPosition.x + component.width > res.x)
			{
				pivot = UIPivotPoint.BottomRight;
				m_BackgroundSprite.flip = UISpriteFlip.FlipHorizontal;
			}
			else
			{
				m_BackgroundSprite.flip = UISpriteFlip.None;
			}

			// A negative GUI y means the bubble would extend above the screen, so it hangs down
			// from a top pivot and uses the flipped sprite.
			if (guiPosition.y < 0)
			{
				pivot = pivot == UIPivotPoint.BottomRight ? UIPivotPoint.TopRight : UIPivotPoint.TopLeft;
				m_BackgroundSprite.spriteName = "TutorialBubbleFlipRight";
			}
			else
			{
				m_BackgroundSprite.spriteName = "TutorialBubbleRight";
			}
		}
		else
		{
			// Location-less tags always use a top-left pivot with no mirroring.
			pivot = UIPivotPoint.TopLeft;
			m_BackgroundSprite.flip = UISpriteFlip.None;
		}

		component.pivot = pivot;
		component.transform.position = position;
	}

	public static UIComponent Show(IUITag tag, string info, float timeout)
	{
		// A null tag shows nothing and returns null.
		if (tag == null)
			return null;

		TutorialPanel thiz = UIView.library.Show<TutorialPanel>("TutorialPanel");

		if (tag.isRelative)
		{
			thiz.m_BackgroundSprite.flip = UISpriteFlip.None;
			Vector3 inScreen = Camera.main.WorldToScreenPoint(tag.position);
			UIView view = thiz.component.GetUIView();
			// Dividing by the view's input scale turns screen pixels into UI units before the GUI
			// conversion.
			inScreen = inScreen / view.inputScale;
			Vector3 posAdjust = thiz.component.pivot.UpperLeftToTransform(thiz.component.size, thiz.component.arbitraryPivotOffset);
			Vector3 guiPosition = view.ScreenPointToGUI(inScreen) + new Vector2(posAdjust.x, posAdjust.y);
			thiz.component.pivot = UIPivotPoint.BottomLeft;
			thiz.component.relativePosition = guiPosition;
		}
		else
		{
			thiz.AdjustPosition(tag.locationLess, tag.position);
		}

		// Only a MonoTutorialTag gives a name that LateUpdate can use to find the tag again.
		if (tag is MonoTutorialTag)
			thiz.m_TagString = ((MonoTutorialTag)tag).m_Tag;
		else
			thiz.m_TagString = null;

		thiz.SetTimeout(timeout);
		// Only dynamic tags are kept for tracking each frame. A non-dynamic tag is not stored, but
		// LateUpdate may still find one by m_TagString.
		if (tag.isDynamic)
			thiz.m_Tag = tag;
		else
			thiz.m_Tag = null;

		ValueAnimator.Animate("TutorialPanel", delegate (float val)
		{
			thiz.component.opacity = val;
		}, new AnimatedFloat(0, 1, 0.3f));

		BindPropertyByKey label = thiz.GetComponent<BindPropertyByKey>();
		label.SetProperties(info);

		// Runs after the text is set, so the height fits the new label.
		thiz.AdjustHeight();

		if (thiz.m_NotificationSound != null)
		{
			Singleton<AudioManager>.instance.PlaySound(thiz.m_NotificationSound, 1);
		}

		return thiz.component;
	}

	private void AdjustHeight()
	{
		// Example: label top 40, label height 60 and margin 20 give a height of 120.
		component.size = new Vector2(component.width, m_Text.relativePosition.y + m_Text.height + m_BottomMargin);
	}

	public static UIComponent Hide()
	{
		if (UIView.library != null)
		{
			UIComponent comp = UIView.library.Get("TutorialPanel");

			// Fades out and then hides only if the panel is visible; the component is returned
			// either way.
			if (comp.isVisible)
				ValueAnimator.Animate("TutorialPanel", delegate (float val)
				{
					comp.opacity = val;
				}, new AnimatedFloat(1, 0, 0.3f), delegate ()
				{
					UIView.library.Hide("TutorialPanel");
				});

			return comp;
		}
		return null;
	}

	public void OnMouseHover(UIComponent comp, UIMouseEventParameter p)
	{
		// Hovering resets the timeout clock and cancels a fade-out, unless the panel is closing. A
		// partly faded panel fades back in.
		if (component == comp && !m_IsClosing)
		{
			m_IsFadingOut = false;
			m_LastShown = Time.realtimeSinceStartup;
			if (component.opacity != 1)
			{
				ValueAnimator.Animate("TutorialPanel", (float val) => { component.opacity = val; }, new AnimatedFloat(0f, 1, 0.3f));
			}
		}
	}

	/// <summary>
	/// Alternates direction: fading in clears m_IsBlinking, so the next call fades out, and the
	/// fade-out sets it again. With the default scale of 1.5, the fade-in takes 0.75s and the
	/// fade-out 1.5s.
	/// </summary>
	private void BlinkHighLight()
	{
		if (m_IsBlinking)
		{
			ValueAnimator.Animate("TutorialPanelBlink", delegate (float val)
			{
				if (m_HighLight != null)
				{
					m_HighLight.opacity = val;
				}
			}, new AnimatedFloat(0, 1, 0.5f * m_BlinkingTimeScale, EasingType.SineEaseInOut), delegate ()
			{
				m_IsBlinking = false;
			});
		}
		else
		{
			ValueAnimator.Animate("TutorialPanelBlink", delegate (float val)
			{
				if (m_HighLight != null)
				{
					m_HighLight.opacity = val;
				}
			}, new AnimatedFloat(1, 0, 1 * m_BlinkingTimeScale), delegate ()
			{
				m_IsBlinking = true;
			});
		}
	}

	private void ShowHighLight(UIComponent target)
	{
		// Null or non-interactive targets get no highlight.
		if (target == null || !target.isInteractive)
		{
			HideHighLight();
		}
		else
		{
			BlinkHighLight();
			m_HighLight.Show();
			m_HighLight.size = target.size;
			m_HighLight.pivot = target.pivot;
			m_HighLight.arbitraryPivotOffset = target.arbitraryPivotOffset;
			m_HighLight.transform.position = target.transform.position;
		}
	}

	private void HideHighLight()
	{
		m_HighLight.Hide();
	}

	public bool isVisible
	{
		get
		{
			return component.isVisible;
		}
	}

	/// <summary>
	/// m_IsClosing stops hover from bringing the panel back. The active guide's Deactivate is
	/// passed to SimulationManager.AddAction, not called here.
	/// </summary>
	public void OnClose()
	{
		Hide();
		m_IsClosing = true;
		GuideTriggerBase guide = Singleton<GuideManager>.instance.m_activeGuide;
		if (guide != null)
		{
			Singleton<SimulationManager>.instance.AddAction(guide.Deactivate);
		}
	}

	/// <summary>
	/// Resets the state for a new showing. A timeout of 0 or less never hides the panel
	/// automatically.
	/// </summary>
	public void SetTimeout(float timeout)
	{
		HideHighLight();
		m_IsFadingOut = false;
		m_IsClosing = false;
		m_LastShown = Time.realtimeSinceStartup;
		m_Timeout = timeout;
	}

	public static bool IsNull(object aObj)
	{
		// Equals(null) also catches a destroyed UnityEngine.Object, whose reference is not null.
		return aObj == null || aObj.Equals(null);
	}

	void LateUpdate()
	{
		if (component.isVisible)
		{
			// Looks the tag up again by name when it is missing or no longer valid, and only if a
			// name was recorded.
			if (IsNull(m_Tag) || (!IsNull(m_Tag) && !m_Tag.isValid))
				if (!String.IsNullOrEmpty(m_TagString))
					m_Tag = MonoTutorialTag.Find(m_TagString);
			if (!IsNull(m_Tag))
			{
				m_BackgroundSprite.spriteName = m_Tag.locationLess ? "TutorialBubble" : "TutorialBubbleRight";
				AdjustHeight();

				// Relative tags follow a world point with no highlight; other tags may highlight
				// their UI target before being placed.
				if (m_Tag.isRelative)
				{
					m_BackgroundSprite.flip = UISpriteFlip.None;
					Vector3 inScreen = Camera.main.WorldToScreenPoint(m_Tag.position);
					UIView view = component.GetUIView();
					inScreen = inScreen / view.inputScale;
					Vector3 posAdjust = component.pivot.UpperLeftToTransform(component.size, component.arbitraryPivotOffset);
					Vector3 guiPosition = view.ScreenPointToGUI(inScreen) + new Vector2(posAdjust.x, posAdjust.y);
					component.pivot = UIPivotPoint.BottomLeft;
					component.relativePosition = guiPosition;
					HideHighLight();
				}
				else
				{
					if (m_Tag is TutorialUITag)
					{
						TutorialUITag uiItem = (TutorialUITag)m_Tag;
						ShowHighLight(uiItem.target);
					}

					AdjustPosition(m_Tag.locationLess, m_Tag.position);
				}
			}
			// Example: shown at 10s with a timeout of 5, the panel hides after 15s. m_IsFadingOut
			// stops Hide from being called again each frame.
			if (!m_IsFadingOut && m_Timeout > 0f && Time.realtimeSinceStartup - m_LastShown > m_Timeout)
			{
				Hide();
				m_IsFadingOut = true;
			}
		}
	}
}
