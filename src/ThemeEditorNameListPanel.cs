using System;
using System.Collections.Generic;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

// One list of names in the theme editor (first names, street names...), one name per line,
// for the locale key it edits.
public class ThemeEditorNameListPanel : UICustomControl
{
	public delegate void NamesChangedHandler(ThemeEditorNameListPanel panel);

	public event NamesChangedHandler eventNamesChanged;

	[NonSerialized]
	public Locale.Key localeKey;

	private UILabel m_Title;

	private UITextField m_NameList;

	public string title
	{
		get { return (Title != null) ? Title.text : null; }
		set
		{
			if (Title != null)
			{
				Title.text = value;
			}
		}
	}

	private UILabel Title
	{
		get
		{
			if ((object)m_Title == null)
			{
				m_Title = Find<UILabel>("Title");
			}
			return m_Title;
		}
	}

	private UITextField NameList
	{
		get
		{
			if ((object)m_NameList == null)
			{
				m_NameList = Find<UITextField>("NameList");
				if ((object)m_NameList != null)
				{
					m_NameList.eventTextSubmitted += OnTextSubmitted;
				}
			}
			return m_NameList;
		}
	}

	// Shows the names, one a line; null leaves the list empty.
	public void Reset(string[] names)
	{
		if (NameList != null)
		{
			NameList.text = (names != null) ? string.Join("\n", names) : string.Empty;
		}
	}

	// The names in the list: the lines that are not blank, trimmed.
	public string[] GetNames()
	{
		List<string> names = new List<string>();
		if (NameList != null && NameList.text != null)
		{
			foreach (string line in NameList.text.Split('\n'))
			{
				string name = line.Trim();
				if (name.Length != 0)
				{
					names.Add(name);
				}
			}
		}
		return names.ToArray();
	}

	private void OnTextSubmitted(UIComponent comp, string text)
	{
		if (eventNamesChanged != null)
		{
			eventNamesChanged(this);
		}
	}
}
