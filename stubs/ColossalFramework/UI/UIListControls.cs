// Replacement for the framework's UI: list boxes, drop-downs, check box drop-downs, tab strips and tab containers.
using System;
using System.Collections.Generic;
using ColossalFramework.Globalization;
using UnityEngine;

namespace ColossalFramework.UI
{
	// A list of strings with one selected (-1 for none).
	public class UIListBox : UIInteractiveComponent
	{
		[SerializeField]
		private string[] m_Items = new string[0];
		[SerializeField]
		private int m_SelectedIndex = -1;

		private const float itemHeight = 25f;

		public event PropertyChangedEventHandler<int> eventSelectedIndexChanged;
		public event PropertyChangedEventHandler<int> eventItemClicked;

		public string[] items
		{
			get { return m_Items; }
			set
			{
				m_Items = value ?? new string[0];
				if (m_SelectedIndex >= m_Items.Length)
				{
					selectedIndex = m_Items.Length - 1;
				}
			}
		}

		public int selectedIndex
		{
			get { return m_SelectedIndex; }
			set
			{
				value = Mathf.Max(-1, Mathf.Min(value, m_Items.Length - 1));
				if (m_SelectedIndex != value)
				{
					m_SelectedIndex = value;
					eventSelectedIndexChanged?.Invoke(this, value);
				}
			}
		}

		public string selectedValue
		{
			get { return m_SelectedIndex >= 0 ? m_Items[m_SelectedIndex] : null; }
			set { selectedIndex = Array.IndexOf(m_Items, value); }
		}

		// A click picks the item under the mouse (rows of itemHeight from the top): it becomes the selected one and eventItemClicked is raised.
		protected override void OnClick(UIMouseEventParameter p)
		{
			int index = Mathf.FloorToInt((p.position.y - absolutePosition.y) / itemHeight);
			if (index >= 0 && index < m_Items.Length)
			{
				selectedIndex = index;
				eventItemClicked?.Invoke(this, index);
			}
			base.OnClick(p);
		}
	}

	// A drop-down: items with one selected; a click opens its list (a list box under the view) and another closes it.
	public class UIDropDown : UIInteractiveComponent
	{
		public delegate void PopupEventHandler(UIDropDown dropdown, UIListBox popup, ref bool overridden);

		[SerializeField]
		private string[] m_Items = new string[0];
		[SerializeField]
		private string[] m_LocalizedItems;
		[SerializeField]
		private int m_SelectedIndex = -1;
		[SerializeField]
		private UIListBox m_Popup;

		public UIComponent triggerButton;
		public int[] filteredItems;
		public bool autoListWidth;

		public event PropertyChangedEventHandler<int> eventSelectedIndexChanged;
		public event PopupEventHandler eventDropdownClose;

		public string[] items
		{
			get { return m_Items; }
			set
			{
				m_Items = value ?? new string[0];
				m_LocalizedItems = null;
				if (m_SelectedIndex >= m_Items.Length)
				{
					selectedIndex = m_Items.Length - 1;
				}
			}
		}

		// Locale IDs; the items become their localized strings.
		public string[] localizedItems
		{
			get { return m_LocalizedItems; }
			set
			{
				string[] shown = new string[value != null ? value.Length : 0];
				for (int i = 0; i < shown.Length; i++)
				{
					shown[i] = Locale.Get(value[i]);
				}
				items = shown;
				m_LocalizedItems = value;
			}
		}

		// Not bounded by the items: a panel may pick an index before it fills the list.
		public int selectedIndex
		{
			get { return m_SelectedIndex; }
			set
			{
				value = Mathf.Max(-1, value);
				if (m_SelectedIndex != value)
				{
					m_SelectedIndex = value;
					if (m_Popup != null)
					{
						m_Popup.selectedIndex = value;
					}
					eventSelectedIndexChanged?.Invoke(this, value);
				}
			}
		}

		public string selectedValue
		{
			get { return m_SelectedIndex >= 0 ? m_Items[m_SelectedIndex] : null; }
			set { selectedIndex = Array.IndexOf(m_Items, value); }
		}

		public void AddItem(string item)
		{
			string[] grown = new string[m_Items.Length + 1];
			Array.Copy(m_Items, grown, m_Items.Length);
			grown[m_Items.Length] = item;
			m_Items = grown;
			m_LocalizedItems = null;
		}

		protected override void OnClick(UIMouseEventParameter p)
		{
			if (m_Popup == null)
			{
				OpenPopup();
			}
			else
			{
				ClosePopup(true);
			}
			base.OnClick(p);
		}

		private void OpenPopup()
		{
			m_Popup = GetUIView().AddUIComponent(typeof(UIListBox)) as UIListBox;
			m_Popup.items = m_Items;
			m_Popup.selectedIndex = m_SelectedIndex;
			m_Popup.eventSelectedIndexChanged += (c, i) => selectedIndex = i;
			m_Popup.eventItemClicked += (c, i) => ClosePopup(true);
		}

		// Closes the open list; with allowOverride, an eventDropdownClose handler may keep it from being removed.
		public void ClosePopup(bool allowOverride)
		{
			UIListBox popup = m_Popup;
			if (popup == null)
			{
				return;
			}
			m_Popup = null;
			bool overridden = false;
			eventDropdownClose?.Invoke(this, popup, ref overridden);
			if (overridden && allowOverride)
			{
				return;
			}
			if (popup.parent != null)
			{
				popup.parent.RemoveUIComponent(popup);
			}
			UnityEngine.Object.Destroy(popup.gameObject);
		}
	}

	// A drop-down of check boxes: items each checked or not, with user data; closing it raises eventAfterDropdownClose.
	public class UICheckboxDropDown : UIInteractiveComponent
	{
		public delegate void CheckboxDropDownEventHandler(UICheckboxDropDown checkboxdropdown);

		[SerializeField]
		private List<string> m_Items = new List<string>();
		[SerializeField]
		private List<bool> m_Checked = new List<bool>();
		[SerializeField]
		private List<object> m_UserData = new List<object>();
		[SerializeField]
		private bool m_IsOpen;

		public UIComponent triggerButton;

		public event CheckboxDropDownEventHandler eventAfterDropdownClose;

		public string[] items
		{
			get { return m_Items.ToArray(); }
		}

		public void AddItem(string item, bool isChecked)
		{
			m_Items.Add(item);
			m_Checked.Add(isChecked);
			m_UserData.Add(null);
		}

		public void Clear()
		{
			m_Items.Clear();
			m_Checked.Clear();
			m_UserData.Clear();
		}

		public int GetIndex(string item)
		{
			return m_Items.IndexOf(item);
		}

		public bool GetChecked(int index)
		{
			return m_Checked[index];
		}

		public object GetItemUserData(int index)
		{
			return m_UserData[index];
		}

		public void SetItemUserData(int index, object data)
		{
			m_UserData[index] = data;
		}

		protected override void OnClick(UIMouseEventParameter p)
		{
			m_IsOpen = !m_IsOpen;
			if (!m_IsOpen)
			{
				eventAfterDropdownClose?.Invoke(this);
			}
			base.OnClick(p);
		}
	}

	// A strip of tab buttons: selecting one shows the page of the same index in its tab container.
	public class UITabstrip : UIInteractiveComponent
	{
		[SerializeField]
		private int m_SelectedIndex = -1;
		[SerializeField]
		private UITabContainer m_TabPages;

		public event PropertyChangedEventHandler<int> eventSelectedIndexChanged;

		public UITabContainer tabPages
		{
			get { return m_TabPages; }
			set
			{
				m_TabPages = value;
				if (value != null)
				{
					value.owner = this;
					value.selectedIndex = m_SelectedIndex;
				}
			}
		}

		public UITabContainer tabContainer
		{
			get { return tabPages; }
			set { tabPages = value; }
		}

		public IList<UIComponent> tabs
		{
			get { return components; }
		}

		public int tabCount
		{
			get { return childCount; }
		}

		public int selectedIndex
		{
			get { return m_SelectedIndex; }
			set
			{
				value = Mathf.Max(-1, Mathf.Min(value, tabCount - 1));
				if (m_SelectedIndex == value)
				{
					return;
				}
				m_SelectedIndex = value;
				IList<UIComponent> buttons = tabs;
				for (int i = 0; i < buttons.Count; i++)
				{
					UIButton button = buttons[i] as UIButton;
					if (button != null && button.isEnabled)
					{
						button.state = i == value ? UIButton.ButtonState.Focused : UIButton.ButtonState.Normal;
					}
				}
				if (m_TabPages != null)
				{
					m_TabPages.selectedIndex = value;
				}
				eventSelectedIndexChanged?.Invoke(this, value);
			}
		}

		// Adds a tab: the button (named name) to this strip and the page (named name + "Panel") to the tab container, with components of the given types added to the page.
		public UIComponent AddTab(string name, GameObject tabTemplate, GameObject pageTemplate, params Type[] customComponents)
		{
			UIComponent tab = AttachUIComponent(tabTemplate);
			if (tab == null)
			{
				return null;
			}
			tab.name = name;
			UIButton button = tab as UIButton;
			if (button != null && button.text == string.Empty)
			{
				button.text = name;
			}
			if (m_TabPages != null && pageTemplate != null)
			{
				UIComponent page = m_TabPages.AttachUIComponent(pageTemplate);
				if (page != null)
				{
					page.name = name + "Panel";
					foreach (Type type in customComponents)
					{
						page.gameObject.AddComponent(type);
					}
					page.isVisible = tab.zOrder == m_SelectedIndex;
				}
			}
			if (m_SelectedIndex < 0)
			{
				selectedIndex = 0;
			}
			return tab;
		}

		// The component of type on the page belonging to tab.
		public Component GetComponentInContainer(UIComponent tab, Type type)
		{
			if (tab == null || m_TabPages == null)
			{
				return null;
			}
			IList<UIComponent> pages = m_TabPages.components;
			int index = tab.zOrder;
			return index >= 0 && index < pages.Count ? pages[index].GetComponent(type) : null;
		}

		public void ShowTab(string name)
		{
			SetTabVisible(name, true);
		}

		public void HideTab(string name)
		{
			SetTabVisible(name, false);
		}

		private void SetTabVisible(string name, bool visible)
		{
			UIComponent tab = Find(name);
			if (tab != null)
			{
				tab.isVisible = visible;
			}
		}

		protected override void OnClick(UIMouseEventParameter p)
		{
			UIComponent source = p.source;
			while (source != null && source.parent != this)
			{
				source = source.parent;
			}
			if (source != null && source.isEnabled)
			{
				selectedIndex = source.zOrder;
			}
			base.OnClick(p);
		}
	}

	// The pages of a tab strip: only the selected page is visible.
	public class UITabContainer : UIInteractiveComponent
	{
		[SerializeField]
		private int m_SelectedIndex = -1;

		public UITabstrip owner;

		public int selectedIndex
		{
			get { return m_SelectedIndex; }
			set
			{
				m_SelectedIndex = value;
				IList<UIComponent> pages = components;
				for (int i = 0; i < pages.Count; i++)
				{
					pages[i].isVisible = i == value;
				}
			}
		}
	}
}
