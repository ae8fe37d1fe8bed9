// Stand-in for the platform service's ids: workshop items, users and upload handles.
namespace ColossalFramework.PlatformServices
{
	public struct PublishedFileId
	{
		public static readonly PublishedFileId invalid = new PublishedFileId(0uL);

		private ulong m_Id;

		public PublishedFileId(ulong id)
		{
			m_Id = id;
		}

		public ulong AsUInt64
		{
			get
			{
				return m_Id;
			}
		}

		public static bool operator ==(PublishedFileId a, PublishedFileId b)
		{
			return a.m_Id == b.m_Id;
		}

		public static bool operator !=(PublishedFileId a, PublishedFileId b)
		{
			return a.m_Id != b.m_Id;
		}

		public override bool Equals(object obj)
		{
			return obj is PublishedFileId && ((PublishedFileId)obj).m_Id == m_Id;
		}

		public override int GetHashCode()
		{
			return m_Id.GetHashCode();
		}

		public override string ToString()
		{
			return m_Id.ToString();
		}
	}

	public struct UserID
	{
		public static readonly UserID invalid = new UserID(0uL);

		private ulong m_Id;

		public UserID(ulong id)
		{
			m_Id = id;
		}

		public ulong AsUInt64
		{
			get
			{
				return m_Id;
			}
		}

		public static bool operator ==(UserID a, UserID b)
		{
			return a.m_Id == b.m_Id;
		}

		public static bool operator !=(UserID a, UserID b)
		{
			return a.m_Id != b.m_Id;
		}

		public override bool Equals(object obj)
		{
			return obj is UserID && ((UserID)obj).m_Id == m_Id;
		}

		public override int GetHashCode()
		{
			return m_Id.GetHashCode();
		}

		public override string ToString()
		{
			return m_Id.ToString();
		}
	}

	public struct UGCHandle
	{
		public static readonly UGCHandle invalid = new UGCHandle(0uL);

		private ulong m_Handle;

		public UGCHandle(ulong handle)
		{
			m_Handle = handle;
		}

		public static bool operator ==(UGCHandle a, UGCHandle b)
		{
			return a.m_Handle == b.m_Handle;
		}

		public static bool operator !=(UGCHandle a, UGCHandle b)
		{
			return a.m_Handle != b.m_Handle;
		}

		public override bool Equals(object obj)
		{
			return obj is UGCHandle && ((UGCHandle)obj).m_Handle == m_Handle;
		}

		public override int GetHashCode()
		{
			return m_Handle.GetHashCode();
		}
	}
}
