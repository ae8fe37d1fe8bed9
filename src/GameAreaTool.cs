/*
 * Lets the player pick map tiles with the mouse. OnToolLateUpdate stores the camera ray each
 * frame, and SimulationStep raycasts it into m_mouseAreaIndex, with -1 for a miss. The late update
 * turns that index into the manager's highlight, and a left click acts on it. In the map editor a
 * click queues UnlockArea as a simulation action to set the start tile; otherwise it opens the
 * info panel for unlockable or unlocked tiles. Enabling shows areas and hides notifications, and
 * disabling reverses this.
 */
using System.Collections;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class GameAreaTool : ToolBase
{
	private Ray m_mouseRay;

	private float m_mouseRayLength;

	/// <summary>
	/// Set in SimulationStep and read in OnToolGUI and OnToolLateUpdate; -1 means no area under the
	/// cursor.
	/// </summary>
	private int m_mouseAreaIndex;

	protected override void Awake()
	{
		base.Awake();
	}

	protected override void OnToolGUI(Event e)
	{
		if (!m_toolController.IsInsideUI)
		{
			if (e.type == EventType.MouseDown)
			{
				if (e.button == 0)
				{
					if (m_mouseAreaIndex != -1)
					{
						if (this.m_toolController != null && (this.m_toolController.m_mode & ItemClass.Availability.MapEditor) != ItemClass.Availability.None)
						{
							Singleton<SimulationManager>.instance.AddAction(this.UnlockArea(this.m_mouseAreaIndex));
						}
						else
						{							
							int tileX, tileZ;
							Singleton<GameAreaManager>.instance.GetTileXZ(m_mouseAreaIndex, out tileX, out tileZ);

							// Already unlocked tiles still open the panel; any other tile closes
							// it.
							if (Singleton<GameAreaManager>.instance.CanUnlock(tileX, tileZ) || Singleton<GameAreaManager>.instance.IsUnlocked(tileX, tileZ))
							{
								UIInput.MouseUsed();
								GameAreaInfoPanel.Show(m_mouseAreaIndex);
							}
							else
							{
								GameAreaInfoPanel.Hide();
							}
						}
					}
					else
					{
						GameAreaInfoPanel.Hide();
					}
				}
			}
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		Singleton<GameAreaManager>.instance.HighlightAreaIndex = -1;
		Singleton<GameAreaManager>.instance.AreasVisible = true;
		Singleton<NotificationManager>.instance.NotificationsVisible = false;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		Singleton<NotificationManager>.instance.NotificationsVisible = true;
		Singleton<GameAreaManager>.instance.AreasVisible = false;
		Singleton<GameAreaManager>.instance.HighlightAreaIndex = -1;
	}

	protected override void OnToolLateUpdate()
	{
		// Over the UI or with a hidden cursor, nothing is highlighted even if a tile lies under
		// the mouse.
		if (m_toolController.IsInsideUI || !Cursor.visible)
		{
			Singleton<GameAreaManager>.instance.HighlightAreaIndex = -1;
		}
		else
		{
			Singleton<GameAreaManager>.instance.HighlightAreaIndex = m_mouseAreaIndex;
		}
		Vector3 input = Input.mousePosition;
		m_mouseRay = Camera.main.ScreenPointToRay(input);
		m_mouseRayLength = Camera.main.farClipPlane;
		ForceInfoMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
	}
	  
	public IEnumerator UnlockArea(int mouseArea)
	{
		if (mouseArea != -1)
		{
			if (this.m_toolController != null && (this.m_toolController.m_mode & ItemClass.Availability.MapEditor) != ItemClass.Availability.None)
			{
				Singleton<GameAreaManager>.instance.SetStartTile(mouseArea);
			}
			else
			{
				// A price of 0 unlocks without charging.
				int tilePrice = Singleton<GameAreaManager>.instance.CalculateTilePrice(mouseArea);
				if (tilePrice != 0)
				{
					// The area unlocks only if the full price is fetched; a smaller returned
					// amount leaves it locked.
					if (Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.LandPrice, tilePrice, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.Level1) == tilePrice)
					{
						Singleton<GameAreaManager>.instance.UnlockArea(mouseArea);
					}
				}
				else
				{
					Singleton<GameAreaManager>.instance.UnlockArea(mouseArea);
				}
			}
		}
		yield return 0;
	}

	public override void SimulationStep()
	{
		RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
		RaycastOutput output;
		if (ToolBase.RayCast(input, out output))
		{
			m_mouseAreaIndex = Singleton<GameAreaManager>.instance.GetAreaIndex(output.m_hitPos);
		}
		else
		{
			m_mouseAreaIndex = -1;
		}
	}
}
