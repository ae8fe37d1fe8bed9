/*
 * Collects sound requests each frame into a bounded list ranked by priority, then turns that list
 * into live Unity audio sources. Callers queue requests through the AddPlayer overloads.
 * UpdatePlayers then matches the requests against the linked list of active players rooted at
 * m_players. It refreshes or fades out looping sounds, lets one-shots finish, and obtains new
 * players from the AudioManager singleton for requests nothing consumed. UpdatePlayers empties the
 * request list and recomputes m_totalVolume, so requests must be re-added every frame before it
 * runs. Nothing is queued before its first call, because m_totalVolume starts at zero.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using UnityEngine;

public class AudioGroup
{
	/// <summary>
	/// One queued request; the objects in m_playerData are allocated once and reused, and clearing
	/// m_info and m_clip marks a request as consumed.
	/// </summary>
	public class PlayerData
	{
		public int m_id;

		public AudioInfo m_info;

		public AudioClip m_clip;

		public Vector3 m_position;

		public Vector3 m_velocity;

		/// <summary>
		/// Becomes the source's maxDistance; with the linear rolloff and zero minDistance set in
		/// UpdatePlayers, the sound reaches silence at this range.
		/// </summary>
		public float m_targetDistance;

		public float m_targetVolume;

		public float m_targetPitch;

		/// <summary>
		/// For 3D AudioInfo requests this is the remaining audible range (target distance minus
		/// distance to the listener); otherwise it is the requested volume.
		/// </summary>
		public float m_priority;

		public float m_fadeSpeed;

		public int m_startTimeSource;

		public bool m_loop;

		public bool m_is3d;

		public bool m_randomStartTime;
	}

	private SavedFloat m_groupVolume;

	/// <summary>
	/// Head of the singly linked list of active players, chained through m_nextPlayer; newly
	/// obtained players are pushed at the head.
	/// </summary>
	private AudioManager.AudioPlayer m_players;

	/// <summary>
	/// Request slots kept sorted by descending m_priority; only the first m_playerDataCount entries
	/// are live.
	/// </summary>
	private PlayerData[] m_playerData;

	private int m_maxActiveCount;

	private int m_playerDataCount;

	/// <summary>
	/// Snapshot of the group volume applied to queued volumes; it is refreshed at the end of
	/// UpdatePlayers.
	/// </summary>
	public float m_cachedVolume;

	/// <summary>
	/// Group volume times master volume; while it is below 0.01, every AddPlayer call returns
	/// without queuing.
	/// </summary>
	public float m_totalVolume;

	public AudioGroup(int maxActiveCount, SavedFloat volume)
	{
		this.m_maxActiveCount = maxActiveCount;
		this.m_groupVolume = volume;
		this.m_cachedVolume = volume;
		// Every slot is filled up front, so AddPlayer can reuse the object pushed off the end
		// instead of allocating.
		this.m_playerData = new PlayerData[maxActiveCount];
		for (int i = 0; i < maxActiveCount; i++)
		{
			this.m_playerData[i] = new PlayerData();
		}
	}

	/// <summary>
	/// Drops all queued requests, releases the clip and info references held by the slots, and
	/// returns every active player to the AudioManager.
	/// </summary>
	public void Reset()
	{
		this.m_playerDataCount = 0;
		if (this.m_playerData != null)
		{
			for (int i = 0; i < this.m_playerData.Length; i++)
			{
				this.m_playerData[i].m_info = null;
				this.m_playerData[i].m_clip = null;
			}
		}
		while (this.m_players != null)
		{
			// The next link is saved before ReleasePlayer so the walk does not read the released
			// player afterwards.
			AudioManager.AudioPlayer nextPlayer = this.m_players.m_nextPlayer;
			Singleton<AudioManager>.instance.ReleasePlayer(this.m_players);
			this.m_players = nextPlayer;
		}
	}

	/// <summary>
	/// Queues a request from an AudioInfo; a 3D request is ranked by how far inside its audible
	/// range it is.
	/// </summary>
	public void AddPlayer(AudioManager.ListenerInfo listenerInfo, int playerID, AudioInfo info, Vector3 position, Vector3 velocity, float distance, float volume, float pitch)
	{
		if (this.m_totalVolume < 0.01f)
		{
			return;
		}
		float num;
		if (info.m_is3D)
		{
			// Example: distance 100 with the listener 30 away gives priority 70, while a source
			// beyond its range gets a negative priority and is rejected below.
			num = distance - Vector3.Distance(position, listenerInfo.m_position);
		}
		else
		{
			num = volume;
		}
		// When the list is full, a request must beat the lowest-ranked entry, which it then
		// replaces; otherwise it only needs a priority of at least 0.01.
		if (this.m_playerDataCount == this.m_maxActiveCount)
		{
			if (num <= this.m_playerData[this.m_playerDataCount - 1].m_priority)
			{
				return;
			}
		}
		else if (num < 0.01f)
		{
			return;
		}
		int i;
		// Stops at the first slot with strictly lower priority, so entries with equal priority
		// keep their arrival order.
		for (i = 0; i < this.m_playerDataCount && this.m_playerData[i].m_priority >= num; i++)
		{
		}
		if (i >= this.m_maxActiveCount)
		{
			return;
		}
		// The swaps shift entries down by one and carry the last object up to slot i to be
		// overwritten. Example: with max 4 and priorities 5,3,2,1, a new 2.5 gives i = 2, and the
		// result is 5,3,2.5,2.
		for (int num2 = Mathf.Min(this.m_maxActiveCount - 1, this.m_playerDataCount); num2 > i; num2--)
		{
			PlayerData playerData = this.m_playerData[num2];
			this.m_playerData[num2] = this.m_playerData[num2 - 1];
			this.m_playerData[num2 - 1] = playerData;
		}
		PlayerData playerData2 = this.m_playerData[i];
		playerData2.m_id = playerID;
		playerData2.m_info = info;
		playerData2.m_clip = null;
		playerData2.m_position = (info.m_is3D ? position : Vector3.zero);
		playerData2.m_velocity = (info.m_is3D ? velocity : Vector3.zero);
		playerData2.m_targetDistance = (info.m_is3D ? distance : 1f);
		// The target volume combines the asset volume, the caller's volume and the group volume.
		playerData2.m_targetVolume = info.m_volume * volume * this.m_cachedVolume;
		playerData2.m_targetPitch = info.m_pitch * pitch;
		playerData2.m_priority = num;
		// Fade speed is in units per second for volume and pitch, so a 0.1 fade length gives 10
		// per second.
		playerData2.m_fadeSpeed = 1f / info.m_fadeLength;
		playerData2.m_loop = info.m_loop;
		playerData2.m_is3d = info.m_is3D;
		playerData2.m_startTimeSource = -1;
		playerData2.m_randomStartTime = info.m_randomTime;
		if (this.m_playerDataCount < this.m_maxActiveCount)
		{
			this.m_playerDataCount++;
		}
	}

	/// <summary>
	/// Queues a raw clip as a 2D request ranked by volume, with pitch 1 and fade speed 10; m_info
	/// stays null, so UpdatePlayers matches it by clip.
	/// </summary>
	public void AddPlayer(int playerID, AudioClip clip, float volume, bool loop)
	{
		if (m_totalVolume < 0.01f) return;

		float priority = volume;

		if (m_playerDataCount == m_maxActiveCount)
		{
			if (priority <= m_playerData[m_playerDataCount - 1].m_priority)
			{
				return;
			}
		}
		else if (priority < 0.01f)
		{
			return;
		}

		int i;
		for (i = 0; i < m_playerDataCount && m_playerData[i].m_priority >= priority; i++) ;

		if (i >= m_maxActiveCount)
		{
			return;
		}

		for (int j = Mathf.Min(m_maxActiveCount - 1, m_playerDataCount); j > i; j--)
		{
			PlayerData temp = m_playerData[j];
			m_playerData[j] = m_playerData[j - 1];
			m_playerData[j - 1] = temp;
		}

		PlayerData item = m_playerData[i];
		item.m_id = playerID;
		item.m_info = null;
		item.m_clip = clip;
		item.m_position = Vector3.zero;
		item.m_velocity = Vector3.zero;
		item.m_targetDistance = 1f;
		item.m_targetVolume = volume * m_cachedVolume;
		item.m_targetPitch = 1;
		item.m_priority = priority;
		item.m_fadeSpeed = 10;
		item.m_loop = loop;
		item.m_is3d = false;
		item.m_startTimeSource = -1;
		item.m_randomStartTime = false;

		if (m_playerDataCount < m_maxActiveCount)
		{
			m_playerDataCount++;
		}
	}

	/// <summary>
	/// Queues an AudioInfo without a position: position and velocity are zero, distance is 1 and
	/// pitch is the asset's own, while m_is3d still follows the asset.
	/// </summary>
	public void AddPlayer(int playerID, AudioInfo info, float volume)
	{
		if (m_totalVolume < 0.01f || info == null) return;

		float priority = volume;

		if (m_playerDataCount == m_maxActiveCount)
		{
			if (priority <= m_playerData[m_playerDataCount - 1].m_priority)
			{
				return;
			}
		}
		else if (priority < 0.01f)
		{
			return;
		}

		int i;
		for (i = 0; i < m_playerDataCount && m_playerData[i].m_priority >= priority; i++) ;

		if (i >= m_maxActiveCount)
		{
			return;
		}

		for (int j = Mathf.Min(m_maxActiveCount - 1, m_playerDataCount); j > i; j--)
		{
			PlayerData temp = m_playerData[j];
			m_playerData[j] = m_playerData[j - 1];
			m_playerData[j - 1] = temp;
		}

		PlayerData item = m_playerData[i];
		item.m_id = playerID;
		item.m_info = info;
		item.m_clip = null;
		item.m_position = Vector3.zero;
		item.m_velocity = Vector3.zero;
		item.m_targetDistance = 1f;
		item.m_targetVolume = info.m_volume * volume * m_cachedVolume;
		item.m_targetPitch = info.m_pitch;
		item.m_priority = priority;
		item.m_fadeSpeed = 1f / info.m_fadeLength;
		item.m_loop = info.m_loop;
		item.m_is3d = info.m_is3D;
		item.m_startTimeSource = -1;
		item.m_randomStartTime = info.m_randomTime;

		if (m_playerDataCount < m_maxActiveCount)
		{
			m_playerDataCount++;
		}
	}

	public void UpdatePlayers(AudioManager.ListenerInfo listenerInfo, float masterVolume)
	{
		AudioManager.AudioPlayer prev = null;
		AudioManager.AudioPlayer player = m_players;
		// Counts the one-shot players kept so far, so later one-shots in the list get a lower
		// volume cap and priority.
		int num = 0;
		while (player != null)
		{
			float num2 = 0f;
			// A looping player survives only while a matching request renews it each frame.
			if (player.m_source.loop)
			{
				bool foundEntry = false;
				int id = player.m_id;
				AudioInfo audioInfo = player.m_info;
				AudioClip clip = player.m_source.clip;
				for (int i = 0; i < m_playerDataCount; i++)
				{
					PlayerData playerData = m_playerData[i];
					// Players are matched by id and info; for clip-only requests, where both infos
					// are null, the clip must also match.
					if (playerData.m_id == id && playerData.m_info == audioInfo && ((audioInfo != null) || (playerData.m_clip == clip)))
					{
						// Volume is scaled by rank: with max 4, rank 1 and target 0.8, the goal is
						// 0.8 × 0.75 = 0.6.
						num2 = playerData.m_targetVolume * (1f - (float)i / (float)m_maxActiveCount);
						if (playerData.m_is3d)
						{
							if (player.m_source.maxDistance < playerData.m_targetDistance)
							{
								// Max distance moves toward its target at 100 times the fade speed
								// per second.
								player.m_source.maxDistance = Mathf.Min(playerData.m_targetDistance, player.m_source.maxDistance + Time.deltaTime * playerData.m_fadeSpeed * 100f);
							}
							else if (player.m_source.maxDistance > playerData.m_targetDistance)
							{
								player.m_source.maxDistance = Mathf.Max(playerData.m_targetDistance, player.m_source.maxDistance - Time.deltaTime * playerData.m_fadeSpeed * 100f);
							}
							player.m_transform.position = playerData.m_position;
							player.m_velocity = playerData.m_velocity;
							player.m_source.dopplerLevel = listenerInfo.m_dopplerLevel;
						}
						if (player.m_source.pitch < playerData.m_targetPitch)
						{
							player.m_source.pitch = Mathf.Min(playerData.m_targetPitch, player.m_source.pitch + Time.deltaTime * playerData.m_fadeSpeed);
						}
						else if (player.m_source.pitch > playerData.m_targetPitch)
						{
							player.m_source.pitch = Mathf.Max(playerData.m_targetPitch, player.m_source.pitch - Time.deltaTime * playerData.m_fadeSpeed);
						}
						if (player.m_source.volume < num2)
						{
							player.m_source.volume = Mathf.Min(num2, player.m_source.volume + Time.deltaTime * playerData.m_fadeSpeed);
						}
						else if (player.m_source.volume > num2)
						{
							player.m_source.volume = Mathf.Max(num2, player.m_source.volume - Time.deltaTime * playerData.m_fadeSpeed);
						}
						// Rank 0 gets 255; with max 4, rank 1 gets 255 - 63 = 192 by integer
						// division.
						player.m_source.priority = 255 - i * 255 / m_maxActiveCount;
						// Clearing the slot marks the request consumed, so the spawning loop below
						// does not start a second player for it.
						playerData.m_info = null;
						playerData.m_clip = null;
						foundEntry = true;
						break;
					}
				}
				if (foundEntry)
				{
					// A player obtained before its clip finished loading starts playing here once
					// the clip is loaded.
					if (player.m_notReady && player.m_source.clip.loadState == AudioDataLoadState.Loaded)
					{
						player.m_notReady = false;
						player.m_source.Play();
					}
				}
				else
				{
					// An unrenewed 3D loop keeps drifting along its last velocity while it fades.
					if (player.m_is3d)
					{
						player.m_transform.position = player.m_transform.position + player.m_velocity * Time.deltaTime;
						player.m_source.dopplerLevel = listenerInfo.m_dopplerLevel;
					}
					player.m_source.volume = Mathf.Max(0f, player.m_source.volume - Time.deltaTime * player.m_fadeSpeed);
					// Once nearly silent, the player is unlinked and released, and the walk
					// continues from its successor without advancing prev.
					if (player.m_source.volume < 0.01f)
					{
						AudioManager.AudioPlayer nextPlayer = player.m_nextPlayer;
						if (prev != null)
						{
							prev.m_nextPlayer = nextPlayer;
						}
						else
						{
							m_players = nextPlayer;
						}
						Singleton<AudioManager>.instance.ReleasePlayer(player);
						player = nextPlayer;
						continue;
					}
				}
			}
			else
			{
				// One-shot players are never restarted; a matching request is only consumed, so it
				// does not spawn a duplicate.
				bool foundEntry = false;
				int id = player.m_id;
				AudioInfo audioInfo = player.m_info;
				AudioClip clip = player.m_source.clip;
				for (int i = 0; i < m_playerDataCount; i++)
				{
					PlayerData playerData = m_playerData[i];
					if (playerData.m_id == id && playerData.m_info == audioInfo && ((audioInfo != null) || (playerData.m_clip == clip)))
					{
						playerData.m_info = null;
						playerData.m_clip = null;
						foundEntry = true;
						break;
					}
				}
				if (player.m_is3d)
				{
					player.m_transform.position = player.m_transform.position + player.m_velocity * Time.deltaTime;
					player.m_source.dopplerLevel = listenerInfo.m_dopplerLevel;
				}
				// Caps volume by position among the kept one-shots: with max 4, num 2 is capped at
				// 0.5 and num 4 or more at 0. The volume is only ever lowered here.
				float target = Mathf.Max(0f, 1f - (float)num / (float)m_maxActiveCount);
				if (target < player.m_source.volume)
				{
					player.m_source.volume = Mathf.Max(target, player.m_source.volume - Time.deltaTime * player.m_fadeSpeed);
				}
				// Max(0, …) keeps the priority non-negative once num exceeds the maximum.
				player.m_source.priority = Mathf.Max(0, 255 - num * 255 / m_maxActiveCount);
				if (player.m_notReady)
				{
					if (player.m_source.clip.loadState == AudioDataLoadState.Loaded)
					{
						player.m_notReady = false;
						player.m_source.Play();
					}
					num++;
				}
				else
				{
					// A finished or nearly silent one-shot is released unless a request matched it
					// this frame.
					if (!(player.m_source.isPlaying && player.m_source.volume >= 0.01f) && !foundEntry)
					{
						AudioManager.AudioPlayer nextPlayer = player.m_nextPlayer;
						if (prev != null)
						{
							prev.m_nextPlayer = nextPlayer;
						}
						else
						{
							m_players = nextPlayer;
						}
						Singleton<AudioManager>.instance.ReleasePlayer(player);
						player = nextPlayer;
						continue;
					}
					num++;
				}
			}
			prev = player;
			player = player.m_nextPlayer;
		}
		// Each request not consumed above gets a newly obtained player, pushed at the head of the
		// list.
		for (int i = 0; i < m_playerDataCount; i++)
		{
			PlayerData playerData = m_playerData[i];
			AudioManager.AudioPlayer audioPlayer = null;
			float startTime = 0f;
			if (playerData.m_info != null)
			{
				audioPlayer = Singleton<AudioManager>.instance.ObtainPlayer(playerData.m_info);
				if (playerData.m_randomStartTime)
				{
					startTime = UnityEngine.Random.value * playerData.m_info.GetLength();
				}
			}
			else if (playerData.m_clip != null)
			{
				audioPlayer = Singleton<AudioManager>.instance.ObtainPlayer(playerData.m_clip);
				if (playerData.m_randomStartTime)
				{
					startTime = UnityEngine.Random.value * playerData.m_clip.length;
				}
			}
			if (audioPlayer != null)
			{
				audioPlayer.m_id = playerData.m_id;
				audioPlayer.m_nextPlayer = m_players;
				audioPlayer.m_is3d = playerData.m_is3d;
				audioPlayer.m_fadeSpeed = playerData.m_fadeSpeed;
				m_players = audioPlayer;
				float num2 = playerData.m_targetVolume * (1f - (float)i / (float)m_maxActiveCount);
				if (playerData.m_is3d)
				{
					audioPlayer.m_source.dopplerLevel = listenerInfo.m_dopplerLevel;
					audioPlayer.m_source.maxDistance = playerData.m_targetDistance;
					audioPlayer.m_transform.position = playerData.m_position;
					audioPlayer.m_velocity = playerData.m_velocity;
				}
				audioPlayer.m_source.pitch = playerData.m_targetPitch;
				audioPlayer.m_source.loop = playerData.m_loop;
				audioPlayer.m_source.minDistance = 0f;
				audioPlayer.m_source.rolloffMode = AudioRolloffMode.Linear;
				audioPlayer.m_source.spatialBlend = (playerData.m_is3d ? 1f : 0f);
				if (playerData.m_loop)
				{
					// Loops start at one frame's worth of fade and ramp up on later frames;
					// one-shots start at their full rank-scaled volume.
					audioPlayer.m_source.volume = Mathf.Min(num2, Time.deltaTime * playerData.m_fadeSpeed);
				}
				else
				{
					audioPlayer.m_source.volume = num2;
				}
				audioPlayer.m_source.time = startTime;
				audioPlayer.m_source.priority = 255 - i * 255 / m_maxActiveCount;
				audioPlayer.m_source.reverbZoneMix = ((!playerData.m_is3d) ? 0f : 1f);
				// A clip that is not yet loaded leaves the player flagged, and the first loop
				// starts it on a later frame.
				if (audioPlayer.m_source.clip.loadState == AudioDataLoadState.Loaded)
				{
					audioPlayer.m_notReady = false;
					audioPlayer.m_source.Play();
				}
				else
				{
					audioPlayer.m_notReady = true;
				}
			}
		}
		// Requests last one frame: the list is emptied and the group volume is re-read for the
		// next round of AddPlayer calls.
		m_playerDataCount = 0;
		m_cachedVolume = m_groupVolume;
		m_totalVolume = m_cachedVolume * masterVolume;
	}
}
