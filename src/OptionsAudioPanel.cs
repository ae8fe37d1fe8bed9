/*
 * Binds seven volume sliders to persisted settings values and shows each as a rounded percentage
 * label. Awake copies each stored value into its slider and label, then routes slider changes
 * through the matching property setter. Each setter plays a feedback sound when allowed, stores
 * the value and refreshes the label. Only the main volume is also applied to the engine's
 * AudioListener, both at Awake and on each change. The feedback sound is muted from a level's
 * pre-load or pre-unload until the level finishes loading, tracked through LoadingManager events
 * held while the panel is enabled.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public class OptionsAudioPanel : UICustomControl
{
	/// <summary>
	/// Plays the feedback clip at a fixed volume of 1, since this value is applied as the
	/// listener's master volume rather than to one sound. It then stores the value in the
	/// SavedFloat, the listener and the label.
	/// </summary>
	public float mainAudioVolume
	{
		get
		{
			return (float)this.m_MainAudioVolume;
		}
		set
		{
			if (this.m_EnableAudio && this.m_VolumeChangedSound != null && Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.PlaySound(this.m_VolumeChangedSound, 1f, true);
			}
			this.m_MainAudioVolume.value = value;
			AudioListener.volume = value;
			this.m_MainPercentage.text = this.RebuildAudioLabel(value);
		}
	}

	/// <summary>
	/// This setter and the five below share one pattern. The feedback clip plays at the new value,
	/// so a value of 0.3 is heard at 0.3, then the SavedFloat and label are updated. None of them
	/// touches AudioListener.
	/// </summary>
	public float effectAudioVolume
	{
		get
		{
			return (float)this.m_EffectAudioVolume;
		}
		set
		{
			if (this.m_EnableAudio && this.m_VolumeChangedSound != null && Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.PlaySound(this.m_VolumeChangedSound, value, true);
			}
			this.m_EffectAudioVolume.value = value;
			this.m_EffectPercentage.text = this.RebuildAudioLabel(value);
		}
	}

	public float uiAudioVolume
	{
		get
		{
			return (float)this.m_UiAudioVolume;
		}
		set
		{
			if (this.m_EnableAudio && this.m_VolumeChangedSound != null && Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.PlaySound(this.m_VolumeChangedSound, value, true);
			}
			this.m_UiAudioVolume.value = value;
			this.m_UIPercentage.text = this.RebuildAudioLabel(value);
		}
	}

	public float chirperAudioVolume
	{
		get
		{
			return (float)this.m_ChirperAudioVolume;
		}
		set
		{
			if (this.m_EnableAudio && this.m_VolumeChangedSound != null && Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.PlaySound(this.m_VolumeChangedSound, value, true);
			}
			this.m_ChirperAudioVolume.value = value;
			this.m_ChirperPercentage.text = this.RebuildAudioLabel(value);
		}
	}

	public float ambientAudioVolume
	{
		get
		{
			return (float)this.m_AmbientAudioVolume;
		}
		set
		{
			if (this.m_EnableAudio && this.m_VolumeChangedSound != null && Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.PlaySound(this.m_VolumeChangedSound, value, true);
			}
			this.m_AmbientAudioVolume.value = value;
			this.m_AmbientPercentage.text = this.RebuildAudioLabel(value);
		}
	}

	public float musicAudioVolume
	{
		get
		{
			return (float)this.m_MusicAudioVolume;
		}
		set
		{
			if (this.m_EnableAudio && this.m_VolumeChangedSound != null && Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.PlaySound(this.m_VolumeChangedSound, value, true);
			}
			this.m_MusicAudioVolume.value = value;
			this.m_MusicPercentage.text = this.RebuildAudioLabel(value);
		}
	}

	public float broadcastAudioVolume
	{
		get
		{
			return (float)this.m_BroadcastAudioVolume;
		}
		set
		{
			if (this.m_EnableAudio && this.m_VolumeChangedSound != null && Singleton<AudioManager>.exists)
			{
				Singleton<AudioManager>.instance.PlaySound(this.m_VolumeChangedSound, value, true);
			}
			this.m_BroadcastAudioVolume.value = value;
			this.m_BroadcastPercentage.text = this.RebuildAudioLabel(value);
		}
	}

	private void Awake()
	{
		// Applies the stored main volume to the listener as soon as the panel wakes. m_EnableAudio
		// starts true so slider moves on the menu give feedback.
		AudioListener.volume = (float)this.m_MainAudioVolume;
		this.m_EnableAudio = true;
		// The Broadcast row is shown only when the DLC checked here is owned. Its slider is still
		// initialized and wired below either way.
		bool isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
		base.Find("Broadcast").isVisible = isVisible;
		// Each slider value is set before its handler is attached. This way initialization neither
		// plays the feedback sound nor writes the setting back.
		this.m_MainSlider.value = this.mainAudioVolume;
		this.m_MainPercentage.text = this.RebuildAudioLabel(this.mainAudioVolume);
		this.m_MainSlider.eventValueChanged += delegate(UIComponent c, float i)
		{
			this.mainAudioVolume = i;
		};
		this.m_MusicSlider.value = this.musicAudioVolume;
		this.m_MusicPercentage.text = this.RebuildAudioLabel(this.musicAudioVolume);
		this.m_MusicSlider.eventValueChanged += delegate(UIComponent c, float i)
		{
			this.musicAudioVolume = i;
		};
		this.m_AmbientSlider.value = this.ambientAudioVolume;
		this.m_AmbientPercentage.text = this.RebuildAudioLabel(this.ambientAudioVolume);
		this.m_AmbientSlider.eventValueChanged += delegate(UIComponent c, float i)
		{
			this.ambientAudioVolume = i;
		};
		this.m_BroadcastSlider.value = this.broadcastAudioVolume;
		this.m_BroadcastPercentage.text = this.RebuildAudioLabel(this.broadcastAudioVolume);
		this.m_BroadcastSlider.eventValueChanged += delegate(UIComponent c, float i)
		{
			this.broadcastAudioVolume = i;
		};
		this.m_EffectSlider.value = this.effectAudioVolume;
		this.m_EffectPercentage.text = this.RebuildAudioLabel(this.effectAudioVolume);
		this.m_EffectSlider.eventValueChanged += delegate(UIComponent c, float i)
		{
			this.effectAudioVolume = i;
		};
		this.m_UISlider.value = this.uiAudioVolume;
		this.m_UIPercentage.text = this.RebuildAudioLabel(this.uiAudioVolume);
		this.m_UISlider.eventValueChanged += delegate(UIComponent c, float i)
		{
			this.uiAudioVolume = i;
		};
		this.m_ChirperSlider.value = this.chirperAudioVolume;
		this.m_ChirperPercentage.text = this.RebuildAudioLabel(this.chirperAudioVolume);
		this.m_ChirperSlider.eventValueChanged += delegate(UIComponent c, float i)
		{
			this.chirperAudioVolume = i;
		};
		// Fills the warning once here; locale changes later redo it through OnLocaleChanged.
		this.PopulateRadioStreamWarning();
	}

	private void PopulateRadioStreamWarning()
	{
		UILabel uilabel = base.Find<UILabel>("RadioLegalTitle");
		uilabel.text = Locale.Get("STREAMINGWARNING", "Title");
		UILabel uilabel2 = base.Find<UILabel>("RadioLegalMessage");
		// The message template gets one format argument: a newline, a dash and the localized
		// channel title.
		string str = Environment.NewLine + "- " + Locale.Get("RADIO_CHANNEL_TITLE", "GoldFM");
		str = StringUtils.SafeFormat(Locale.Get("STREAMINGWARNING", "Message"), str);
		uilabel2.text = str;
	}

	private void OnLocaleChanged()
	{
		this.PopulateRadioStreamWarning();
	}

	private void OnEnable()
	{
		// Every subscription here, including the locale one, depends on LoadingManager existing.
		// Without it, neither level events nor locale changes reach this panel. Pre-load and
		// pre-unload both mute the feedback sound while a level changes.
		if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.m_levelLoaded += this.OnLevelLoaded;
			Singleton<LoadingManager>.instance.m_levelPreLoaded += this.OnLevelUnloaded;
			Singleton<LoadingManager>.instance.m_levelPreUnloaded += this.OnLevelUnloaded;
			LocaleManager.eventLocaleChanged += this.OnLocaleChanged;
		}
	}

	private void OnDisable()
	{
		if (Singleton<LoadingManager>.exists)
		{
			// Mirrors OnEnable so a disabled panel leaves no handlers on the singleton or the
			// locale event.
			Singleton<LoadingManager>.instance.m_levelLoaded -= this.OnLevelLoaded;
			Singleton<LoadingManager>.instance.m_levelPreLoaded -= this.OnLevelUnloaded;
			Singleton<LoadingManager>.instance.m_levelPreUnloaded -= this.OnLevelUnloaded;
			LocaleManager.eventLocaleChanged -= this.OnLocaleChanged;
		}
	}

	private string RebuildAudioLabel(float value)
	{
		// Multiplies by 100 and rounds to a whole number. For example, 0.456 becomes 45.6 and then
		// 46, which is inserted into the localized percentage format.
		return StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), Mathf.Round(value * 100f));
	}

	private void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		// Feedback resumes once a level has loaded; the update mode is not used.
		this.m_EnableAudio = true;
	}

	private void OnLevelUnloaded()
	{
		this.m_EnableAudio = false;
	}

	/// <summary>
	/// Clip every volume setter plays as feedback; when it is null, no sound plays.
	/// </summary>
	public AudioClip m_VolumeChangedSound;

	/// <summary>
	/// True after Awake and after a level load, and false from pre-load or pre-unload until the
	/// next load. Setters play the feedback sound only while this is true.
	/// </summary>
	private bool m_EnableAudio;

	/// <summary>
	/// Each SavedFloat binds a settings key in the game settings file to a default. The properties
	/// read and write through these fields instead of keeping their own copy.
	/// </summary>
	private SavedFloat m_MainAudioVolume = new SavedFloat(Settings.mainAudioVolume, Settings.gameSettingsFile, DefaultSettings.mainAudioVolume, true);

	private SavedFloat m_MusicAudioVolume = new SavedFloat(Settings.musicAudioVolume, Settings.gameSettingsFile, DefaultSettings.musicAudioVolume, true);

	private SavedFloat m_AmbientAudioVolume = new SavedFloat(Settings.ambientAudioVolume, Settings.gameSettingsFile, DefaultSettings.ambientAudioVolume, true);

	private SavedFloat m_BroadcastAudioVolume = new SavedFloat(Settings.broadcastAudioVolume, Settings.gameSettingsFile, DefaultSettings.broadcastAudioVolume, true);

	private SavedFloat m_EffectAudioVolume = new SavedFloat(Settings.effectAudioVolume, Settings.gameSettingsFile, DefaultSettings.effectAudioVolume, true);

	private SavedFloat m_UiAudioVolume = new SavedFloat(Settings.uiAudioVolume, Settings.gameSettingsFile, DefaultSettings.uiAudioVolume, true);

	private SavedFloat m_ChirperAudioVolume = new SavedFloat(Settings.chirperAudioVolume, Settings.gameSettingsFile, DefaultSettings.chirperAudioVolume, true);

	/// <summary>
	/// These sliders and labels are assigned through Unity serialization, unlike the Broadcast row
	/// and warning labels, which are found by name.
	/// </summary>
	[SerializeField]
	private UISlider m_MainSlider;

	[SerializeField]
	private UILabel m_MainPercentage;

	[SerializeField]
	private UISlider m_MusicSlider;

	[SerializeField]
	private UILabel m_MusicPercentage;

	[SerializeField]
	private UISlider m_AmbientSlider;

	[SerializeField]
	private UILabel m_AmbientPercentage;

	[SerializeField]
	private UISlider m_BroadcastSlider;

	[SerializeField]
	private UILabel m_BroadcastPercentage;

	[SerializeField]
	private UISlider m_EffectSlider;

	[SerializeField]
	private UILabel m_EffectPercentage;

	[SerializeField]
	private UISlider m_UISlider;

	[SerializeField]
	private UILabel m_UIPercentage;

	[SerializeField]
	private UISlider m_ChirperSlider;

	[SerializeField]
	private UILabel m_ChirperPercentage;
}
