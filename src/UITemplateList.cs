/*
 * Keeps a list of component instances made from a named template and attached to a container.
 * SetItemCount grows or shrinks the list at its end to match a count. Removal detaches and hides
 * an item at once and destroys its object two seconds later.
 */
using UnityEngine;
using System.Collections.Generic;
using ColossalFramework.UI;

public class UITemplateList<T> where T : MonoBehaviour
{
	private string m_templateName;
	private List<T> m_items;
	private UIComponent m_container;

	public UITemplateList(UIComponent container, string templateName)
	{
		m_templateName = templateName;
		m_container = container;
		if (container == null)
		{
			Debug.LogError("Created UITemplateList with null container.");
		}
		m_items = new List<T>();
	}

	public List<T> items { get { return m_items; } }

	public T[] SetItemCount(int count)
	{
		while (m_items.Count < count)
		{
			AddItem();
		}

		// Items are removed from the end, so earlier items keep their positions.
		while (m_items.Count > 0 && m_items.Count > count)
		{
			RemoveItem(m_items.Count - 1);
		}

		return m_items.ToArray();
	}

	public T AddItem()
	{
		T t = UITemplateManager.Get<T>(m_templateName);
		m_container.AttachUIComponent(t.gameObject);
		m_items.Add(t);
		return t;
	}

	public void RemoveItem(int index)
	{
		T tmp = m_items[index];

		UIComponent uiComponent = tmp.gameObject.GetComponent<UIComponent>();
		if (uiComponent != null)
		{
			m_container.RemoveUIComponent(uiComponent);
			uiComponent.isVisible = false;
		}
		else
		{
			Debug.LogError("Could not find UIComponent on gameObject " + tmp.gameObject.name);
		}
		// The delayed destroy comes after the item is already detached and hidden.
		Object.Destroy(tmp.gameObject, 2f);

		m_items.RemoveAt(index);
	}

	public void RemoveItem(T item)
	{
		int index = m_items.IndexOf(item);
		// An item not in the list is logged and left alone.
		if (index == -1)
		{
			Debug.LogError("Could not delete item as it was not found in list.");
		}
		else
		{
			RemoveItem(index);
		}
	}

	public void Clear()
	{
		// Removing from the end means each index still points at a remaining item.
		for (int i = m_items.Count - 1; i >= 0; i--) // NOTE: iterate in reverse by intent
		{
			RemoveItem(i);
		}
	}
}
