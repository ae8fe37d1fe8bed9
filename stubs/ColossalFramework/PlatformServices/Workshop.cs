// Stand-in for the platform's workshop: offline, no items; every request completes as a failure.
using ColossalFramework.Threading;
using UnityEngine;

namespace ColossalFramework.PlatformServices
{
	public struct UGCDetails
	{
		public PublishedFileId publishedFileId;

		public Result result;

		public string title;

		public string description;

		public string tags;

		public UserID creatorID;

		// Seconds since the Unix epoch.
		public uint timeUpdated;

		public uint timeAddedToUserList;

		public Texture2D image;

		public string imageURL;

		public float score;
	}

	public struct CreateItemResult
	{
		public Result result;

		public PublishedFileId publishedFileId;

		public bool userNeedsToAcceptWorkshopLegalAgreement;
	}

	public struct SubmitItemUpdateResult
	{
		public Result result;

		public PublishedFileId publishedFileId;

		public bool userNeedsToAcceptWorkshopLegalAgreement;
	}

	public class Workshop
	{
		public delegate void UGCDetailsHandler(UGCDetails details, bool ioError);

		public delegate void CreateItemResultHandler(CreateItemResult result, bool ioError);

		public delegate void SubmitItemUpdateResultHandler(SubmitItemUpdateResult result, bool ioError);

		public delegate void WorkshopItemInstalledHandler(PublishedFileId id);

		private static readonly PublishedFileId[] kNoItems = new PublishedFileId[0];

		internal bool m_Available;

		private ulong m_LastHandle;

		public event UGCDetailsHandler eventUGCRequestUGCDetailsCompleted;

		public event UGCDetailsHandler eventUGCQueryCompleted;

		// CreateItem never starts a request and nothing is ever installed offline, so these two are never raised.
		public event CreateItemResultHandler eventCreateItem
		{
			add
			{
			}
			remove
			{
			}
		}

		public event SubmitItemUpdateResultHandler eventSubmitItemUpdate;

		public event WorkshopItemInstalledHandler eventWorkshopItemInstalled
		{
			add
			{
			}
			remove
			{
			}
		}

		public bool IsAvailable()
		{
			return m_Available;
		}

		public PublishedFileId[] GetSubscribedItems()
		{
			return kNoItems;
		}

		public bool Subscribe(PublishedFileId id)
		{
			return false;
		}

		// The reply comes at once: a failed result for that item, as a connection error.
		public bool RequestItemDetails(PublishedFileId id)
		{
			UGCDetails details = default(UGCDetails);
			details.publishedFileId = id;
			details.result = Result.Fail;
			details.creatorID = UserID.invalid;
			if (eventUGCRequestUGCDetailsCompleted != null)
			{
				eventUGCRequestUGCDetailsCompleted(details, true);
			}
			return true;
		}

		public bool QueryItems()
		{
			UGCDetails details = default(UGCDetails);
			details.publishedFileId = PublishedFileId.invalid;
			details.result = Result.Fail;
			details.creatorID = UserID.invalid;
			if (eventUGCQueryCompleted != null)
			{
				eventUGCQueryCompleted(details, true);
			}
			return true;
		}

		// Creating an item needs the online service: the request cannot start.
		public bool CreateItem()
		{
			return false;
		}

		// The upload fails: the call gives a new handle, and the submit event reports the failure on the main
		// thread's next frame, once the caller holds that handle.
		public UGCHandle UpdateItem(PublishedFileId id, string title, string description, string changeNote, string previewPath, string contentPath, string[] tags)
		{
			SubmitItemUpdateResult result = default(SubmitItemUpdateResult);
			result.result = Result.Fail;
			result.publishedFileId = id;
			ThreadHelper.dispatcher.Dispatch(delegate
			{
				if (eventSubmitItemUpdate != null)
				{
					eventSubmitItemUpdate(result, true);
				}
			});
			return new UGCHandle(++m_LastHandle);
		}

		public ItemUpdateStatus GetUpdateStatus(UGCHandle handle)
		{
			return ItemUpdateStatus.Invalid;
		}

		public float GetUpdateProgress(UGCHandle handle)
		{
			return 0f;
		}
	}
}
