/*
 * Enables the Apply button while the terrain tool has undo history, and runs one undo each time
 * UndoTerrain is called.
 */
using ColossalFramework.UI;
using ColossalFramework;

public class UndoTerrainOptionPanel : ToolsModifierControl
{
	private TerrainTool m_TerrainTool;

	private UIButton m_ApplyButton;

	void Awake()
	{
		m_TerrainTool = GetTool<TerrainTool>();
		m_ApplyButton = Find<UIButton>("Apply");

		Hide();
	}

	public void Show()
	{
		component.Show();
	}

	public void Hide()
	{
		component.Hide();
	}

	public void Update()
	{
		// Polled every frame, so the button follows undo availability.
		m_ApplyButton.isEnabled = (m_TerrainTool != null) && m_TerrainTool.IsUndoAvailable();
	}

	public void UndoTerrain()
	{
		if (m_TerrainTool != null && m_TerrainTool.IsUndoAvailable())
		{
			m_TerrainTool.Undo();
		}
	}
}
