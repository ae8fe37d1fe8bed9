/*
 * Edits the text of a chirp or story-message effect that belongs to the selected trigger
 * milestone, showing the matching sprite and the message in a label. Clicking the background opens
 * a modal text overlay, which calls back OnTextOverLaySubmitted; a non-empty result is written
 * through currentText to both the label and the effect's m_message. The effect object lives on the
 * parent EffectItem, reached through currentTriggerEffect. SetDefaultValues creates a new effect
 * and adds it to the milestone, Load attaches an existing one, and hiding removes the effect from
 * the milestone again.
 */
using ColossalFramework.UI;

public class EffectItemMessage : EffectSubItem
{
	UISprite m_chirpSprite;
	UISprite m_messageSprite;
	UILabel m_messageText;
	UIButton m_bgButton;
	UIScrollablePanel m_scrollablePanel;
	TextFieldOverlay m_textFieldOverlay;
	/// <summary>
	/// Looked up by name in the UIView library on first access, then cached in m_textFieldOverlay
	/// for later clicks.
	/// </summary>
	public TextFieldOverlay textFieldOverlay
	{
		get
		{
			if (m_textFieldOverlay == null)
			{
				m_textFieldOverlay = UIView.library.Get<TextFieldOverlay>("TextFieldOverlay");
			}
			return m_textFieldOverlay;
		}
	}
	/// <summary>
	/// Reads or writes m_message on whichever of the two effect types is current; any other effect
	/// logs an error, and the getter then returns an empty string.
	/// </summary>
	string currentText
	{
		get
		{
			MessageEffect messageEffect = currentTriggerEffect as MessageEffect;
			if (messageEffect != null)
				return messageEffect.m_message;
			else
			{
				ChirpEffect chirpEffect = currentTriggerEffect as ChirpEffect;
				if (chirpEffect != null)
				{
					return chirpEffect.m_message;
				}
				else
				{
					UnityEngine.Debug.LogError("Could not get current text");
					return string.Empty;
				}
			}
		}
		set
		{
			// The label is updated first, so it changes even when the current effect is neither
			// type and the write is only logged.
			m_messageText.text = value;
			MessageEffect messageEffect = currentTriggerEffect as MessageEffect;
			if (messageEffect != null)
				messageEffect.m_message = value;
			else
			{
				ChirpEffect chirpEffect = currentTriggerEffect as ChirpEffect;
				if (chirpEffect != null)
				{
					chirpEffect.m_message = value;
				}
				else
				{
					UnityEngine.Debug.LogError("Could not set current text");
				}
			}
		}
	}
	void Awake()
	{
		m_messageText = Find<UILabel>("MessageText");
		m_bgButton = Find<UIButton>("MessageBoxBackgroundButton");
		m_bgButton.eventMouseWheel += OnBGButtonMouseWheel;
		m_bgButton.eventClicked += OnBGButtonClicked;

		m_scrollablePanel = Find<UIScrollablePanel>("ScrollablePanel");

		m_chirpSprite = Find<UISprite>("SpriteChirp");
		m_messageSprite = Find<UISprite>("SpriteMessage");
	}

	void OnBGButtonMouseWheel(UIComponent component, UIMouseEventParameter eventParam)
	{
		// Wheel events on the background button are forwarded to the scroll panel; e.g. wheelDelta
		// 1 with scrollWheelAmount 20 lowers the scroll position by 20.
		m_scrollablePanel.scrollPosition -= new UnityEngine.Vector2(0f, eventParam.wheelDelta * m_scrollablePanel.scrollWheelAmount);
	}

	protected override void ShowImpl()
	{
		// Effect types other than Chirp and StoryMessage leave both sprites as they were.
		if (m_currentEffectType == EffectItem.EffectType.Chirp)
		{
			m_chirpSprite.isVisible = true;
			m_messageSprite.isVisible = false;
		}
		else if (m_currentEffectType == EffectItem.EffectType.StoryMessage)
		{
			m_chirpSprite.isVisible = false;
			m_messageSprite.isVisible = true;
		}
	}

	protected override void SetDefaultValuesImpl()
	{
		if (m_currentEffectType == EffectItem.EffectType.Chirp)
		{
			// The effect must be added and stored before currentText is assigned, because the
			// setter writes into currentTriggerEffect.
			currentTriggerEffect = currentTriggerMilestone.AddEffect<ChirpEffect>();
			currentText = ColossalFramework.Globalization.Locale.Get("TRIGGERPANEL_DEFAULTCHIRP");
		}
		else if (m_currentEffectType == EffectItem.EffectType.StoryMessage)
		{
			currentTriggerEffect = currentTriggerMilestone.AddEffect<MessageEffect>();
			currentText = ColossalFramework.Globalization.Locale.Get("TRIGGERPANEL_DEFAULTMESSAGE");
		}
	}

	public void Load(ChirpEffect chirpEffect)
	{
		currentTriggerEffect = chirpEffect;
		m_currentEffectType = EffectItem.EffectType.Chirp;
		// Only the label is set here; the effect already holds this message, so the currentText
		// setter is not needed.
		m_messageText.text = chirpEffect.m_message;

		Show(EffectItem.EffectType.Chirp);
	}

	public void Load(MessageEffect messageEffect)
	{
		currentTriggerEffect = messageEffect;
		m_currentEffectType = EffectItem.EffectType.StoryMessage;
		m_messageText.text = messageEffect.m_message;

		Show(EffectItem.EffectType.StoryMessage);
	}

	protected override void HideImpl()
	{
		// Hiding this editor deletes its effect from the milestone, so the effect is removed as
		// well, not just made invisible.
		currentTriggerMilestone.RemoveEffect(currentTriggerEffect);
	}

	void OnBGButtonClicked(UIComponent component, UIMouseEventParameter eventParam)
	{
		// The overlay is shown first, then loaded with this item as the callback target; focusing
		// its text field lets typing start at once.
		UIView.library.ShowModal("TextFieldOverlay");
		textFieldOverlay.ShowTextField(this, currentText);

		UIView.SetFocus(textFieldOverlay.Find<UITextField>("TextField"));
	}

	public void OnTextOverLaySubmitted(string text)
	{
		UIView.library.Hide("TextFieldOverlay");
		// An empty string is what Cancel sends, so an empty submission keeps the old message
		// instead of clearing it.
		if (!string.IsNullOrEmpty(text))
		{
			currentText = text;
		}
	}
}
