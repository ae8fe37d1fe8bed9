/*
 * Each frame LateUpdate moves the listener to the main camera, asks every registered audible
 * manager for its sounds once loading is complete, then lets the three groups update their players
 * at the master volume, or 0 when all is muted. Players come from a free list linked through
 * m_nextPlayer and go back to it in ReleasePlayer. In both radio arrays index 0 stands for none,
 * so loops start at 1; selecting a station creates its channel, and LateUpdate starts the
 * channel's next content whenever the selection changes or the clip ends.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Threading;
using UnityEngine;

// Plays the sounds: each frame every audible manager is asked for its sounds around the listener
// (the main camera), the groups update their players from those requests, and one-shot sounds and
// events play through pooled players. Also keeps the radio channels and which one is listened to.
public class AudioManager : SimulationManagerBase<AudioManager, AudioProperties>, ISimulationManager
{
	/// <summary>
	/// Capacities of the two radio arrays, which Awake passes to their constructors.
	/// </summary>
	public const int MAX_RADIO_CHANNELS = 256;
	public const int MAX_RADIO_CONTENTS = 8192;

	public class ListenerInfo
	{
		public Vector3 m_position;
		public Quaternion m_rotation;
		public float m_dopplerLevel = 1f;
		public float m_height;
	}

	public class AudioPlayer
	{
		public int m_id;
		public AudioInfo m_info;
		public AudioSource m_source;
		public Transform m_transform;
		public Vector3 m_velocity;
		public float m_fadeSpeed;
		public bool m_is3d;
		public bool m_notReady;
		/// <summary>
		/// Link in the free list; ObtainPlayer sets it to null, so it is only meaningful while the
		/// player is free.
		/// </summary>
		public AudioPlayer m_nextPlayer;
	}

	/// <summary>
	/// Static, so a registration lasts beyond any one manager instance; RegisterAudibleManager
	/// skips null.
	/// </summary>
	private static FastList<IAudibleManager> m_audibles = new FastList<IAudibleManager>();

	[NonSerialized]
	public Array16<RadioChannelData> m_radioChannels;
	[NonSerialized]
	public Array16<RadioContentData> m_radioContents;
	[NonSerialized]
	public bool isAfterDarkMenu;
	[NonSerialized]
	public bool isShowingCredits;

	public event Action m_radioContentChanged;

	private AudioGroup m_defaultGroup;
	private AudioGroup m_ambientGroup;
	private AudioGroup m_effectGroup;
	private ListenerInfo m_listenerInfo;
	private AudioPlayer m_freePlayers;
	private AudioSource m_uiSource;
	private AudioSource m_radioSource;
	/// <summary>
	/// The channel LateUpdate last started, compared with m_activeRadioChannel to notice a change
	/// of station.
	/// </summary>
	private ushort m_playingRadioChannel;
	private SavedFloat m_mainVolume;
	private bool m_muteAll;
	private bool m_muteRadio;
	private ushort m_activeRadioChannel;

	public AudioGroup DefaultGroup => m_defaultGroup;

	public AudioGroup AmbientGroup => m_ambientGroup;

	public AudioGroup EffectGroup => m_effectGroup;

	public ListenerInfo CurrentListenerInfo => m_listenerInfo;

	public float MasterVolume => m_mainVolume.value;

	public bool MuteAll
	{
		get { return m_muteAll; }
		set { m_muteAll = value; }
	}

	public bool MuteRadio
	{
		get { return m_muteRadio; }
		set { m_muteRadio = value; }
	}

	protected override void Awake()
	{
		base.Awake();
		m_mainVolume = new SavedFloat(Settings.mainAudioVolume, Settings.gameSettingsFile, DefaultSettings.mainAudioVolume, true);
		// The default and effect groups read the same saved effect volume setting.
		m_defaultGroup = new AudioGroup(16, new SavedFloat(Settings.effectAudioVolume, Settings.gameSettingsFile, DefaultSettings.effectAudioVolume, true));
		m_ambientGroup = new AudioGroup(8, new SavedFloat(Settings.ambientAudioVolume, Settings.gameSettingsFile, DefaultSettings.ambientAudioVolume, true));
		m_effectGroup = new AudioGroup(8, new SavedFloat(Settings.effectAudioVolume, Settings.gameSettingsFile, DefaultSettings.effectAudioVolume, true));
		m_listenerInfo = new ListenerInfo();
		m_radioChannels = new Array16<RadioChannelData>(MAX_RADIO_CHANNELS);
		m_radioContents = new Array16<RadioContentData>(MAX_RADIO_CONTENTS);
		// Taken at once so that no later channel or content gets the index that means none.
		ushort reserved;
		m_radioChannels.CreateItem(out reserved);
		m_radioContents.CreateItem(out reserved);
		m_uiSource = gameObject.AddComponent<AudioSource>();
		m_radioSource = gameObject.AddComponent<AudioSource>();
	}

	public static void RegisterAudibleManager(IAudibleManager manager)
	{
		if (manager != null)
		{
			m_audibles.Add(manager);
		}
	}

	private void LateUpdate()
	{
		Camera camera = Camera.main;
		if (camera != null)
		{
			m_listenerInfo.m_position = camera.transform.position;
			m_listenerInfo.m_rotation = camera.transform.rotation;
			m_listenerInfo.m_height = camera.transform.position.y;
		}
		// The groups below still update every frame, even while the audibles are not asked.
		if (Singleton<LoadingManager>.instance.m_loadingComplete)
		{
			for (int i = 0; i < m_audibles.m_size; i++)
			{
				m_audibles.m_buffer[i].PlayAudio(m_listenerInfo);
			}
		}
		float volume = m_muteAll ? 0f : MasterVolume;
		m_defaultGroup.UpdatePlayers(m_listenerInfo, volume);
		m_ambientGroup.UpdatePlayers(m_listenerInfo, volume);
		m_effectGroup.UpdatePlayers(m_listenerInfo, volume);
		// Muting either all sound or just the radio silences the radio source without stopping it.
		m_radioSource.volume = (m_muteAll || m_muteRadio) ? 0f : MasterVolume;
		ushort channel = m_activeRadioChannel;
		// For example, with channel 3 active and playing, the clip ending makes isPlaying false
		// and the next content starts.
		if (channel != 0 && (channel != m_playingRadioChannel || !m_radioSource.isPlaying))
		{
			m_playingRadioChannel = channel;
			PlayNextRadioContent(channel);
		}
	}

	// The station's next content in turn (its contents in load order, from the start again after the last) becomes the
	// channel's current content and plays.
	private void PlayNextRadioContent(ushort channel)
	{
		RadioChannelInfo station = m_radioChannels.m_buffer[channel].Info;
		ushort current = m_radioChannels.m_buffer[channel].m_currentContent;
		RadioContentInfo last = (current != 0) ? m_radioContents.m_buffer[current].Info : null;
		int count = PrefabCollection<RadioContentInfo>.LoadedCount();
		RadioContentInfo next = null;
		bool passed = last == null;
		// Two laps over the loaded contents let the search wrap past the end. With contents A, B
		// and C, the station on A and C and C last: A and B are skipped, C sets passed, and the
		// second lap picks A. With only A, last being A, the first lap only sets passed and the
		// second picks A again. With none loaded the loop does not run.
		for (int i = 0; i < count * 2 && next == null; i++)
		{
			RadioContentInfo info = PrefabCollection<RadioContentInfo>.GetLoaded((uint)(i % count));
			if (passed && info.m_radioChannels != null && Array.IndexOf(info.m_radioChannels, station) != -1)
			{
				next = info;
			}
			passed = passed || info == last;
		}
		ushort content;
		// The new content is created before the old is released; when nothing is found or no item
		// is free, the channel keeps its old content and nothing new plays.
		if (next == null || !m_radioContents.CreateItem(out content))
		{
			return;
		}
		if (current != 0)
		{
			m_radioContents.m_buffer[current] = default(RadioContentData);
			m_radioContents.ReleaseItem(current);
		}
		m_radioContents.m_buffer[content].m_flags = RadioContentData.Flags.Created;
		m_radioContents.m_buffer[content].Info = next;
		m_radioChannels.m_buffer[channel].m_currentContent = content;
		m_radioSource.clip = next.m_clip;
		m_radioSource.Play();
		// Copied to a local so the event cannot become null between the check and the call.
		Action handler = m_radioContentChanged;
		if (handler != null)
		{
			handler();
		}
	}

	// A 2D sound at once, as for the user interface; ignoreMute plays it even when all is muted.
	public void PlaySound(AudioClip clip, float volume, bool ignoreMute = false)
	{
		if (clip == null || (m_muteAll && !ignoreMute))
		{
			return;
		}
		// The clip volume is scaled by the master volume: 0.5 at a master of 0.8 plays at 0.4.
		m_uiSource.PlayOneShot(clip, volume * MasterVolume);
	}

	// A one-shot sound in the world, taken by the group like any other request this frame.
	public void AddEvent(AudioGroup group, AudioInfo info, Vector3 position, Vector3 velocity, float maxDistance, float volume, float pitch)
	{
		if (group == null || info == null)
		{
			return;
		}
		group.AddPlayer(m_listenerInfo, info.GetInstanceID(), info, position, velocity, maxDistance, volume, pitch);
	}

	public AudioPlayer ObtainPlayer(AudioInfo info)
	{
		// The clip taken here is given back by ReleasePlayer through m_info; the clip overload
		// leaves m_info null, so nothing is given back for it.
		AudioPlayer player = ObtainPlayer(info.ObtainClip());
		player.m_info = info;
		return player;
	}

	public AudioPlayer ObtainPlayer(AudioClip clip)
	{
		// Reuses the head of the free list, otherwise makes a new player object under the manager.
		AudioPlayer player = m_freePlayers;
		if (player != null)
		{
			m_freePlayers = player.m_nextPlayer;
		}
		else
		{
			player = new AudioPlayer();
			GameObject playerObject = new GameObject("Audio Player");
			playerObject.transform.parent = transform;
			player.m_transform = playerObject.transform;
			player.m_source = playerObject.AddComponent<AudioSource>();
		}
		// A reused player keeps its source and transform; link, info, clip and velocity are set
		// anew.
		player.m_nextPlayer = null;
		player.m_info = null;
		player.m_source.clip = clip;
		player.m_velocity = Vector3.zero;
		return player;
	}

	public void ReleasePlayer(AudioPlayer player)
	{
		if (player == null)
		{
			return;
		}
		player.m_source.Stop();
		player.m_source.clip = null;
		if (player.m_info != null)
		{
			player.m_info.ReleaseClip();
			player.m_info = null;
		}
		// Pushed on the front of the free list, so the most recently released player is the next
		// one obtained.
		player.m_nextPlayer = m_freePlayers;
		m_freePlayers = player;
	}

	public ushort GetActiveRadioChannel()
	{
		return m_activeRadioChannel;
	}

	public RadioChannelInfo GetActiveRadioChannelInfo()
	{
		return (m_activeRadioChannel != 0) ? m_radioChannels.m_buffer[m_activeRadioChannel].Info : null;
	}

	// Switches to the channel playing this station, creating the channel the first time.
	public void SetActiveRadioChannelInfo(RadioChannelInfo info)
	{
		ushort channel = 0;
		if (info != null)
		{
			// Only created channels (flags not 0) are matched; when none matches and no item is
			// free, channel stays 0 and the radio is switched off.
			for (int i = 1; i < m_radioChannels.m_size; i++)
			{
				if (m_radioChannels.m_buffer[i].m_flags != 0 && m_radioChannels.m_buffer[i].Info == info)
				{
					channel = (ushort)i;
					break;
				}
			}
			if (channel == 0 && m_radioChannels.CreateItem(out channel))
			{
				RadioChannelData data = default(RadioChannelData);
				data.m_flags = RadioChannelData.Flags.Created;
				data.m_infoIndex = (ushort)info.m_prefabDataIndex;
				m_radioChannels.m_buffer[channel] = data;
			}
		}
		// Handlers run only on a real change, so selecting the active station again does nothing.
		if (channel != m_activeRadioChannel)
		{
			m_activeRadioChannel = channel;
			Action handler = m_radioContentChanged;
			if (handler != null)
			{
				// Its handlers are the user interface's, so they run on the main thread.
				ThreadHelper.dispatcher.Dispatch(handler);
			}
		}
	}

	// A level starts on its first station, its channels and contents made anew.
	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		ClearRadio();
		// With no stations loaded the active channel stays 0 after the clear.
		if (PrefabCollection<RadioChannelInfo>.LoadedCount() != 0)
		{
			SetActiveRadioChannelInfo(PrefabCollection<RadioChannelInfo>.GetLoaded(0));
		}
	}

	// Drops the radio channels and contents and every queued sound of the old city.
	public void ClearAll()
	{
		ClearRadio();
		m_defaultGroup.Reset();
		m_ambientGroup.Reset();
		m_effectGroup.Reset();
	}

	private void ClearRadio()
	{
		for (int i = 1; i < m_radioChannels.m_size; i++)
		{
			if (m_radioChannels.m_buffer[i].m_flags != 0)
			{
				// Each slot is zeroed before release so a reused index starts from empty data.
				m_radioChannels.m_buffer[i] = default(RadioChannelData);
				m_radioChannels.ReleaseItem((ushort)i);
			}
		}
		for (int j = 1; j < m_radioContents.m_size; j++)
		{
			if (m_radioContents.m_buffer[j].m_flags != 0)
			{
				m_radioContents.m_buffer[j] = default(RadioContentData);
				m_radioContents.ReleaseItem((ushort)j);
			}
		}
		// Both reset, so LateUpdate starts nothing until a channel is selected again.
		m_activeRadioChannel = 0;
		m_playingRadioChannel = 0;
	}

	/// <summary>
	/// The interface members forward to the base class's methods of the same names.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}
}
