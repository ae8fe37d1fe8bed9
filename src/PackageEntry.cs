using System;
using System.IO;
using ColossalFramework;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using UnityEngine;

// One row of the content manager: shows an entry (an asset, a mod or a workshop item) with its
// name, author, picture and on/off box. Rows are reused: SetEntry points a row at another entry.
public class PackageEntry : UICustomControl
{
	protected EntryData m_EntryData;

	protected UGCDetails m_WorkshopDetails;

	protected UITextureSprite m_Image;

	protected UIButton m_ShareButton;

	protected UIButton m_ViewButton;

	protected UIButton m_DeleteButton;

	private UILabel m_NameLabel;

	private UILabel m_AuthorLabel;

	private UICheckBox m_ActiveCheckBox;

	private UIComponent m_Background;

	private Color32 m_BackgroundColor;

	public virtual Package.Asset asset
	{
		get { return (m_EntryData != null) ? m_EntryData.asset : null; }
		set
		{
		}
	}

	public Package package
	{
		get { return (m_EntryData != null) ? m_EntryData.package : null; }
	}

	public PublishedFileId publishedFileId
	{
		get { return (m_EntryData != null) ? m_EntryData.publishedFileId : PublishedFileId.invalid; }
	}

	protected virtual void Awake()
	{
		m_Image = Find<UITextureSprite>("Image");
		m_NameLabel = Find<UILabel>("Name");
		m_AuthorLabel = Find<UILabel>("Author");
		m_ShareButton = Find<UIButton>("Share");
		m_ViewButton = Find<UIButton>("View");
		m_DeleteButton = Find<UIButton>("Delete");
		m_ActiveCheckBox = Find<UICheckBox>("Active");
		if ((object)m_ActiveCheckBox != null)
		{
			m_ActiveCheckBox.eventCheckChanged += OnActiveChanged;
		}
		m_Background = Find("Background");
		if ((object)m_Background != null)
		{
			m_BackgroundColor = m_Background.color;
		}
		component.eventZOrderChanged += delegate
		{
			UpdateBackground();
		};
	}

	// The last time any file of a local mod changed (UTC); the folder's time when it is empty.
	public static DateTime GetLocalModTimeUpdated(string modPath)
	{
		if (string.IsNullOrEmpty(modPath) || !Directory.Exists(modPath))
		{
			return DateTime.UtcNow;
		}
		DateTime latest = Directory.GetLastWriteTimeUtc(modPath);
		foreach (string file in Directory.GetFiles(modPath, "*", SearchOption.AllDirectories))
		{
			DateTime time = File.GetLastWriteTimeUtc(file);
			if (time > latest)
			{
				latest = time;
			}
		}
		return latest;
	}

	public void SetEntry(EntryData data)
	{
		if (m_EntryData != data && m_EntryData != null)
		{
			m_EntryData.ResetAttachedEntry(this);
		}
		m_EntryData = data;
		if (data == null)
		{
			return;
		}
		data.attachedEntry = this;
		m_WorkshopDetails = data.workshopDetails;
		asset = data.asset;
		SetNameLabel(data.entryName, data.authorName);
		RevertChecked();
		UpdateBackground();
		OnEntryDataChanged();
	}

	// Lets go of the entry; the row is blank until the next SetEntry.
	public virtual void Reset()
	{
		if (m_EntryData != null)
		{
			m_EntryData.ResetAttachedEntry(this);
		}
		m_EntryData = null;
		m_WorkshopDetails = default(UGCDetails);
		if ((object)m_Image != null)
		{
			m_Image.texture = null;
		}
	}

	public virtual void SetNameLabel(string entryName, string authorName)
	{
		if ((object)m_NameLabel != null)
		{
			m_NameLabel.text = entryName;
		}
		if ((object)m_AuthorLabel != null)
		{
			m_AuthorLabel.text = authorName;
			m_AuthorLabel.isVisible = !string.IsNullOrEmpty(authorName);
		}
	}

	protected virtual void OnEntryDataChanged()
	{
		if ((object)m_Image != null && m_EntryData != null)
		{
			m_Image.texture = m_EntryData.previewImage;
		}
		bool published = publishedFileId != PublishedFileId.invalid;
		if ((object)m_ViewButton != null)
		{
			m_ViewButton.isVisible = m_ViewButton.isEnabled = published;
		}
		if ((object)m_DeleteButton != null)
		{
			m_DeleteButton.tooltipLocaleID = published ? "CONTENT_UNSUBSCRIBE" : "CONTENT_DELETE";
		}
	}

	// Sets the on/off box to the entry's state without it counting as the player's change.
	public void RevertChecked()
	{
		if ((object)m_ActiveCheckBox == null || m_EntryData == null)
		{
			return;
		}
		m_ActiveCheckBox.eventCheckChanged -= OnActiveChanged;
		m_ActiveCheckBox.isChecked = m_EntryData.IsActive();
		m_ActiveCheckBox.eventCheckChanged += OnActiveChanged;
	}

	private void OnActiveChanged(UIComponent comp, bool value)
	{
		if (m_EntryData != null)
		{
			m_EntryData.SetActive(value);
		}
	}

	// Rows alternate in shade; a selected row is highlighted.
	public void UpdateBackground()
	{
		if ((object)m_Background == null)
		{
			return;
		}
		Color32 color = m_BackgroundColor;
		if (m_EntryData != null && m_EntryData.selected)
		{
			color = new Color32(150, 200, 255, 255);
		}
		else if ((component.zOrder & 1) != 0)
		{
			color.a = (byte)(color.a / 2);
		}
		m_Background.color = color;
	}
}
