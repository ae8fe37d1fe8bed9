/*
 * Keeps an info view's tab strip and the info manager's sub mode matched. Picking a tab switches
 * the sub mode. Once loading is done, each panel update copies the pending sub mode back into the
 * tabs.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class AgeInfoViewPanel : InfoViewPanel
{
	private bool m_initialized;

	protected override void Start()
	{
		base.Start();
		this.m_Tabstrip.eventSelectedIndexChanged += delegate(UIComponent sender, int id)
		{
			bool exists = Singleton<InfoManager>.exists;
			if (exists)
			{
				// A sync from UpdatePanel passes the index that NextSubMode already holds, so only
				// a user's pick sets the override flag.
				bool flag = id != (int)Singleton<InfoManager>.instance.NextSubMode;
				if (flag)
				{
					ToolBase.OverrideInfoMode = true;
				}
				Singleton<InfoManager>.instance.SetCurrentMode(Singleton<InfoManager>.instance.NextMode, (InfoManager.SubInfoMode)id);
			}
		};
	}

	protected override void UpdatePanel()
	{
		bool flag = !this.m_initialized && Singleton<LoadingManager>.exists;
		if (flag)
		{
			bool loadingComplete = Singleton<LoadingManager>.instance.m_loadingComplete;
			if (!loadingComplete)
			{
				return;
			}
			this.m_initialized = true;
		}
		bool exists = Singleton<InfoManager>.exists;
		if (exists)
		{
			this.m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
		}
	}
}
