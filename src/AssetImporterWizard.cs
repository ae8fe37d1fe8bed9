/*
 * Runs the asset importer as a wizard of tab pages: type, template and import. It keeps a stack of
 * earlier tab indexes so the user can step back. While the panel is shown it pauses the autosave
 * timer. When no prefab is being edited, closing the wizard unloads the level.
 */
using System.Collections.Generic;
using ColossalFramework.UI;
using ColossalFramework;
using ICities;
using UnityEngine;

public class AssetImporterWizard : ToolsModifierControl
{
	[SerializeField]
	protected AssetImporterAssetType m_AssetTypePanel;

	[SerializeField]
	protected AssetImporterAssetTemplate m_AssetTemplatePanel;

	[SerializeField]
	protected AssetImporterAssetImport m_AssetImportPanel;

	private UITabContainer m_WizardContainer;

	/// <summary>
	/// Tab indexes pushed by GoTo and popped by GoBack, with the most recent last.
	/// </summary>
	private List<int> m_LastActiveIndexes = new List<int>();

	public AssetImporterAssetType assetTypePanel
	{
		get
		{
			return this.m_AssetTypePanel;
		}
	}

	public AssetImporterAssetTemplate assetTemplatePanel
	{
		get
		{
			return this.m_AssetTemplatePanel;
		}
	}

	public AssetImporterAssetImport assetImportPanel
	{
		get
		{
			return this.m_AssetImportPanel;
		}
	}

	public AssetImporterWizard()
	{
	}

	private void Awake()
	{
		this.m_WizardContainer = base.Find<UITabContainer>("WizardContainer");
	}

	public void Complete()
	{
		this.CloseEverything();
		this.Reset();
		UIView.library.Hide("AssetImporterPanel", 1);
	}

	public void GoTo(AssetImporterPanelBase panel)
	{
		// The current page is pushed before switching, so GoBack can return to it.
		this.m_LastActiveIndexes.Add(this.m_WizardContainer.selectedIndex);
		this.m_WizardContainer.selectedIndex = panel.index;
	}

	/// <summary>
	/// Needs at least one earlier GoTo. It restores the last pushed index, then drops it.
	/// </summary>
	public void GoBack()
	{
		this.m_WizardContainer.selectedIndex = this.m_LastActiveIndexes[this.m_LastActiveIndexes.Count - 1];
		this.m_LastActiveIndexes.RemoveAt(this.m_LastActiveIndexes.Count - 1);
	}

	/// <summary>
	/// After the history is cleared and the pages are reset, GoTo pushes the current index, so the
	/// history holds one entry again.
	/// </summary>
	public void Reset()
	{
		this.m_LastActiveIndexes.Clear();
		this.assetImportPanel.Reset();
		this.assetTemplatePanel.Reset();
		this.assetTypePanel.Reset();
		this.GoTo(this.assetTypePanel);
	}

	private void Start()
	{
		this.assetImportPanel.owner = this;
		this.assetTemplatePanel.owner = this;
		this.assetTypePanel.owner = this;
		this.GoTo(this.assetTypePanel);
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (!visible)
		{
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
			}
		}
		else
		{
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
			}
			// The close tooltip warns about returning to the main menu only when closing would
			// unload the level.
			base.Find<UIButton>("Close").tooltipLocaleID = (this.willClose ? "ASSETIMPORTER_BACKTOMAINMENU" : string.Empty);
			base.component.CenterToParent();
			base.component.Focus();
		}
	}

	private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
	{
		base.component.CenterToParent();
	}

	private void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		// Escape first closes an open large preview, without consuming the key. Otherwise it
		// closes the wizard and marks the key as used.
		if (!p.used && p.keycode == KeyCode.Escape)
		{
			if (this.assetImportPanel.IsLargePreviewOpen)
			{
				this.assetImportPanel.OnCloseLargePreview();
			}
			else
			{
				this.OnClose();
				p.Use();
			}
		}
	}

	/// <summary>
	/// True when a tool controller exists and it has no prefab open for editing.
	/// </summary>
	private bool willClose
	{
		get
		{
			return (ToolsModifierControl.toolController == null ? false : ToolsModifierControl.toolController.m_editPrefabInfo == null);
		}
	}

	public void OnClose()
	{
		UIView.library.Hide("AssetImporterPanel", -1);
		if (this.willClose)
		{
			this.BackToMainMenu();
		}
	}

	private void BackToMainMenu()
	{
		Singleton<LoadingManager>.instance.UnloadLevel();
	}
}
