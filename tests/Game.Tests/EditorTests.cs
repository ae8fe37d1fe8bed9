using System;
using System.IO;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class EditorTests
{
	// The map editor opened after a game: a new map's metadata gives no date, so the clock keeps its anchor and runs
	// with nothing logged as an error.
	[Fact]
	public void MapEditorOpenedAfterAGameLogsNoError()
	{
		GameLevel.NewGame("Before the editor");
		GameLevel.Run(100);
		GameLevel.ToMainMenu();
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				SimulationMetaData ngs = new SimulationMetaData { m_gameInstanceIdentifier = Guid.NewGuid().ToString(), m_newMapAppVersion = 180610064u, m_updateMode = SimulationManager.UpdateMode.NewMap };
				Assert.NotNull(LoadingManager.instance.LoadLevel(null, "MapEditor", "InMapEditor", ngs, false));
				Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
				TestSetup.RunUntil(() => false, 0.5f);
			}));
		}
		finally
		{
			GameLevel.ToMainMenu();
		}
	}

	// The map editor as the new-map panel starts it: its scene comes in with the tool controller in the editor's mode
	// and the editor's own tools. The ground is shaped, the save-map panel writes the map into a package in the maps
	// folder, and a new game started on that map (as the new-game panel starts it) has the ground as it was saved.
	[Fact]
	public void MapMadeInTheEditorIsSavedAndANewGameStartsOnIt()
	{
		GameLevel.ToMainMenu();
		string package = Path.Combine(DataLocation.mapLocation, "Hillmap" + PackageManager.packageExtension);
		SaveMapPanel panel = null;
		byte[] flat = null;
		try
		{
			SimulationMetaData ngs = new SimulationMetaData { m_gameInstanceIdentifier = Guid.NewGuid().ToString(), m_newMapAppVersion = 180610064u, m_updateMode = SimulationManager.UpdateMode.NewMap };
			Assert.NotNull(LoadingManager.instance.LoadLevel(null, "MapEditor", "InMapEditor", ngs, false));
			Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
			Assert.Equal("MapEditor", SceneManager.GetActiveScene().name);
			Assert.Equal(ItemClass.Availability.MapEditor, ToolManager.instance.m_properties.m_mode);
			Assert.NotNull(ToolsModifierControl.SetTool<ResourceTool>());

			flat = TerrainManager.instance.GetHeightmap();
			byte[] hills = TerrainManager.instance.GetHeightmap();
			for (int i = 0; i < hills.Length; i += 2)
			{
				hills[i + 1] = (byte)(i / 2 % 1081 / 8);
			}
			TerrainTestKit.OnSimulation(delegate { TerrainManager.instance.SetHeightMap16(hills); });
			panel = ModTests.BuildPanel<SaveMapPanel>(p => p.GetComponent<SaveMapPanel>().m_DefaultMapPreviewTexture = new Texture2D(4, 4), "MapName:UITextField", "SaveName:UITextField", "Publish:UICheckBox", "SnapShot:UITextureSprite", "CurrentSnapShot:UILabel", "SaveList:UIListBox", "Previous:UIButton", "Next:UIButton", "WaterTile0:UICheckBox", "ShipConnections:UICheckBox", "TrainConnections:UICheckBox", "PlaneConnections:UICheckBox", "RoadInConnections:UICheckBox", "RoadOutConnections:UICheckBox", "ResourceOil:UICheckBox", "ResourceOre:UICheckBox", "ResourceForest:UICheckBox", "ResourceFertility:UICheckBox", "Save:UIButton");
			panel.Find<UITextField>("SaveName").text = "Hillmap";
			panel.Find<UITextField>("MapName").text = "Hills";
			panel.OnSave();
			Assert.True(TestSetup.RunUntil(() => SaveMapPanel.isSaving, 5f));
			Assert.True(TestSetup.RunUntil(() => !SaveMapPanel.isSaving, 20f));
			GameLevel.ToMainMenu();

			MapMetaData map = PackageManager.FindPackageAt(package).Find("Hillmap").Instantiate<MapMetaData>();
			Assert.Equal("Hills", map.mapName);
			SimulationMetaData game = GameLevel.NewGameMetaData("Hillville");
			game.m_environment = map.environment;
			GameLevel.Load(map.assetRef, game);
			Assert.Equal(ItemClass.Availability.Game, ToolManager.instance.m_properties.m_mode);
			Assert.Equal(hills, TerrainManager.instance.GetHeightmap());
		}
		finally
		{
			if (panel != null)
			{
				UnityEngine.Object.Destroy(panel.gameObject);
			}
			// The next level without a map keeps the ground as it is.
			if (flat != null)
			{
				TerrainTestKit.OnSimulation(delegate { TerrainManager.instance.SetHeightMap16(flat); });
			}
			GameLevel.ToMainMenu();
			File.Delete(package);
		}
	}
}
