// Stand-in for the platform (Steam) service: active and offline; no overlay, controller, cloud or workshop content; nothing owned unless a test says so.
using System;
using System.Collections.Generic;

namespace ColossalFramework.PlatformServices
{
	public static class PlatformService
	{
		public delegate void AuthTicketReceivedHandler(Result result, string ticket, uint handle);

		public delegate void PersonaStateChangeHandler(UserID id, PersonaChange flags);

		public delegate void SteamControllerInitHandler();

		public delegate void PlatformServiceShutdownHandler();

		private static readonly object sLock = new object();

		private static readonly HashSet<uint> sOwned = new HashSet<uint>();

		private static readonly Workshop sWorkshop = new Workshop();

		private static readonly Achievements sAchievements = new Achievements();

		private static readonly Cloud sCloud = new Cloud();

		private static readonly User sUser = new User(LocalUserID(Environment.UserName), Environment.UserName);

		// Offline these are never raised (no ticket, no persona updates, no controller, no shutdown request),
		// so subscribers are not kept.
		public static event AuthTicketReceivedHandler eventAuthTicketReceived
		{
			add
			{
			}
			remove
			{
			}
		}

		public static event PersonaStateChangeHandler eventPersonaStateChange
		{
			add
			{
			}
			remove
			{
			}
		}

		public static event SteamControllerInitHandler eventSteamControllerInit
		{
			add
			{
			}
			remove
			{
			}
		}

		public static event PlatformServiceShutdownHandler eventPlatformServiceShutdown
		{
			add
			{
			}
			remove
			{
			}
		}

		public static bool active
		{
			get
			{
				return true;
			}
		}

		public static PlatformType platformType
		{
			get
			{
				return PlatformType.Steam;
			}
		}

		public static APIBackend apiBackend
		{
			get
			{
				return APIBackend.SteamBackend;
			}
		}

		// The app the game asks the platform for; the running app is that one.
		public static uint desiredAppID { get; set; }

		public static uint appID
		{
			get
			{
				return desiredAppID;
			}
		}

		public static User user
		{
			get
			{
				return sUser;
			}
		}

		public static UserID userID
		{
			get
			{
				return sUser.userID;
			}
		}

		public static Workshop workshop
		{
			get
			{
				return sWorkshop;
			}
		}

		public static Achievements achievements
		{
			get
			{
				return sAchievements;
			}
		}

		public static Cloud cloud
		{
			get
			{
				return sCloud;
			}
		}

		public static bool IsForceQuitting()
		{
			return false;
		}

		public static bool IsDLCStateReady()
		{
			return true;
		}

		// Ownership answers "not owned" unless a test has set it.
		public static bool IsDlcInstalled(uint appID)
		{
			lock (sLock)
			{
				return sOwned.Contains(appID);
			}
		}

		public static bool IsAppOwned(uint appID)
		{
			lock (sLock)
			{
				return sOwned.Contains(appID);
			}
		}

		// No purchase is on record offline.
		public static uint GetEarliestPurchaseUnixTime(uint appID)
		{
			return 0u;
		}

		// For tests only: marks an app or DLC as owned (or not) for the rest of the run.
		public static void SetOwnedForTests(uint appID, bool owned)
		{
			lock (sLock)
			{
				if (owned)
				{
					sOwned.Add(appID);
				}
				else
				{
					sOwned.Remove(appID);
				}
			}
		}

		// For tests only: makes the workshop report itself available (it still has no items).
		public static void SetWorkshopAvailableForTests(bool available)
		{
			sWorkshop.m_Available = available;
		}

		// Offline no ticket request can start: 0 says so, and no event follows.
		public static uint RequestAuthTicket()
		{
			return 0u;
		}

		public static bool IsOverlayEnabled()
		{
			return false;
		}

		// Without an overlay these open nothing.
		public static void ActivateGameOverlay(GameOverlayDialog dialog)
		{
		}

		public static void ActivateGameOverlayToStore(uint appID, OverlayToStoreFlag flag)
		{
		}

		public static void ActivateGameOverlayToWebPage(string url)
		{
		}

		public static void ActivateGameOverlayToWorkshopItem(PublishedFileId id)
		{
		}

		// No controller is connected, so inputs and action sets have nothing to bind to.
		public static void RegisterDigitalInput(string name)
		{
		}

		public static void RegisterAnalogInput(string name)
		{
		}

		public static void ActivateActionSet(string name)
		{
		}

		public static bool IsControllerConnected()
		{
			return false;
		}

		// No controller: no action is ever down and no stick moves.
		public static bool GetDigitalAction(int action)
		{
			return false;
		}

		public static bool GetDigitalActionDown(int action)
		{
			return false;
		}

		public static bool GetDigitalActionUp(int action)
		{
			return false;
		}

		public static float GetAnalogActionX(int action)
		{
			return 0f;
		}

		public static float GetAnalogActionY(int action)
		{
			return 0f;
		}

		public static ControllerActionOrigin[] GetDigitalGlyphsAction(int action)
		{
			return new ControllerActionOrigin[0];
		}

		// The local user's id: a 64-bit FNV-1a hash of the name, so it stays the same from run to run.
		private static UserID LocalUserID(string name)
		{
			ulong hash = 14695981039346656037uL;
			foreach (char c in name)
			{
				hash = (hash ^ c) * 1099511628211uL;
			}
			return new UserID(hash == 0uL ? 1uL : hash);
		}
	}
}
