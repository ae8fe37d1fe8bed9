/*
 * Shows its component only while m_Bindings reports time as paused, rechecking every frame in
 * Update.
 */
using ColossalFramework.UI;
using UnityEngine;

public class PauseOutline : UICustomControl
{
	[SerializeField]
	private Bindings m_Bindings;

	private void Update()
	{
		base.component.isVisible = m_Bindings.isTimePaused;
	}
}
