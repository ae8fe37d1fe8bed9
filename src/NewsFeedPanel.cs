/*
 * Shows one entry at a time from a news feed fetched over HTTP. Previous and next buttons cycle
 * through the entries, and a link button opens the entry's store page or URL. Awake finds the
 * child controls, shows a refreshing label and starts a fetch. It fetches again on every locale
 * change, so the Accept-Language header follows the current language. The click handlers are
 * detached before each request and reattached only after the response yields a ready feed.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.HTTP;
using ColossalFramework.HTTP.Paradox;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;

public class NewsFeedPanel : UICustomControl
{
	/// <summary>
	/// RefreshFeed reads this at every fetch, including the first one started from Awake.
	/// </summary>
	public static string steamNewsFeedURL
	{
		get;
		set;
	}

	private void Awake()
	{
		this.m_Link = base.Find<UIButton>("Entry");
		this.m_Prev = base.Find<UIButton>("Prev");
		this.m_Next = base.Find<UIButton>("Next");
		this.m_Image = base.Find<UIUriSprite>("Image");
		this.m_Link.localeID = "NEWSFEED_REFRESHING";
		this.RefreshFeed();
		LocaleManager.eventLocaleChanged += this.RefreshFeed;
	}

	private void OnDestroy()
	{
		LocaleManager.eventLocaleChanged -= this.RefreshFeed;
	}

	private void OnFeedPrev(UIComponent comp, UIMouseEventParameter p)
	{
		// C# % keeps the sign of the dividend. With 5 entries, index 0 gives -1 here, and the next
		// line adds 5 to reach 4.
		this.m_CurrentFeedIndex = (this.m_CurrentFeedIndex - 1) % this.m_Feed.Count;
		if (this.m_CurrentFeedIndex < 0)
		{
			this.m_CurrentFeedIndex += this.m_Feed.Count;
		}
		this.SetFeed(this.m_CurrentFeedIndex);
	}

	private void OnFeedNext(UIComponent comp, UIMouseEventParameter p)
	{
		// With 5 entries, index 4 wraps to 0.
		this.m_CurrentFeedIndex = (this.m_CurrentFeedIndex + 1) % this.m_Feed.Count;
		this.SetFeed(this.m_CurrentFeedIndex);
	}

	private void OnFeedClicked(UIComponent comp, UIMouseEventParameter p)
	{
		// A nonzero app ID takes precedence: it opens the store overlay with the item added to the
		// cart. Otherwise the url, if any, opens in the overlay or browser. Both paths report the
		// click with the entry title.
		if (this.m_Feed[this.m_CurrentFeedIndex].steamAppID != 0u)
		{
			Singleton<PopsManager>.instance.OnNewsFeedClicked(this.m_Feed[this.m_CurrentFeedIndex].title, this.m_Feed[this.m_CurrentFeedIndex].steamAppID);
			PlatformService.ActivateGameOverlayToStore(this.m_Feed[this.m_CurrentFeedIndex].steamAppID, OverlayToStoreFlag.AddToCartAndShow);
		}
		else if (!string.IsNullOrEmpty(this.m_Feed[this.m_CurrentFeedIndex].url))
		{
			Singleton<PopsManager>.instance.OnNewsFeedClicked(this.m_Feed[this.m_CurrentFeedIndex].title, 0u);
			FileSystemUtils.OpenURLInOverlayOrBrowser(this.m_Feed[this.m_CurrentFeedIndex].url);
		}
	}

	private void SetFeed(int index)
	{
		// Out-of-range indexes change nothing on screen. The link is enabled only when the entry
		// has an app ID or a url. The image keeps its previous URL when the entry has none.
		if (this.m_Feed.Count >= 0 && index < this.m_Feed.Count)
		{
			this.m_CurrentFeedIndex = index;
			this.m_Link.text = this.m_Feed[index].title;
			this.m_Link.isEnabled = (this.m_Feed[index].steamAppID != 0u || !string.IsNullOrEmpty(this.m_Feed[index].url));
			if (!string.IsNullOrEmpty(this.m_Feed[index].imageURL))
			{
				this.m_Image.url = this.m_Feed[index].imageURL;
			}
		}
	}

	private void RefreshFeed()
	{
		// Removing the handlers first means repeated refreshes never subscribe them twice. It also
		// leaves the buttons inert until a ready feed arrives.
		this.m_Link.eventClick -= new MouseEventHandler(this.OnFeedClicked);
		this.m_Prev.eventClick -= new MouseEventHandler(this.OnFeedPrev);
		this.m_Next.eventClick -= new MouseEventHandler(this.OnFeedNext);
		Request feedRequest = new Request("get", NewsFeedPanel.steamNewsFeedURL);
		feedRequest.AddHeader("Accept-Language", SingletonLite<LocaleManager>.instance.language);
		feedRequest.Send(delegate(Request request)
		{
			if (request != null)
			{
				this.m_Feed = new Feed(request);
				if (this.m_Feed.ready)
				{
					// Shows the entry at the index kept from before the refresh, which is 0 on the
					// first load.
					this.SetFeed(this.m_CurrentFeedIndex);
					this.m_Link.eventClick += new MouseEventHandler(this.OnFeedClicked);
					this.m_Prev.eventClick += new MouseEventHandler(this.OnFeedPrev);
					this.m_Next.eventClick += new MouseEventHandler(this.OnFeedNext);
				}
				else
				{
					// A feed that is not ready is handled like a missing request: error text and a
					// disabled link.
					this.m_Link.localeID = "NEWSFEED_ERROR";
					this.m_Link.isEnabled = false;
				}
			}
			else
			{
				this.m_Link.localeID = "NEWSFEED_ERROR";
				this.m_Link.isEnabled = false;
			}
		});
	}

	private UIButton m_Prev;

	private UIButton m_Next;

	private UIButton m_Link;

	private UIUriSprite m_Image;

	private Feed m_Feed;

	private int m_CurrentFeedIndex;
}
