// Stand-in for the framework's news feed: the entries of a feed request's reply; offline there is none, so no feed is ready.
using System.Collections.Generic;
using ColossalFramework.HTTP;

namespace ColossalFramework.HTTP.Paradox
{
	public class Feed
	{
		private readonly List<FeedItem> m_Items = new List<FeedItem>();

		// The stand-in's requests never get a reply, so a feed made from one stays empty.
		public Feed(Request request)
		{
		}

		public bool ready
		{
			get
			{
				return m_Items.Count > 0;
			}
		}

		public int Count
		{
			get
			{
				return m_Items.Count;
			}
		}

		public FeedItem this[int index]
		{
			get
			{
				return m_Items[index];
			}
		}
	}

	public class FeedItem
	{
		public string title;

		public string url;

		public string imageURL;

		public uint steamAppID;
	}
}
