// Stand-in for the platform's users and cloud: offline there is one local user, and the cloud is off.
using System;
using UnityEngine;

namespace ColossalFramework.PlatformServices
{
	public class User
	{
		internal User(UserID userID, string personaName)
		{
			this.userID = userID;
			this.personaName = personaName;
		}

		public UserID userID { get; private set; }

		public string personaName { get; private set; }

		// No avatar reaches an offline game.
		public Texture2D largeAvatar
		{
			get
			{
				return null;
			}
		}
	}

	public class Friend
	{
		private UserID m_ID;

		public Friend(UserID id)
		{
			m_ID = id;
		}

		// Offline only the local user's name is known.
		public string personaName
		{
			get
			{
				User user = PlatformService.user;
				if (user != null && m_ID != UserID.invalid && user.userID == m_ID)
				{
					return user.personaName;
				}
				return "Unknown";
			}
		}
	}

	// Offline the cloud is off: nothing is stored there.
	public class Cloud
	{
		public bool enabled
		{
			get
			{
				return false;
			}
		}

		public ulong availableQuota
		{
			get
			{
				return 0uL;
			}
		}

		public bool Exists(string path)
		{
			return false;
		}

		public bool Delete(string path)
		{
			return false;
		}

		public DateTime GetTimeStamp(string path)
		{
			throw new PlatformServiceIOException("The cloud is not available offline: " + path);
		}
	}
}
