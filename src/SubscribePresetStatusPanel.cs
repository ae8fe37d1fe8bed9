/*
 * Runs a two-step workshop subscription for a set of items and shows its progress in a panel. The
 * first step requests details for every valid id. The second step subscribes to each id whose
 * details came back OK, then waits for an install event per item. BeginSubscribe resets the state,
 * records the ids as DetailsPending and starts the coroutine. Workshop callbacks are moved onto
 * the main dispatcher and advance per-item status and counters, which the coroutine polls and
 * Update turns into a progress bar. Package and plugin events stay off during a run and are turned
 * back on when it finishes, is cancelled or is reset.
 */
using System;
using System.Collections.Generic;
using ColossalFramework.PlatformServices;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using UnityEngine;
using ColossalFramework.Globalization;
using ColossalFramework;
using System.Collections;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.DataBinding;

internal class SubscribePresetStatusPanel : UICustomControl
{
    /// <summary>
    /// Phase of the whole run; any value other than Done means the coroutine and workshop handlers
    /// are live, so Reset must tear them down.
    /// </summary>
    public enum Status
    {
        Done,
        DetailsPending,
        WaitingInstallation
    }

    /// <summary>
    /// Per-item progress; the order matters because handlers compare with &lt; and advance an item
    /// by incrementing the enum value.
    /// </summary>
    public enum ItemStatus
    {
        DetailsPending,
        DetailsReceived,
        Installed
    }

    /// <summary>
    /// Seconds allowed since the most recent details response before the remaining requests are
    /// given up.
    /// </summary>
    const float kTimeout = 5f;

    UIProgressBar m_StatusBar;
    UILabel m_StatusLabel;
    UIButton m_Cancel;
    UILabel m_LogLabel;

    /// <summary>
    /// Every requested id with its progress; keys are fixed once BeginSubscribe has filled it, so
    /// Count is the total for both phases.
    /// </summary>
    Dictionary<PublishedFileId, ItemStatus> m_Ids;
    /// <summary>
    /// Ids whose details failed or timed out; they are skipped when subscribing and subtracted from
    /// the install total.
    /// </summary>
    HashSet<PublishedFileId> m_Failed;
    int m_DetailsReceived = 0;
    int m_ItemsInstalled = 0;
    /// <summary>
    /// Time.time of the latest accepted details response, or of the start of the details phase; the
    /// timeout is measured from here.
    /// </summary>
    float m_LastDetailsReceived = 0f;

    Status m_Status = Status.Done;

    void Awake()
    {
        m_StatusBar = Find<UIProgressBar>("StatusBar");
        m_StatusLabel = Find<UILabel>("StatusLabel");
        m_Cancel = Find<UIButton>("Cancel");
        m_Cancel.eventClick += OnCancelClick;
        m_LogLabel = Find<UILabel>("Log");

        m_Ids = new Dictionary<PublishedFileId, ItemStatus>();
        m_Failed = new HashSet<PublishedFileId>();
	}

    /// <summary>
    /// Reset runs first so a previous run's coroutine and event hooks are gone before new ids are
    /// added. Invalid ids are dropped and duplicates collapse into one dictionary entry. The
    /// callback runs only if the coroutine reaches its end, so cancelling never calls it.
    /// </summary>
    public void BeginSubscribe(IEnumerable<PublishedFileId> ids, Action callback = null)
    {
        Reset();

        component.Show();
        foreach (var id in ids)
        {
            if (id != PublishedFileId.invalid)
            {
                m_Ids[id] = ItemStatus.DetailsPending;
            }
        }

        StartCoroutine(SubscribeCoroutine(callback));
    }

    void OnCancelClick(UIComponent c, UIMouseEventParameter e)
    {
        Close();
    }

    void Close()
    {
        Reset();
        component.Hide();
    }

    /// <summary>
    /// Only a running subscription has hooks to remove, so tear-down is skipped when Done; package
    /// events are re-enabled here so a cancelled run does not leave them off.
    /// </summary>
    void Reset()
    {
        if(m_Status != Status.Done)
        {
            StopAllCoroutines();
            UnRegisterEvents();
			EnablePackageEvents();
        }

        m_StatusBar.value = 0f;
        m_StatusLabel.suffix = string.Empty;
        m_LogLabel.text = string.Empty;
        m_Cancel.localeID = "CANCEL";
        m_Status = Status.Done;

        m_Ids.Clear();
        m_Failed.Clear();
        m_DetailsReceived = 0;
        m_ItemsInstalled = 0;
    }

    /// <summary>
    /// Progress is split 30% for details and 70% for installs. For example, 10 ids with 4 details
    /// received show 0.12; with 2 failed and 4 of the other 8 installed the bar shows 0.3 + 0.5 *
    /// 0.7 = 0.65.
    /// </summary>
    void Update()
    {
        switch(m_Status)
        {
            case Status.Done:
                m_StatusBar.value = 1f;
                break;

            case Status.DetailsPending:
                m_StatusBar.value = ((float) m_DetailsReceived / m_Ids.Count) * 0.3f;
                break;

            case Status.WaitingInstallation:
                m_StatusBar.value = 0.3f + ((float) m_ItemsInstalled / (m_Ids.Count - m_Failed.Count)) * 0.7f;
                break;

            default:
                m_StatusBar.value = 0f;
                break;
        }
    }

    IEnumerator SubscribeCoroutine(Action callback = null)
    {
		DisablePackageEvents();

        // Handlers are attached before any request is sent so no early response is missed.
        RegisterEvents();

        m_Status = Status.DetailsPending;
        foreach (var id in m_Ids.Keys)
        {
            PlatformService.workshop.RequestItemDetails(id);
        }
        var detailsPendingCount = m_Ids.Count;
        m_StatusLabel.localeID = "CONTENT_PRESET_STATUS_PENDING";
        m_StatusLabel.suffix = StringUtils.SafeFormat(" (0/{0})", detailsPendingCount);

        m_LastDetailsReceived = Time.time;
        // The loop ends once every id has answered, or once the gap since the last accepted answer
        // passes kTimeout; each answer restarts that window.
        while (m_DetailsReceived < detailsPendingCount)
        {
            if(Time.time - m_LastDetailsReceived > kTimeout)
            {
                HandleTimeout();
                // HandleTimeout marks unanswered ids failed without counting them as received, so
                // the loop has to be left here.
                break;
            }

            yield return null;
        }

        // The status changes before the Subscribe calls so that install events arriving at once
        // pass the check in HandleInstalled.
        m_Status = Status.WaitingInstallation;
        foreach (var id in m_Ids.Keys)
        {
            if (!m_Failed.Contains(id))
            {
                PlatformService.workshop.Subscribe(id);
            }
        }
        var installationsPendingCount = m_Ids.Count - m_Failed.Count;
        m_StatusLabel.localeID = "CONTENT_PRESET_STATUS_INSTALLING";
        m_StatusLabel.suffix = StringUtils.SafeFormat(" (0/{0})", installationsPendingCount);

        // This phase has no timeout: it waits until every non-failed id reports installed or the
        // panel is closed.
        while(m_ItemsInstalled < installationsPendingCount)
        {
            yield return null;
        }

        m_Status = Status.Done;
        m_StatusLabel.localeID = "CONTENT_PRESET_DONE";
        m_StatusLabel.suffix = string.Empty;
        m_Cancel.localeID = "CLOSE";

        UnRegisterEvents();
        EnablePackageEvents();

        if(callback != null)
        {
            callback();
        }
    }

    /// <summary>
    /// Any item still at DetailsPending never answered, so it is added to m_Failed and a line is
    /// appended to the log.
    /// </summary>
    void HandleTimeout()
    {
        foreach (var kvp in m_Ids)
        {
            if (kvp.Value < ItemStatus.DetailsReceived)
            {
                m_Failed.Add(kvp.Key);
                m_LogLabel.text = StringUtils.SafeFormat("{0}{1}: {2}\n", m_LogLabel.text, StringUtils.SafeFormat(Locale.Get("CONTENT_PRESET_FAILED"), kvp.Key), Locale.Get("CONTENT_PRESET_DOESNT_EXIST"));
            }
        }
    }

    /// <summary>
    /// The handler runs directly when already on the main dispatcher and is queued onto it
    /// otherwise, so the shared counters are only changed there.
    /// </summary>
    void OnDetailsReceived(UGCDetails details, bool ioError)
    {
        if (Dispatcher.currentSafe == ThreadHelper.dispatcher)
        {
            HandleDetails(details);
        }
        else
        {
            ThreadHelper.dispatcher.Dispatch(() => { HandleDetails(details); });
        }
    }

    void OnWorkshopItemInstalled(PublishedFileId id)
    {
        if (Dispatcher.currentSafe == ThreadHelper.dispatcher)
        {
            HandleInstalled(id);
        }
        else
        {
            ThreadHelper.dispatcher.Dispatch(() => { HandleInstalled(id); });
        }
    }

    /// <summary>
    /// Accepts a response only while details are pending and only once per requested id; unknown
    /// ids and repeats are ignored. A non-OK result still counts as received so the wait can end,
    /// but it marks the id failed and logs the result code.
    /// </summary>
    void HandleDetails(UGCDetails details)
    {
        if (m_Status == Status.DetailsPending)
        {
            var id = details.publishedFileId;
            if (m_Ids.ContainsKey(id) && m_Ids[id] < ItemStatus.DetailsReceived)
            {
                m_LastDetailsReceived = Time.time;
                m_Ids[id]++;
                m_DetailsReceived++;

                if (details.result != Result.OK)
                {
                    m_Failed.Add(id);
                    m_LogLabel.text = StringUtils.SafeFormat("{0}{1}: {2}\n", m_LogLabel.text, StringUtils.SafeFormat(Locale.Get("CONTENT_PRESET_FAILED"), id), details.result);
                }
                
                m_StatusLabel.suffix = StringUtils.SafeFormat(" ({0}/{1})", m_DetailsReceived, m_Ids.Count);
            }
        }
    }

    /// <summary>
    /// Counts each requested id once when it installs, and only during the install phase; the
    /// suffix total leaves out failed ids.
    /// </summary>
    void HandleInstalled(PublishedFileId id)
    {
        if (m_Status == Status.WaitingInstallation && m_Ids.ContainsKey(id) && m_Ids[id] < ItemStatus.Installed)
        {
            m_Ids[id]++;
            m_ItemsInstalled++;
            m_StatusLabel.suffix = StringUtils.SafeFormat(" ({0}/{1})", m_ItemsInstalled, m_Ids.Count - m_Failed.Count);
        }
    }

	void DisablePackageEvents()
	{
		PackageManager.DisableEvents();
		PluginManager.DisableEvents();
	}

	/// <summary>
	/// Forcing the change notifications after re-enabling lets listeners pick up whatever was
	/// installed while events were off.
	/// </summary>
	void EnablePackageEvents()
	{
		PackageManager.EnabledEvents();
		PluginManager.EnabledEvents();
		PackageManager.ForcePackagesChanged();
		Singleton<PluginManager>.instance.ForcePluginsChanged();
    }

	/// <summary>
	/// Removing first keeps the handlers from being attached twice if registration runs again.
	/// </summary>
	void RegisterEvents()
    {
        UnRegisterEvents();
        PlatformService.workshop.eventUGCRequestUGCDetailsCompleted += OnDetailsReceived;
        PlatformService.workshop.eventWorkshopItemInstalled += OnWorkshopItemInstalled;
    }

    void UnRegisterEvents()
    {
        PlatformService.workshop.eventUGCRequestUGCDetailsCompleted -= OnDetailsReceived;
        PlatformService.workshop.eventWorkshopItemInstalled -= OnWorkshopItemInstalled;
	}
}
