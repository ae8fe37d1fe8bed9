/*
 * Prepares building rendering data, plays building audio near the listener and measures nearby
 * service coverage. InitRenderDataImpl is a loading coroutine: it walks every loaded building
 * prefab, two levels of its sub-meshes and the shared common sub infos, checks each LOD material's
 * diffuse, xys and aci textures, and collects valid sets into parallel lists. It then packs the
 * three lists into three atlases over several frames and gives each collected info its atlas
 * rectangle. PlayAudioImpl and CalculateServiceProximity both scan a 270 by 270 grid of 64-unit
 * cells, where a world coordinate maps to cell = coord / 64 + 135 and a cell's index is z * 270 +
 * x. Each cell holds the head of a building list chained through m_nextGridBuilding.
 */
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Threading;
using UnityEngine;

public partial class BuildingManager : SimulationManagerBase<BuildingManager, BuildingProperties>, ISimulationManager, IRenderableManager, IAudibleManager, ITerrainManager
{
	/// <summary>
	/// Runs as a coroutine, so the yields below hand control back between heavy steps. Infos
	/// already flagged with m_hasLodData are skipped, so a later run only handles new ones and
	/// packs only their textures.
	/// </summary>
	private IEnumerator InitRenderDataImpl()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("BuildingManager.InitRenderData");
		// Four parallel lists: entry i of infos owns entry i of each texture list and, after
		// packing, entry i of the returned rectangle array.
		FastList<BuildingInfoBase> infos = new FastList<BuildingInfoBase>();
		FastList<Texture2D> rgbTextures = new FastList<Texture2D>();
		FastList<Texture2D> xysTextures = new FastList<Texture2D>();
		FastList<Texture2D> aciTextures = new FastList<Texture2D>();
		int num = PrefabCollection<BuildingInfo>.LoadedCount();
		// Pre-sized to twice the prefab count because sub-mesh infos add entries beyond one per
		// prefab.
		infos.EnsureCapacity(num * 2);
		rgbTextures.EnsureCapacity(num * 2);
		xysTextures.EnsureCapacity(num * 2);
		aciTextures.EnsureCapacity(num * 2);
		for (int i = 0; i < num; i++)
		{
			BuildingInfo loaded = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
			if (loaded == null)
			{
				continue;
			}
			// The collapsed variant is looked up only when common data exists and the prefab has
			// none yet.
			if (m_common != null && loaded.m_collapsedInfo == null)
			{
				loaded.m_collapsedInfo = loaded.m_buildingAI.FindCollapsedInfo(out loaded.m_collapsedRotations);
			}
			if (!loaded.m_hasLodData)
			{
				try
				{
					// Set before validation, so a prefab that fails is logged once and not
					// retried, and an info reached through more than one parent is processed only
					// once.
					loaded.m_hasLodData = true;
					// Without a LOD mesh or material the info is set up with the full unit
					// rectangle and no atlases.
					if (loaded.m_lodMesh == null || loaded.m_lodMaterial == null)
					{
						loaded.InitMeshData(new Rect(0f, 0f, 1f, 1f), null, null, null);
					}
					else
					{
						Texture2D texture2D = null;
						if (loaded.m_lodMaterial.HasProperty(ID_MainTex))
						{
							texture2D = loaded.m_lodMaterial.GetTexture(ID_MainTex) as Texture2D;
						}
						Texture2D texture2D2 = null;
						if (loaded.m_lodMaterial.HasProperty(ID_XYSMap))
						{
							texture2D2 = loaded.m_lodMaterial.GetTexture(ID_XYSMap) as Texture2D;
						}
						Texture2D texture2D3 = null;
						if (loaded.m_lodMaterial.HasProperty(ID_ACIMap))
						{
							texture2D3 = loaded.m_lodMaterial.GetTexture(ID_ACIMap) as Texture2D;
						}
						// With no LOD textures at all and no main texture on the regular material,
						// the asset counts as untextured and needs no atlas slot. Any other mix
						// must supply all three LOD textures.
						if (texture2D == null && texture2D2 == null && texture2D3 == null && loaded.m_material.mainTexture == null)
						{
							loaded.InitMeshData(new Rect(0f, 0f, 1f, 1f), null, null, null);
						}
						else
						{
							if (texture2D == null)
							{
								throw new PrefabException(loaded, "LOD diffuse null");
							}
							if (texture2D2 == null)
							{
								throw new PrefabException(loaded, "LOD xys null");
							}
							if (texture2D3 == null)
							{
								throw new PrefabException(loaded, "LOD aci null");
							}
							// Only the rectangles from packing the diffuse atlas are kept and
							// applied to all three atlases, so the xys and aci textures must have
							// the diffuse texture's size for their packed positions to line up.
							if (texture2D2.width != texture2D.width || texture2D2.height != texture2D.height)
							{
								throw new PrefabException(loaded, "LOD xys size doesnt match diffuse size");
							}
							if (texture2D3.width != texture2D.width || texture2D3.height != texture2D.height)
							{
								throw new PrefabException(loaded, "LOD aci size doesnt match diffuse size");
							}
							try
							{
								// GetPixel throws a UnityException on a texture that is not
								// CPU-readable, and PackTextures has to read the pixels, so this
								// catches the problem now.
								texture2D.GetPixel(0, 0);
							}
							catch (UnityException)
							{
								throw new PrefabException(loaded, "LOD diffuse not readable");
							}
							try
							{
								texture2D2.GetPixel(0, 0);
							}
							catch (UnityException)
							{
								throw new PrefabException(loaded, "LOD xys not readable");
							}
							try
							{
								texture2D3.GetPixel(0, 0);
							}
							catch (UnityException)
							{
								throw new PrefabException(loaded, "LOD aci not readable");
							}
							// Added to all four lists together, and only after every check passes,
							// which keeps the indices aligned.
							infos.Add(loaded);
							rgbTextures.Add(texture2D);
							xysTextures.Add(texture2D2);
							aciTextures.Add(texture2D3);
						}
					}
				}
				catch (PrefabException ex)
				{
					// A failed asset is logged and appended to the loading manager's broken-asset
					// text; the loop goes on with the next asset and the failed one gets no atlas
					// entry.
					CODebugBase<LogChannel>.Error(LogChannel.Core, ex.m_prefabInfo.gameObject.name + ": " + ex.Message + "\n" + ex.StackTrace, ex.m_prefabInfo.gameObject);
					LoadingManager instance = Singleton<LoadingManager>.instance;
					string text = instance.m_brokenAssets;
					instance.m_brokenAssets = text + "\n" + ex.m_prefabInfo.gameObject.name + ": " + ex.Message;
				}
			}
			if (loaded.m_subMeshes == null)
			{
				continue;
			}
			// First level of sub-meshes; each is validated the same way as its parent prefab.
			for (int j = 0; j < loaded.m_subMeshes.Length; j++)
			{
				BuildingInfoSub buildingInfoSub = loaded.m_subMeshes[j].m_subInfo as BuildingInfoSub;
				try
				{
					if (!buildingInfoSub.m_hasLodData)
					{
						buildingInfoSub.m_hasLodData = true;
						if (buildingInfoSub.m_lodMesh == null || buildingInfoSub.m_lodMaterial == null)
						{
							buildingInfoSub.InitMeshData(new Rect(0f, 0f, 1f, 1f), null, null, null);
						}
						else
						{
							Texture2D texture2D4 = null;
							if (buildingInfoSub.m_lodMaterial.HasProperty(ID_MainTex))
							{
								texture2D4 = buildingInfoSub.m_lodMaterial.GetTexture(ID_MainTex) as Texture2D;
							}
							Texture2D texture2D5 = null;
							if (buildingInfoSub.m_lodMaterial.HasProperty(ID_XYSMap))
							{
								texture2D5 = buildingInfoSub.m_lodMaterial.GetTexture(ID_XYSMap) as Texture2D;
							}
							Texture2D texture2D6 = null;
							if (buildingInfoSub.m_lodMaterial.HasProperty(ID_ACIMap))
							{
								texture2D6 = buildingInfoSub.m_lodMaterial.GetTexture(ID_ACIMap) as Texture2D;
							}
							if (texture2D4 == null && texture2D5 == null && texture2D6 == null && buildingInfoSub.m_material.mainTexture == null)
							{
								buildingInfoSub.InitMeshData(new Rect(0f, 0f, 1f, 1f), null, null, null);
							}
							else
							{
								if (texture2D4 == null)
								{
									throw new PrefabException(buildingInfoSub, "LOD diffuse null");
								}
								if (texture2D5 == null)
								{
									throw new PrefabException(buildingInfoSub, "LOD xys null");
								}
								if (texture2D6 == null)
								{
									throw new PrefabException(buildingInfoSub, "LOD aci null");
								}
								if (texture2D5.width != texture2D4.width || texture2D5.height != texture2D4.height)
								{
									throw new PrefabException(buildingInfoSub, "LOD xys size not match diffuse size");
								}
								if (texture2D6.width != texture2D4.width || texture2D6.height != texture2D4.height)
								{
									throw new PrefabException(buildingInfoSub, "LOD aci size not match diffuse size");
								}
								try
								{
									texture2D4.GetPixel(0, 0);
								}
								catch (UnityException)
								{
									throw new PrefabException(buildingInfoSub, "LOD diffuse not readable");
								}
								try
								{
									texture2D5.GetPixel(0, 0);
								}
								catch (UnityException)
								{
									throw new PrefabException(buildingInfoSub, "LOD xys not readable");
								}
								try
								{
									texture2D6.GetPixel(0, 0);
								}
								catch (UnityException)
								{
									throw new PrefabException(buildingInfoSub, "LOD aci not readable");
								}
								infos.Add(buildingInfoSub);
								rgbTextures.Add(texture2D4);
								xysTextures.Add(texture2D5);
								aciTextures.Add(texture2D6);
							}
						}
					}
				}
				catch (PrefabException ex2)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, ex2.m_prefabInfo.gameObject.name + ": " + ex2.Message + "\n" + ex2.StackTrace, ex2.m_prefabInfo.gameObject);
					LoadingManager instance2 = Singleton<LoadingManager>.instance;
					string text = instance2.m_brokenAssets;
					instance2.m_brokenAssets = text + "\n" + ex2.m_prefabInfo.gameObject.name + ": " + ex2.Message;
				}
				// A sub-mesh may carry its own sub-meshes; this second level is the deepest the
				// loop reaches.
				if (buildingInfoSub.m_subMeshes == null)
				{
					continue;
				}
				for (int k = 0; k < buildingInfoSub.m_subMeshes.Length; k++)
				{
					BuildingInfoSub buildingInfoSub2 = buildingInfoSub.m_subMeshes[k].m_subInfo as BuildingInfoSub;
					try
					{
						// The flag check comes first, so an info shared between several parents
						// gets a single atlas entry.
						if (buildingInfoSub2.m_hasLodData)
						{
							continue;
						}
						buildingInfoSub2.m_hasLodData = true;
						if (buildingInfoSub2.m_lodMesh == null || buildingInfoSub2.m_lodMaterial == null)
						{
							buildingInfoSub2.InitMeshData(new Rect(0f, 0f, 1f, 1f), null, null, null);
							continue;
						}
						Texture2D texture2D7 = null;
						if (buildingInfoSub2.m_lodMaterial.HasProperty(ID_MainTex))
						{
							texture2D7 = buildingInfoSub2.m_lodMaterial.GetTexture(ID_MainTex) as Texture2D;
						}
						Texture2D texture2D8 = null;
						if (buildingInfoSub2.m_lodMaterial.HasProperty(ID_XYSMap))
						{
							texture2D8 = buildingInfoSub2.m_lodMaterial.GetTexture(ID_XYSMap) as Texture2D;
						}
						Texture2D texture2D9 = null;
						if (buildingInfoSub2.m_lodMaterial.HasProperty(ID_ACIMap))
						{
							texture2D9 = buildingInfoSub2.m_lodMaterial.GetTexture(ID_ACIMap) as Texture2D;
						}
						if (texture2D7 == null && texture2D8 == null && texture2D9 == null && buildingInfoSub2.m_material.mainTexture == null)
						{
							buildingInfoSub2.InitMeshData(new Rect(0f, 0f, 1f, 1f), null, null, null);
							continue;
						}
						if (texture2D7 == null)
						{
							throw new PrefabException(buildingInfoSub2, "LOD diffuse null");
						}
						if (texture2D8 == null)
						{
							throw new PrefabException(buildingInfoSub2, "LOD xys null");
						}
						if (texture2D9 == null)
						{
							throw new PrefabException(buildingInfoSub2, "LOD aci null");
						}
						if (texture2D8.width != texture2D7.width || texture2D8.height != texture2D7.height)
						{
							throw new PrefabException(buildingInfoSub2, "LOD xys size not match diffuse size");
						}
						if (texture2D9.width != texture2D7.width || texture2D9.height != texture2D7.height)
						{
							throw new PrefabException(buildingInfoSub2, "LOD aci size not match diffuse size");
						}
						try
						{
							texture2D7.GetPixel(0, 0);
						}
						catch (UnityException)
						{
							throw new PrefabException(buildingInfoSub2, "LOD diffuse not readable");
						}
						try
						{
							texture2D8.GetPixel(0, 0);
						}
						catch (UnityException)
						{
							throw new PrefabException(buildingInfoSub2, "LOD xys not readable");
						}
						try
						{
							texture2D9.GetPixel(0, 0);
						}
						catch (UnityException)
						{
							throw new PrefabException(buildingInfoSub2, "LOD aci not readable");
						}
						infos.Add(buildingInfoSub2);
						rgbTextures.Add(texture2D7);
						xysTextures.Add(texture2D8);
						aciTextures.Add(texture2D9);
					}
					catch (PrefabException ex3)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, ex3.m_prefabInfo.gameObject.name + ": " + ex3.Message + "\n" + ex3.StackTrace, ex3.m_prefabInfo.gameObject);
						LoadingManager instance3 = Singleton<LoadingManager>.instance;
						string text = instance3.m_brokenAssets;
						instance3.m_brokenAssets = text + "\n" + ex3.m_prefabInfo.gameObject.name + ": " + ex3.Message;
					}
				}
			}
		}
		// Shared sub infos from the common data. Here the diffuse comes from the material's
		// mainTexture without a HasProperty check, and the all-missing test ignores the regular
		// material's texture.
		if (m_common != null && m_common.m_subInfos != null)
		{
			for (int l = 0; l < m_common.m_subInfos.m_size; l++)
			{
				try
				{
					BuildingInfoBase buildingInfoBase = m_common.m_subInfos.m_buffer[l];
					if (buildingInfoBase.m_hasLodData)
					{
						continue;
					}
					buildingInfoBase.m_hasLodData = true;
					if (buildingInfoBase.m_lodMesh == null || buildingInfoBase.m_lodMaterial == null)
					{
						buildingInfoBase.InitMeshData(new Rect(0f, 0f, 1f, 1f), null, null, null);
						continue;
					}
					Texture2D texture2D10 = buildingInfoBase.m_lodMaterial.mainTexture as Texture2D;
					Texture2D texture2D11 = buildingInfoBase.m_lodMaterial.GetTexture(ID_XYSMap) as Texture2D;
					Texture2D texture2D12 = buildingInfoBase.m_lodMaterial.GetTexture(ID_ACIMap) as Texture2D;
					if (texture2D10 == null && texture2D11 == null && texture2D12 == null)
					{
						buildingInfoBase.InitMeshData(new Rect(0f, 0f, 1f, 1f), null, null, null);
						continue;
					}
					if (texture2D10 == null)
					{
						throw new PrefabException(buildingInfoBase, "LOD diffuse null");
					}
					if (texture2D11 == null)
					{
						throw new PrefabException(buildingInfoBase, "LOD xys null");
					}
					if (texture2D12 == null)
					{
						throw new PrefabException(buildingInfoBase, "LOD aci null");
					}
					if (texture2D11.width != texture2D10.width || texture2D11.height != texture2D10.height)
					{
						throw new PrefabException(buildingInfoBase, "LOD xys size not match diffuse size");
					}
					if (texture2D12.width != texture2D10.width || texture2D12.height != texture2D10.height)
					{
						throw new PrefabException(buildingInfoBase, "LOD aci size not match diffuse size");
					}
					try
					{
						texture2D10.GetPixel(0, 0);
					}
					catch (UnityException)
					{
						throw new PrefabException(buildingInfoBase, "LOD diffuse not readable");
					}
					try
					{
						texture2D11.GetPixel(0, 0);
					}
					catch (UnityException)
					{
						throw new PrefabException(buildingInfoBase, "LOD xys not readable");
					}
					try
					{
						texture2D12.GetPixel(0, 0);
					}
					catch (UnityException)
					{
						throw new PrefabException(buildingInfoBase, "LOD aci not readable");
					}
					infos.Add(buildingInfoBase);
					rgbTextures.Add(texture2D10);
					xysTextures.Add(texture2D11);
					aciTextures.Add(texture2D12);
				}
				catch (PrefabException ex4)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, ex4.m_prefabInfo.gameObject.name + ": " + ex4.Message + "\n" + ex4.StackTrace, ex4.m_prefabInfo.gameObject);
					LoadingManager instance4 = Singleton<LoadingManager>.instance;
					string text = instance4.m_brokenAssets;
					instance4.m_brokenAssets = text + "\n" + ex4.m_prefabInfo.gameObject.name + ": " + ex4.Message;
				}
			}
		}
		// The atlases are created once and reused by later runs. The diffuse atlas samples in sRGB
		// (linear: false) while xys and aci hold linear data; all are DXT1 with mipmaps and
		// trilinear, 4x anisotropic filtering.
		if (m_lodRgbAtlas == null)
		{
			m_lodRgbAtlas = new Texture2D(MAX_ASSET_BUILDINGS, MAX_ASSET_BUILDINGS, TextureFormat.DXT1, mipChain: true, linear: false);
			m_lodRgbAtlas.filterMode = FilterMode.Trilinear;
			m_lodRgbAtlas.anisoLevel = 4;
		}
		if (m_lodXysAtlas == null)
		{
			m_lodXysAtlas = new Texture2D(MAX_ASSET_BUILDINGS, MAX_ASSET_BUILDINGS, TextureFormat.DXT1, mipChain: true, linear: true);
			m_lodXysAtlas.filterMode = FilterMode.Trilinear;
			m_lodXysAtlas.anisoLevel = 4;
		}
		if (m_lodAciAtlas == null)
		{
			m_lodAciAtlas = new Texture2D(MAX_ASSET_BUILDINGS, MAX_ASSET_BUILDINGS, TextureFormat.DXT1, mipChain: true, linear: true);
			m_lodAciAtlas.filterMode = FilterMode.Trilinear;
			m_lodAciAtlas.anisoLevel = 4;
		}
		// The profiler is paused around each yield so the idle frame is not counted as loading
		// time.
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.PauseLoading();
		yield return 0;
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.ContinueLoading();
		// PackTextures resizes the atlas to fit, up to MAX_MAP_BUILDINGS per side, with no
		// padding, leaving the atlas readable. The returned rectangles are in 0 to 1 UV space, in
		// the order of the input array.
		Rect[] rect = m_lodRgbAtlas.PackTextures(rgbTextures.ToArray(), 0, MAX_MAP_BUILDINGS, false);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.PauseLoading();
		yield return 0;
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.ContinueLoading();
		m_lodXysAtlas.PackTextures(xysTextures.ToArray(), 0, MAX_MAP_BUILDINGS, false);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.PauseLoading();
		yield return 0;
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.ContinueLoading();
		m_lodAciAtlas.PackTextures(aciTextures.ToArray(), 0, MAX_MAP_BUILDINGS, false);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.PauseLoading();
		yield return 0;
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.ContinueLoading();
		// The loop runs over infos.m_size entries, the same count and order as the packed arrays,
		// so rect[m] belongs to infos.m_buffer[m].
		for (int m = 0; m < infos.m_size; m++)
		{
			try
			{
				// Rendering setup may still fail for one asset; it is logged like the checks above
				// without stopping the rest.
				infos.m_buffer[m].InitMeshData(rect[m], m_lodRgbAtlas, m_lodXysAtlas, m_lodAciAtlas);
			}
			catch (PrefabException ex5)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, ex5.m_prefabInfo.gameObject.name + ": " + ex5.Message + "\n" + ex5.StackTrace, ex5.m_prefabInfo.gameObject);
				LoadingManager instance5 = Singleton<LoadingManager>.instance;
				string text = instance5.m_brokenAssets;
				instance5.m_brokenAssets = text + "\n" + ex5.m_prefabInfo.gameObject.name + ": " + ex5.Message;
			}
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	/// <summary>
	/// Builds an open box, 1 unit wide and deep around the origin and 1 unit tall from y = 0: eight
	/// corners and eight triangles forming the four side walls, with no top or bottom.
	/// </summary>
	private void CreateHighlightMesh()
	{
		int num = 0;
		Vector3[] array = new Vector3[8];
		int[] array2 = new int[24];
		int num2 = 0;
		array[num++] = new Vector3(-0.5f, 0f, -0.5f);
		array[num++] = new Vector3(-0.5f, 0f, 0.5f);
		array[num++] = new Vector3(0.5f, 0f, 0.5f);
		array[num++] = new Vector3(0.5f, 0f, -0.5f);
		array[num++] = new Vector3(-0.5f, 1f, -0.5f);
		array[num++] = new Vector3(-0.5f, 1f, 0.5f);
		array[num++] = new Vector3(0.5f, 1f, 0.5f);
		array[num++] = new Vector3(0.5f, 1f, -0.5f);
		// num is 8 here, so num - 8 through num - 1 are corners 0 to 7: 0 to 3 on the floor ring,
		// 4 to 7 directly above them. Each block of six indices is one wall, for example (0,4,1)
		// and (1,4,5) for the wall between corners 0 and 1.
		array2[num2++] = num - 8;
		array2[num2++] = num - 4;
		array2[num2++] = num - 7;
		array2[num2++] = num - 7;
		array2[num2++] = num - 4;
		array2[num2++] = num - 3;
		array2[num2++] = num - 7;
		array2[num2++] = num - 3;
		array2[num2++] = num - 6;
		array2[num2++] = num - 6;
		array2[num2++] = num - 3;
		array2[num2++] = num - 2;
		array2[num2++] = num - 6;
		array2[num2++] = num - 2;
		array2[num2++] = num - 5;
		array2[num2++] = num - 5;
		array2[num2++] = num - 2;
		array2[num2++] = num - 1;
		array2[num2++] = num - 5;
		array2[num2++] = num - 1;
		array2[num2++] = num - 8;
		array2[num2++] = num - 8;
		array2[num2++] = num - 1;
		array2[num2++] = num - 4;
		m_highlightMesh = new Mesh();
		m_highlightMesh.vertices = array;
		m_highlightMesh.triangles = array2;
		// Bounds are set explicitly instead of coming from the unit vertices, spanning y from 0 to
		// 512 and 128 across.
		m_highlightMesh.bounds = new Bounds(new Vector3(0f, 256f, 0f), new Vector3(128f, 512f, 128f));
	}

	/// <summary>
	/// Builds an open cylinder of radius 0.5 and height 1 from 32 wall segments, with a bottom and
	/// top vertex per segment and no caps.
	/// </summary>
	private void CreateHighlightMeshCircular()
	{
		int num = 32;
		float num2 = (float)Math.PI * 2f / (float)num;
		// 63 serves as a bit mask: with 64 vertices, a power of two, index & 63 wraps 64 to 0 and
		// 65 to 1.
		int num3 = num * 2 - 1;
		int num4 = 0;
		int num5 = 0;
		Vector3[] array = new Vector3[num * 2];
		int[] array2 = new int[num * 6];
		for (int i = 0; i < num; i++)
		{
			float num6 = (float)i * num2;
			float x = Mathf.Cos(num6) * 0.5f;
			float z = Mathf.Sin(num6) * 0.5f;
			array[num4++] = new Vector3(x, 0f, z);
			array[num4++] = new Vector3(x, 1f, z);
			// Each step adds one quad of two triangles between this column and the next. On the
			// last step (i = 31) num4 is 64, so the masks turn 64 and 65 into 0 and 1, closing the
			// ring on the first column.
			array2[num5++] = num4 - 2;
			array2[num5++] = num4 - 1;
			array2[num5++] = (num4 & num3);
			array2[num5++] = (num4 & num3);
			array2[num5++] = num4 - 1;
			array2[num5++] = (num4 + 1 & num3);
		}
		m_highlightMesh2 = new Mesh();
		m_highlightMesh2.vertices = array;
		m_highlightMesh2.triangles = array2;
		m_highlightMesh2.bounds = new Bounds(new Vector3(0f, 256f, 0f), new Vector3(128f, 512f, 128f));
	}

	/// <summary>
	/// Returns with no properties or in the asset editor. While loading, no per-building sounds are
	/// queued, but existing players are still updated.
	/// </summary>
	protected override void PlayAudioImpl(AudioManager.ListenerInfo listenerInfo)
	{
		if (!(m_properties != null) || Singleton<ToolManager>.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.AssetEditor))
		{
			return;
		}
		if (!Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			// Covers the cells within 300 units of the listener on each axis, clamped to 0 to 269.
			// For x = 0: (0 - 300) / 64 + 135 = 130.3 gives column 130, and (0 + 300) / 64 + 135 =
			// 139.7 gives 139, so ten columns.
			int num = Mathf.Max((int)((listenerInfo.m_position.x - 300f) / 64f + 135f), 0);
			int num2 = Mathf.Max((int)((listenerInfo.m_position.z - 300f) / 64f + 135f), 0);
			int num3 = Mathf.Min((int)((listenerInfo.m_position.x + 300f) / 64f + 135f), 269);
			int num4 = Mathf.Min((int)((listenerInfo.m_position.z + 300f) / 64f + 135f), 269);
			for (int i = num2; i <= num4; i++)
			{
				for (int j = num; j <= num3; j++)
				{
					int num5 = i * 270 + j;
					ushort num6 = m_buildingGrid[num5];
					int num7 = 0;
					// Walks the cell's building list; 0 ends the chain.
					while (num6 != 0)
					{
						m_buildings.m_buffer[num6].PlayAudio(listenerInfo, num6);
						num6 = m_buildings.m_buffer[num6].m_nextGridBuilding;
						// The count cap stops a corrupted, looping chain from hanging the audio
						// update; the error is logged and the cell is left.
						if (++num7 >= 49152)
						{
							CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
							break;
						}
					}
				}
			}
		}
		AudioManager instance = Singleton<AudioManager>.instance;
		// All players get volume 0 when audio is muted, otherwise the master volume.
		m_audioGroup.UpdatePlayers(listenerInfo, instance.MuteAll ? 0f : instance.MasterVolume);
	}

	/// <summary>
	/// Fills the two output arrays with the weighted share of nearby active building area per
	/// service and sub-service, each clamped to 0 to 1. The arrays are indexed by the service and
	/// sub-service values, so they must be long enough for those values.
	/// </summary>
	public void CalculateServiceProximity(Vector3 position, float radius, float[] serviceProximity, float[] subServiceProximity)
	{
		// The cell range uses the unsquared radius, so it has to be computed before radius is
		// squared below.
		int num = Mathf.Max((int)((position.x - radius) / 64f + 135f), 0);
		int num2 = Mathf.Max((int)((position.z - radius) / 64f + 135f), 0);
		int num3 = Mathf.Min((int)((position.x + radius) / 64f + 135f), 269);
		int num4 = Mathf.Min((int)((position.z + radius) / 64f + 135f), 269);
		radius *= radius;
		float num5 = 0f;
		// Every output slot is zeroed first, so when no cell center lies within the radius the
		// result is all zeros.
		for (int i = 0; i < serviceProximity.Length; i++)
		{
			serviceProximity[i] = 0f;
		}
		for (int j = 0; j < subServiceProximity.Length; j++)
		{
			subServiceProximity[j] = 0f;
		}
		for (int k = num2; k <= num4; k++)
		{
			// Squared distance from the query point to the cell center, which is (k - 135 + 0.5) *
			// 64 in world units.
			float num6 = ((float)k - 135f + 0.5f) * 64f - position.z;
			num6 *= num6;
			for (int l = num; l <= num3; l++)
			{
				float num7 = ((float)l - 135f + 0.5f) * 64f - position.x;
				num7 *= num7;
				if (num6 + num7 < radius)
				{
					// Weight falls linearly with squared distance: 1 at the center of the query, 0
					// at the radius. A cell at half the radius gets 1 - 0.25 = 0.75.
					float num8 = 1f - (num6 + num7) / radius;
					int num9 = k * 270 + l;
					ushort num10 = m_buildingGrid[num9];
					int num11 = 0;
					while (num10 != 0)
					{
						// Only buildings with the Active flag add to the sums, but every building
						// in the chain is still walked.
						if ((m_buildings.m_buffer[(int)num10].m_flags & Building.Flags.Active) != Building.Flags.None)
						{
							BuildingInfo info = m_buildings.m_buffer[(int)num10].Info;
							int width = m_buildings.m_buffer[(int)num10].Width;
							int length = m_buildings.m_buffer[(int)num10].Length;
							// Contribution is the footprint width times length times 64, scaled by
							// the cell's weight.
							float num12 = (float)(width * length) * 64f * num8;
							serviceProximity[(int)info.m_class.m_service] += num12;
							subServiceProximity[(int)info.m_class.m_subService] += num12;
						}
						num10 = m_buildings.m_buffer[(int)num10].m_nextGridBuilding;
						if (++num11 >= 49152)
						{
							CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
							break;
						}
					}
					// The denominator adds 4096, one full 64 by 64 cell, per in-range cell, so it
					// grows with the covered area whether or not the cell has buildings.
					num5 += 4096f * num8;
				}
			}
		}
		// When nothing was in range, the division is skipped and the zeros remain.
		if (num5 != 0f)
		{
			for (int m = 0; m < serviceProximity.Length; m++)
			{
				// Share of weighted cell area, doubled and clamped. With one in-range cell of
				// weight 1 holding a single 2 by 2 building: 4 * 64 = 256, then 256 / 4096 * 2 =
				// 0.125.
				serviceProximity[m] = Mathf.Clamp01(serviceProximity[m] / num5 * 2f);
			}
			for (int n = 0; n < subServiceProximity.Length; n++)
			{
				subServiceProximity[n] = Mathf.Clamp01(subServiceProximity[n] / num5 * 2f);
			}
		}
	}
}
