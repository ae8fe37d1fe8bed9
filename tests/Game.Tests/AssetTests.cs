using System;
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

	// The asset editor's save: the panel, given the edited prop and the shots in its snapshot folder, writes a
	// package holding the prop, its CustomAssetMetaData and its locale, and lists it afterwards. A colour variation
	// set in the properties panel's Material group (the prop kept inactive, as the importer leaves it) comes back
	// with the prop's material.
	[Fact]
	public void CustomAssetIsSavedIntoAPackageAndReadBack()
	{
		ModTests.EnsureSettings();
		QualitySettings.vSyncCount = 0;
		// The managers Starter makes before the simulation thread runs, which touches the terrain.
		LoadingManager.Ensure();
		TerrainManager.Ensure();
		SimulationManager simulation = SimulationManager.instance;
		SimulationMetaData oldMetaData = simulation.m_metaData;
		simulation.m_metaData = (oldMetaData != null && oldMetaData.m_gameInstanceIdentifier != null) ? oldMetaData : new SimulationMetaData { m_gameInstanceIdentifier = Guid.NewGuid().ToString() };
		AssetDataWrapper oldWrapper = LoadingManager.instance.m_AssetDataWrapper;
		LoadingManager.instance.m_AssetDataWrapper = oldWrapper ?? new AssetDataWrapper();
		UnityEngine.Object.DestroyImmediate(new GameObject("Scene Panel").AddComponent<ScenePanel>().gameObject);
		GameObject controllerObject = null;
		if (ToolsModifierControl.toolController == null)
		{
			controllerObject = new GameObject("Tool Controller");
			controllerObject.tag = "GameController";
			controllerObject.SetActive(false);
			controllerObject.AddComponent<DefaultTool>();
			controllerObject.AddComponent<SnapshotTool>();
			ToolController created = controllerObject.AddComponent<ToolController>();
			created.m_brushMaterial = new Material((Shader)null);
			created.m_brushes = new Texture2D[0];
			controllerObject.SetActive(true);
		}
		ToolController controller = ToolsModifierControl.toolController;
		PrefabInfo oldEdit = controller.m_editPrefabInfo;
		GameObject prop = new GameObject("Test Prop");
		prop.SetActive(false);
		prop.AddComponent<MeshFilter>().sharedMesh = Box();
		prop.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { mainTexture = Picture(16, 8, Color.red) };
		PropInfo info = prop.AddComponent<PropInfo>();
		info.m_variations = new PropInfo.Variation[0];
		controller.m_editPrefabInfo = info;
		string shots = ToolsModifierControl.GetTool<SnapshotTool>().snapShotPath;
		foreach (string shot in new[] { "snapshot.png", "thumbnail.png", "tooltip.png" })
		{
			File.WriteAllBytes(Path.Combine(shots, shot), Picture(64, 64, Color.green).EncodeToPNG());
		}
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
		SaveAssetPanel panel = ModTests.BuildPanel<SaveAssetPanel>("AssetName:UITextField", "AssetDesc:UITextField", "AssetDescLabel:UILabel", "SaveName:UITextField", "TooltipImage:UISprite", "Thumbnail:UIButton", "ThumbnailContainer:UIPanel", "CurrentThumb:UILabel", "CurrentTooltip:UILabel", "SnapShot:UITextureSprite", "CurrentSnapShot:UILabel", "SaveList:UIListBox", "Previous:UIButton", "Next:UIButton", "PreviousThumb:UIButton", "NextThumb:UIButton", "PreviousTooltip:UIButton", "NextTooltip:UIButton", "TooltipImageLabel:UILabel", "Save:UIButton");
		UIPanel component = panel.GetComponent<UIPanel>();
		try
		{
			component.Hide();
			component.eventVisibilityChanged += delegate (UIComponent c, bool visible) { typeof(SaveAssetPanel).GetMethod("OnVisibilityChanged", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { c, visible }); };
			component.Show();
			component.Find<UITextField>("SaveName").text = "TestAsset";
			component.Find<UITextField>("AssetName").text = "Test Asset";
			component.Find<UITextField>("AssetDesc").text = "A box";
			panel.OnSave();
			Assert.True(TestSetup.RunUntil(() => SaveAssetPanel.isSaving, 5f));
			Assert.True(TestSetup.RunUntil(() => !SaveAssetPanel.isSaving, 10f));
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
			Locale locale = package.Find("Test Asset_Locale").Instantiate<Locale>();
			Assert.Equal(new[] { "Test Asset" }, locale.GetLocalizedStrings("PROPS_TITLE", "Test Asset_Data"));
			component.Hide();
			component.Show();
			Assert.Contains(component.Find<UIListBox>("SaveList").items, item => item.StartsWith("TestAsset"));
		}
		finally
		{
			component.Hide();
			panel.gameObject.SetActive(false);
			controller.m_editPrefabInfo = oldEdit;
			simulation.m_metaData = oldMetaData;
			LoadingManager.instance.m_AssetDataWrapper = oldWrapper;
			UnityEngine.Object.Destroy(panel.gameObject);
			UnityEngine.Object.Destroy(prop);
			if (controllerObject != null)
			{
				UnityEngine.Object.Destroy(controllerObject);
			}
			Directory.Delete(shots, true);
			if (File.Exists(path))
			{
				File.Delete(path);
				PackageManager.Update(path);
			}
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
