/*
 * Holds a logo texture for the main menu; its Awake does nothing.
 */
using ColossalFramework.UI;
using UnityEngine;

public class MainMenuLogo : UICustomControl
{
	public Texture m_LogoCH;

	private void Awake()
	{
	}
}
