using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using UnityEngine;
using Xunit;

public class AssetTests
{
	// A panel of a level's UI: it caches the level's tools, and going away clears that cache, as the UI does when
	// the level unloads (the stand-in scenes hold no UI).
	private class ScenePanel : ToolsModifierControl
	{
	}

	// A box mesh: 8 corners, 12 triangles.
	internal static Mesh Box()
	{
		Mesh mesh = new Mesh();
		Vector3[] v = new Vector3[8];
		for (int i = 0; i < 8; i++)
		{
			v[i] = new Vector3((i & 1) * 2f - 1f, (i >> 1 & 1) * 2f, (i >> 2 & 1) * 2f - 1f);
		}
		mesh.vertices = v;
		mesh.triangles = new int[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
		return mesh;
	}

	internal static Texture2D Picture(int width, int height, Color color)
	{
		Texture2D texture = new Texture2D(width, height);
		Color32[] pixels = new Color32[width * height];
		for (int i = 0; i < pixels.Length; i++)
		{
			pixels[i] = color;
		}
		texture.SetPixels32(pixels);
		texture.Apply();
		return texture;
	}

	private static Application.LogCallback s_log;

	private static long s_startMoney;

	// The asset editor as the new-asset panel starts it; what is logged as an error from then on is collected.
	private static List<string> StartAssetEditor()
	{
		GameLevel.ToMainMenu();
		Assert.NotNull(LoadingManager.instance.LoadLevel(null, "AssetEditor", "InAssetEditor", new SimulationMetaData { m_gameInstanceIdentifier = Guid.NewGuid().ToString(), m_updateMode = SimulationManager.UpdateMode.NewAsset }, false));
		Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
		UnityEngine.Object.DestroyImmediate(new GameObject("Scene Panel").AddComponent<ScenePanel>().gameObject);
		s_startMoney = EconomyManager.instance.StartMoney;
		List<string> errors = new List<string>();
		s_log = delegate (string text, string stack, LogType type)
		{
			if (type == LogType.Error || type == LogType.Exception)
			{
				errors.Add(text);
			}
		};
		Application.logMessageReceivedThreaded += s_log;
		return errors;
	}

	// A new game with the money a map gives it.
	private static void NewGame(string cityName)
	{
		EconomyManager.instance.StartMoney = 7000000L;
		GameLevel.NewGame(cityName);
	}

	private static void LeaveLevel()
	{
		Application.logMessageReceivedThreaded -= s_log;
		CityObjectTests.UseTool<DefaultTool>();
		GameLevel.ToMainMenu();
		EconomyManager.instance.StartMoney = s_startMoney;
	}

	// A click of the player on the ground of a level, its camera held where the click puts it.
	internal static ToolBase.ToolErrors Click(ToolBase tool, float x, float z)
	{
		CameraController camera = Camera.main.GetComponent<CameraController>();
		camera.enabled = false;
		try
		{
			return CityObjectTests.Click(tool, x, z);
		}
		finally
		{
			camera.enabled = true;
		}
	}

	// The asset editor's save panel as the player saves the edited asset under the names given, with the shots in
	// the snapshot tool's folder; opened again, the panel lists the save.
	private static void SaveAsset(string saveName, string assetName)
	{
		string shots = ToolsModifierControl.GetTool<SnapshotTool>().snapShotPath;
		foreach (string shot in new[] { "snapshot.png", "thumbnail.png", "tooltip.png" })
		{
			File.WriteAllBytes(Path.Combine(shots, shot), Picture(64, 64, Color.green).EncodeToPNG());
		}
		SaveAssetPanel panel = ModTests.BuildPanel<SaveAssetPanel>("AssetName:UITextField", "AssetDesc:UITextField", "AssetDescLabel:UILabel", "SaveName:UITextField", "TooltipImage:UISprite", "Thumbnail:UIButton", "ThumbnailContainer:UIPanel", "CurrentThumb:UILabel", "CurrentTooltip:UILabel", "SnapShot:UITextureSprite", "CurrentSnapShot:UILabel", "SaveList:UIListBox", "Previous:UIButton", "Next:UIButton", "PreviousThumb:UIButton", "NextThumb:UIButton", "PreviousTooltip:UIButton", "NextTooltip:UIButton", "TooltipImageLabel:UILabel", "Save:UIButton");
		UIPanel component = panel.GetComponent<UIPanel>();
		try
		{
			component.Hide();
			component.eventVisibilityChanged += delegate (UIComponent c, bool visible) { typeof(SaveAssetPanel).GetMethod("OnVisibilityChanged", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { c, visible }); };
			component.Show();
			component.Find<UITextField>("SaveName").text = saveName;
			component.Find<UITextField>("AssetName").text = assetName;
			// The button turns on over the frames the player spends at the panel, which also take in the images the
			// panel has just written to its staging folder.
			Assert.True(TestSetup.RunUntil(() => component.Find<UIButton>("Save").isEnabled, 5f));
			panel.OnSave();
			Assert.True(TestSetup.RunUntil(() => SaveAssetPanel.isSaving, 5f));
			Assert.True(TestSetup.RunUntil(() => !SaveAssetPanel.isSaving, 10f));
			component.Hide();
			component.Show();
			Assert.Contains(component.Find<UIListBox>("SaveList").items, item => item.StartsWith(saveName));
			Assert.True(TestSetup.RunUntil(() => component.Find<UIButton>("Save").isEnabled, 5f));
		}
		finally
		{
			component.Hide();
			panel.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(panel.gameObject);
			Directory.Delete(shots, true);
		}
	}

	// The asset editor's save: the panel, given the edited prop and the shots in its snapshot folder, writes a
	// package holding the prop, its CustomAssetMetaData and its locale. A colour variation set in the properties
	// panel's Material group (the prop kept inactive, as the importer leaves it) comes back with the prop's material.
	// A new game loads the prop under the asset's name with its title, and the prop tool places it.
	[Fact]
	public void CustomAssetIsSavedIntoAPackageAndReadBack()
	{
		List<string> errors = StartAssetEditor();
		GameObject prop = new GameObject("Test Prop");
		prop.SetActive(false);
		prop.AddComponent<MeshFilter>().sharedMesh = Box();
		prop.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { mainTexture = Picture(16, 8, Color.red) };
		PropInfo info = prop.AddComponent<PropInfo>();
		info.m_variations = new PropInfo.Variation[0];
		info.m_class = CityObjectTests.Class(ItemClass.Service.Beautification);
		info.m_generatedInfo = ScriptableObject.CreateInstance<PropInfoGen>();
		info.m_generatedInfo.m_size = new Vector3(2f, 2f, 2f);
		ToolsModifierControl.toolController.m_editPrefabInfo = info;
		string path = Path.Combine(DataLocation.assetsPath, "TestAsset.cpk");
		GameObject rows = new GameObject("Property Templates");
		rows.AddComponent<UITemplateManager>();
		foreach (string template in new[] { "GroupPropertySet:Toggle:UIButton:GroupContainer:UIPanel", "PropertyButton:Button:UIButton", "PropertyColorSet:Name:UILabel:Value:UIColorField" })
		{
			string[] parts = template.Split(':');
			GameObject row = ModTests.AddChild(rows, typeof(UIPanel), parts[0]).gameObject;
			row.SetActive(false);
			for (int i = 1; i < parts.Length; i += 2)
			{
				ModTests.AddChild(row, typeof(UIPanel).Assembly.GetType("ColossalFramework.UI." + parts[i + 1]), parts[i]);
			}
		}
		GameObject selectReference = new GameObject("SelectReference");
		selectReference.AddComponent<UIPanel>();
		DecorationPropertiesPanel properties = ModTests.BuildPanel<DecorationPropertiesPanel>("CellWidth:UIDropDown", "CellLength:UIDropDown", "LengthLabel:UILabel", "Container:UIScrollablePanel", "Size:UIPanel");
		Color variation = new Color(0.25f, 0.5f, 0.75f, 1f);
		Assert.Empty(TestSetup.ErrorsDuring(delegate
		{
			EngineHost.RunFrame();
			UIComponent material = properties.Find<UIScrollablePanel>("Container").components.Single(g => g.Find<UIButton>("Toggle").text == "Material");
			material.GetComponentsInChildren<UIColorField>(true).Single(f => f.stringUserData == "_ColorV1").selectedColor = variation;
		}));
		UnityEngine.Object.Destroy(properties.gameObject);
		UnityEngine.Object.Destroy(selectReference);
		UnityEngine.Object.Destroy(rows);
		try
		{
			SaveAsset("TestAsset", "Test Asset");
			ToolsModifierControl.toolController.m_editPrefabInfo = null;
			Package package = new Package("TestAsset", path, false);
			Package.Asset main = package.Find("TestAsset");
			Assert.Equal(UserAssetType.CustomAssetMetaData, main.type);
			CustomAssetMetaData metaData = main.Instantiate<CustomAssetMetaData>();
			Assert.Equal("Test Asset", metaData.name);
			Assert.Equal(CustomAssetMetaData.Type.Prop, metaData.type);
			Assert.Equal(12, metaData.triangles);
			Assert.Equal(16, metaData.textureWidth);
			Assert.NotNull(metaData.imageRef);
			GameObject saved = metaData.assetRef.Instantiate<GameObject>();
			Assert.NotNull(saved.GetComponent<PropInfo>());
			Assert.Equal(36, saved.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
			Assert.Equal(variation, saved.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_ColorV1"));
			UnityEngine.Object.Destroy(saved);
			Locale locale = package.Find("Test Asset_Locale").Instantiate<Locale>();
			Assert.Equal(new[] { "Test Asset" }, locale.GetLocalizedStrings("PROPS_TITLE", "Test Asset_Data"));
			NewGame("Propville");
			PropInfo loaded = PrefabCollection<PropInfo>.FindLoaded("TestAsset.Test Asset_Data");
			Assert.Equal("Test Asset", loaded.GetLocalizedTitle());
			PropTool tool = CityObjectTests.UseTool<PropTool>();
			tool.m_prefab = loaded;
			tool.m_mode = PropTool.Mode.Single;
			int props = PropManager.instance.m_propCount;
			Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 200f, 100f));
			Assert.Equal(props + 1, PropManager.instance.m_propCount);
			// The asset editor would take a prop left in the world as a building's own.
			CityFixture.Sim(delegate
			{
				for (int i = 1; i < PropManager.instance.m_props.m_size; i++)
				{
					if (PropManager.instance.m_props.m_buffer[i].m_flags != 0 && PropManager.instance.m_props.m_buffer[i].Info == loaded)
					{
						PropManager.instance.ReleaseProp((ushort)i);
					}
				}
			});
			Assert.Empty(errors);
		}
		finally
		{
			LeaveLevel();
			UnityEngine.Object.Destroy(prop);
			File.Delete(path);
			PackageManager.Update(path);
		}
	}

	// The player saves the edited prop, then saves it again under the same name and cancels the overwrite: the panel
	// stays open, and paging to the next tooltip shot still writes it to the panel's staging folder.
	[Fact]
	public void CancelledOverwriteKeepsTheSavePanelsShots()
	{
		List<string> errors = StartAssetEditor();
		GameObject prop = new GameObject("Overwritten Prop");
		prop.SetActive(false);
		prop.AddComponent<MeshFilter>().sharedMesh = Box();
		prop.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
		PropInfo info = prop.AddComponent<PropInfo>();
		info.m_variations = new PropInfo.Variation[0];
		info.m_class = CityObjectTests.Class(ItemClass.Service.Beautification);
		ToolsModifierControl.toolController.m_editPrefabInfo = info;
		string shots = ToolsModifierControl.GetTool<SnapshotTool>().snapShotPath;
		string path = Path.Combine(DataLocation.assetsPath, "Overwritten.cpk");
		foreach (string shot in new[] { "snapshot.png", "thumbnail.png", "tooltip.png", "tooltip2.png" })
		{
			File.WriteAllBytes(Path.Combine(shots, shot), Picture(64, 64, Color.green).EncodeToPNG());
		}
		SaveAssetPanel panel = ModTests.BuildPanel<SaveAssetPanel>("AssetName:UITextField", "AssetDesc:UITextField", "AssetDescLabel:UILabel", "SaveName:UITextField", "TooltipImage:UISprite", "Thumbnail:UIButton", "ThumbnailContainer:UIPanel", "CurrentThumb:UILabel", "CurrentTooltip:UILabel", "SnapShot:UITextureSprite", "CurrentSnapShot:UILabel", "SaveList:UIListBox", "Previous:UIButton", "Next:UIButton", "PreviousThumb:UIButton", "NextThumb:UIButton", "PreviousTooltip:UIButton", "NextTooltip:UIButton", "TooltipImageLabel:UILabel", "Save:UIButton");
		UIPanel component = panel.GetComponent<UIPanel>();
		ConfirmPanel confirm = ModTests.BuildPanel<ConfirmPanel>();
		try
		{
			component.Hide();
			component.eventVisibilityChanged += delegate (UIComponent c, bool visible) { typeof(SaveAssetPanel).GetMethod("OnVisibilityChanged", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { c, visible }); };
			for (int i = 0; i < 2; i++)
			{
				component.Hide();
				component.Show();
				component.Find<UITextField>("SaveName").text = "Overwritten";
				Assert.True(TestSetup.RunUntil(() => component.Find<UIButton>("Save").isEnabled, 5f));
				panel.OnSave();
				Assert.True(TestSetup.RunUntil(() => File.Exists(path) && !SaveAssetPanel.isSaving, 10f));
			}
			Assert.True(confirm.GetComponent<UIPanel>().isVisible);
			confirm.OnNo();
			Assert.True(component.isVisible);
			Assert.Empty(TestSetup.ErrorsDuring(() => component.Find<UIButton>("NextTooltip").SimulateClick()));
			Assert.Empty(errors);
		}
		finally
		{
			component.Hide();
			UnityEngine.Object.Destroy(panel.gameObject);
			UnityEngine.Object.Destroy(confirm.gameObject);
			LeaveLevel();
			UnityEngine.Object.Destroy(prop);
			Directory.Delete(shots, true);
			File.Delete(path);
			PackageManager.Update(path);
		}
	}

	// A flat grid of cells x cells quads, as a Wavefront OBJ file with texture coordinates.
	private static string GridObj(int cells)
	{
		System.Text.StringBuilder obj = new System.Text.StringBuilder();
		for (int z = 0; z <= cells; z++)
		{
			for (int x = 0; x <= cells; x++)
			{
				obj.AppendLine(FormattableString.Invariant($"v {x} {(x * z) % 3 * 0.1f} {z}"));
				obj.AppendLine(FormattableString.Invariant($"vt {(float)x / cells} {(float)z / cells}"));
			}
		}
		for (int z = 0; z < cells; z++)
		{
			for (int x = 0; x < cells; x++)
			{
				int a = z * (cells + 1) + x + 1;
				int b = a + cells + 1;
				obj.AppendLine($"f {a}/{a} {a + 1}/{a + 1} {b + 1}/{b + 1} {b}/{b}");
			}
		}
		return obj.ToString();
	}

	// The asset importer's prop import, as its panel steps it: the model and its diffuse map are read, then
	// finalized; with no LOD model beside it a LOD is made by simplifying the mesh down to the prop's triangle
	// target, and its texture is baked from the model's.
	[Fact]
	public void ImportedPropGetsASimplifiedLod()
	{
		ModTests.EnsureSettings();
		QualitySettings.vSyncCount = 0;
		string folder = Path.Combine(TestSetup.dataPath, "Import");
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, "grid.obj"), GridObj(16));
		File.WriteAllBytes(Path.Combine(folder, "grid_d.png"), Picture(32, 32, Color.blue).EncodeToPNG());
		GameObject template = new GameObject("Template Prop");
		template.SetActive(false);
		template.AddComponent<MeshFilter>().sharedMesh = Box();
		template.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
		PropInfo templateInfo = template.AddComponent<PropInfo>();
		templateInfo.m_variations = new PropInfo.Variation[0];
		templateInfo.m_class = ScriptableObject.CreateInstance<ItemClass>();
		ImportAssetProp import = new ImportAssetProp(template, null);
		try
		{
			import.Import(folder, "grid.obj");
			Assert.True(TestSetup.RunUntil(() => import.ReadyForEditing && import.TextureLoadingFinished, 10f));
			Assert.Equal(512 * 3, import.Object.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
			import.FinalizeImport();
			GameObject lod = import.Object.GetComponent<PropInfo>().m_lodObject;
			// The LOD's material starts as a copy of the model's; the baked texture takes the place of its diffuse.
			Assert.True(TestSetup.RunUntil(() => lod.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex") is Texture2D baked && baked.name.EndsWith("(Diffuse)"), 20f));
			Assert.InRange(lod.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3, 1, 70);
			Assert.Equal(Color.blue, ((Texture2D)lod.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex")).GetPixel(3, 3));
		}
		finally
		{
			import.DestroyAsset();
			UnityEngine.Object.Destroy(template);
			Directory.Delete(folder, true);
		}
	}

	// The asset editor's import of a model as a building, as its panel steps it from the template chosen, then the
	// save panel's save. A new game loads the package's building under the asset's name with its title, a district
	// style listing it finds it, and the building tool places it where clicked and charges its cost.
	[Fact]
	public void BuildingImportedInTheAssetEditorIsLoadedAndPlacedInANewGame()
	{
		List<string> errors = StartAssetEditor();
		string folder = Path.Combine(TestSetup.dataPath, "Import");
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, "kiosk.obj"), GridObj(4));
		string path = Path.Combine(DataLocation.assetsPath, "CornerKiosk.cpk");
		string style = Path.Combine(DataLocation.addonsPath, "Styles", "Kiosks.cpk");
		// The template chosen: a building prefab as the level has it.
		BuildingInfo template = CityObjectTests.MakeBuilding<ParkAI>(ItemClass.Service.Beautification, 2, 2, delegate (BuildingInfo b)
		{
			b.gameObject.AddComponent<MeshFilter>().sharedMesh = Box();
			b.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
			b.GetComponent<ParkAI>().m_constructionCost = 300;
		});
		ImportAssetBuilding import = new ImportAssetBuilding(template.gameObject, null, false);
		ushort placed = 0;
		try
		{
			import.Import(folder, "kiosk.obj");
			Assert.True(TestSetup.RunUntil(() => import.ReadyForEditing && import.TextureLoadingFinished, 10f));
			import.FinalizeImport();
			ToolsModifierControl.toolController.m_editPrefabInfo = import.Object.GetComponent<BuildingInfo>();
			SaveAsset("CornerKiosk", "Corner Kiosk");
			ToolsModifierControl.toolController.m_editPrefabInfo = null;
			StylesHelper.SaveStyle(new DistrictStyleMetaData { name = "Kiosks", assets = new[] { "CornerKiosk.Corner Kiosk" } }, "Kiosks", false);
			NewGame("Kioskville");
			BuildingInfo kiosk = PrefabCollection<BuildingInfo>.FindLoaded("CornerKiosk.Corner Kiosk_Data");
			Assert.Equal("Corner Kiosk", kiosk.GetLocalizedTitle());
			Assert.Contains(kiosk, Array.Find(DistrictManager.instance.m_Styles, s => s.Name == "Kiosks").GetBuildingInfos());
			BuildingTool tool = CityObjectTests.UseTool<BuildingTool>();
			tool.m_prefab = kiosk;
			tool.m_placementCompleted = delegate (ushort b) { placed = b; };
			long cash = EconomyManager.instance.InternalCashAmount;
			Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 200f, 100f));
			Building building = BuildingManager.instance.m_buildings.m_buffer[placed];
			Assert.Equal(kiosk, building.Info);
			Assert.Equal(200f, building.m_position.x, 1f);
			Assert.Equal(100f, building.m_position.z, 1f);
			Assert.Equal(cash - kiosk.m_buildingAI.GetConstructionCost(), EconomyManager.instance.InternalCashAmount);
			Assert.Empty(errors);
		}
		finally
		{
			// The level's buildings outlast it in the building manager.
			if (placed != 0)
			{
				CityObjectTests.Release(placed);
			}
			LeaveLevel();
			import.DestroyAsset();
			CityObjectTests.Destroy(template);
			Directory.Delete(folder, true);
			File.Delete(path);
			PackageManager.Update(path);
			if (File.Exists(style))
			{
				File.Delete(style);
				PackageManager.Update(style);
			}
		}
	}

	// A save as SavePanel packages it: its metadata as the main asset.
	private static string SaveGame(string name, string city, DateTime time, bool achievementsDisabled)
	{
		Package package = new Package(name);
		package.packageMainAsset = name;
		SaveGameMetaData metaData = new SaveGameMetaData { cityName = city, environment = "Sunny", population = "1,234", cash = "5,678", timeStamp = time, achievementsDisabled = achievementsDisabled, mods = new ModInfo[0] };
		metaData.assetRef = package.AddAsset(name + "_Data", new byte[] { 1, 2, 3 }, Package.AssetType.Data, false);
		package.AddAsset(name, metaData, UserAssetType.SaveGameMetaData, false);
		string path = Path.Combine(DataLocation.saveLocation, name + PackageManager.packageExtension);
		package.Save(path);
		return path;
	}

	// The load panel lists the saves in the data folders from their metadata, newest first, and shows the
	// selected save's city, money and whether it still gives achievements.
	[Fact]
	public void LoadPanelListsSavesFromTheirMetadata()
	{
		ModTests.EnsureSettings();
		string older = SaveGame("TestOlder", "Oldtown", new DateTime(2020, 1, 1), true);
		string newer = SaveGame("TestNewer", "Newtown", new DateTime(2021, 1, 1), false);
		LoadPanel panel = ModTests.BuildPanel<LoadPanel>(delegate (UIPanel p)
		{
			UIDropDown sortBy = p.Find<UIDropDown>("SortBy");
			sortBy.items = new[] { Locale.Get("PANEL_SORT_NAME"), Locale.Get("PANEL_SORT_MODIFIED") };
			sortBy.selectedIndex = 0;
		}, "SortBy:UIDropDown", "SaveList:UIListBox", "Load:UIButton", "CityName:UILabel", "MapTheme:UILabel", "MapThemeLabel:UILabel", "SnapShot:UITextureSprite", "AchNope:UISprite", "Ach:UIPanel", "AchAvLabel:UILabel", "Population:UILabel", "PopulationLabel:UILabel", "Money:UILabel", "MoneyLabel:UILabel");
		UIPanel component = panel.GetComponent<UIPanel>();
		try
		{
			component.Hide();
			component.eventVisibilityChanged += delegate (UIComponent c, bool visible) { typeof(LoadPanel).GetMethod("OnVisibilityChanged", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { c, visible }); };
			component.Show();
			UIListBox list = component.Find<UIListBox>("SaveList");
			int newIndex = Array.FindIndex(list.items, i => i.StartsWith("TestNewer"));
			int oldIndex = Array.FindIndex(list.items, i => i.StartsWith("TestOlder"));
			Assert.InRange(newIndex, 0, oldIndex - 1);
			list.selectedIndex = oldIndex;
			Assert.Equal("Oldtown", component.Find<UILabel>("CityName").text);
			Assert.Equal("5,678", component.Find<UILabel>("Money").text);
			Assert.Contains(Locale.Get("LOADPANEL_ACHSTATUS_PREVMAP"), component.Find("Ach").tooltip);
			list.selectedIndex = newIndex;
			Assert.Equal("Newtown", component.Find<UILabel>("CityName").text);
			Assert.Equal(Locale.Get("LOADPANEL_ACHSTATUS_ENABLED"), component.Find("Ach").tooltip);
		}
		finally
		{
			panel.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(panel.gameObject);
			File.Delete(older);
			File.Delete(newer);
			PackageManager.Update(older);
			PackageManager.Update(newer);
		}
	}

	// The asset importer's template list for props, as its panel fills it: a tab a service, each row a prop the asset
	// editor offers; a click on a row picks that prop as the template and lets the importer go on.
	[Fact]
	public void ImporterListsTemplatesAndARowPicksOne()
	{
		ModTests.EnsureSettings();
		QualitySettings.vSyncCount = 0;
		CityObjectTests.EnsureManagers();
		PropInfo prop = CityObjectTests.Make<PropInfo>(delegate (PropInfo p)
		{
			p.m_class = CityObjectTests.Class(ItemClass.Service.Beautification);
			p.m_generatedInfo = ScriptableObject.CreateInstance<PropInfoGen>();
			p.gameObject.AddComponent<MeshFilter>().sharedMesh = Box();
			p.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
		});
		GameObject templates = new GameObject("Importer Templates");
		templates.AddComponent<UITemplateManager>();
		GameObject row = ModTests.AddChild(templates, typeof(UIButton), "ImporterItemTemplate").gameObject;
		row.SetActive(false);
		foreach (string child in new[] { "Name:UILabel", "Level:UILabel", "Thumbnail:UISprite", "DLCSprite:UISprite", "DLCSprite2:UISprite" })
		{
			ModTests.AddChild(row, typeof(UIPanel).Assembly.GetType("ColossalFramework.UI." + child.Split(':')[1]), child.Split(':')[0]);
		}
		row.transform.Find("Thumbnail").GetComponent<UISprite>().atlas = ScriptableObject.CreateInstance<UITextureAtlas>();
		GameObject page = ModTests.AddChild(templates, typeof(UIPanel), "ImporterTabPanelTemplate").gameObject;
		page.SetActive(false);
		ModTests.AddChild(page, typeof(UIScrollablePanel), "Container");
		ModTests.AddChild(templates, typeof(UIButton), "ImporterGroupTemplate").gameObject.SetActive(false);
		ModTests.AddChild(templates, typeof(UIButton), "ImporterGroupSeparatorTemplate").gameObject.SetActive(false);
		AssetImporterAssetTemplate panel = ModTests.BuildPanel<AssetImporterAssetTemplate>(delegate (UIPanel p)
		{
			((UITabstrip)p.Find("Groups")).tabPages = (UITabContainer)ModTests.AddChild(p.gameObject, typeof(UITabContainer), "GroupPages");
		}, "ProgressSprite:UISprite", "Groups:UITabstrip", "Continue:UIButton", "Back:UIButton", "Search:UITextField");
		panel.component.eventClick += panel.OnClick;
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				panel.RefreshWithFilter(AssetImporterAssetTemplate.Filter.Props);
				UITabstrip groups = panel.Find<UITabstrip>("Groups");
				Assert.True(TestSetup.RunUntil(() => groups.tabCount > 0 && !panel.Find("ProgressSprite").isVisible, 10f));
				UIComponent rows = groups.tabContainer.Find("BeautificationPanel").Find("Container");
				Assert.True(groups.Find<UIButton>("Beautification").isEnabled);
				rows.Find<UIButton>(prop.name).SimulateClick();
				Assert.Same(prop, panel.selectedPrefabInfo);
				Assert.True(panel.Find<UIButton>("Continue").isEnabled);
			}));
		}
		finally
		{
			panel.CleanPanel();
			UnityEngine.Object.Destroy(panel.gameObject);
			UnityEngine.Object.Destroy(templates);
			CityObjectTests.Destroy(prop);
		}
	}
}
