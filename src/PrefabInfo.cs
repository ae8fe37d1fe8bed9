using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

// The base of every prefab: its place in PrefabCollection (index and render layer), its thumbnail
// and UI category, and the virtual hooks that the prefab kinds fill in. The defaults here describe
// a prefab with no class, no AI, no cost and no decoration area.
public class PrefabInfo : MonoBehaviour
{
	public UITextureAtlas m_Atlas;

	public string m_Thumbnail;

	public UITextureAtlas m_InfoTooltipAtlas;

	public string m_InfoTooltipThumbnail;

	[UICategory]
	public string m_UICategory = "Default";

	[UIEditorCategory]
	public string m_editorCategory = "Default";

	[UIMapEditorCategory]
	public string m_mapEditorCategory = "Default";

	public int m_UIPriority;

	public SteamHelper.DLC_BitMask m_dlcRequired;

	public bool m_isCustomContent;

	// Set by PrefabCollection: the prefab's index in its collection (-1 while not in one) and the
	// render layer of its kind.
	[NonSerialized]
	public int m_prefabDataIndex = -1;

	[NonSerialized]
	public int m_prefabDataLayer;

	[NonSerialized]
	public bool m_prefabInitialized;

	public string category
	{
		get
		{
			return m_UICategory;
		}
	}

	public string editorCategory
	{
		get
		{
			return m_editorCategory;
		}
	}

	public string mapEditorCategory
	{
		get
		{
			return m_mapEditorCategory;
		}
	}

	public virtual void InitializePrefab()
	{
	}

	public virtual void DestroyPrefab()
	{
	}

	public virtual void RefreshLevelOfDetail()
	{
	}

	public virtual void CheckReferences()
	{
	}

	// Called in the asset editor so that edits change copies of shared assets.
	public virtual void EditorInstantiateProperties()
	{
	}

	// Gives each filter its own copy of its mesh.
	protected void EditorInstantiateMeshFilterProperties(MeshFilter[] filters)
	{
		if (filters == null)
		{
			return;
		}
		for (int i = 0; i < filters.Length; i++)
		{
			if (filters[i] != null && filters[i].sharedMesh != null)
			{
				filters[i].sharedMesh = UnityEngine.Object.Instantiate<Mesh>(filters[i].sharedMesh);
			}
		}
	}

	// Gives each renderer its own copies of its materials.
	protected void EditorInstantiateRendererProperties(Renderer[] renderers)
	{
		if (renderers == null)
		{
			return;
		}
		for (int i = 0; i < renderers.Length; i++)
		{
			if (renderers[i] == null)
			{
				continue;
			}
			Material[] materials = renderers[i].sharedMaterials;
			if (materials == null)
			{
				continue;
			}
			Material[] copies = new Material[materials.Length];
			for (int j = 0; j < materials.Length; j++)
			{
				copies[j] = materials[j] != null ? UnityEngine.Object.Instantiate<Material>(materials[j]) : null;
			}
			renderers[i].sharedMaterials = copies;
		}
	}

	public virtual PrefabAI GetAI()
	{
		return null;
	}

	public virtual ItemClass.Service GetService()
	{
		return ItemClass.Service.None;
	}

	public virtual ItemClass.SubService GetSubService()
	{
		return ItemClass.SubService.None;
	}

	public virtual ItemClass.Level GetClassLevel()
	{
		return ItemClass.Level.None;
	}

	public virtual int GetConstructionCost()
	{
		return 0;
	}

	public virtual int GetMaintenanceCost()
	{
		return 0;
	}

	public virtual bool CanBeBuilt()
	{
		return true;
	}

	public virtual MilestoneInfo GetUnlockMilestone()
	{
		return null;
	}

	public virtual string GetLocalizedTitle()
	{
		return base.gameObject.name;
	}

	public virtual GeneratedString GetGeneratedTitle()
	{
		return new GeneratedString.String(GetLocalizedTitle());
	}

	// The title without a missing-key marker: the object name split at capitals when the locale has
	// no entry.
	public virtual string GetUncheckedLocalizedTitle()
	{
		return base.gameObject.name.SplitUppercase();
	}

	public virtual string GetLocalizedDescription()
	{
		return string.Empty;
	}

	public virtual string GetLocalizedDescriptionShort()
	{
		return GetLocalizedDescription();
	}

	public virtual string GetLocalizedTooltip()
	{
		return TooltipHelper.Format(LocaleFormatter.Title, GetLocalizedTitle(), LocaleFormatter.Text, GetLocalizedDescription());
	}

	// Asset editor: the prefab drawn at the editing origin, and its mesh for picking.
	public virtual void RenderMesh(RenderManager.CameraInfo cameraInfo)
	{
	}

	public virtual void ReadMesh(out Vector3[] vertices, out int[] triangles)
	{
		MeshFilter filter = GetComponent<MeshFilter>();
		Mesh mesh = (filter != null) ? filter.sharedMesh : null;
		if (mesh != null)
		{
			vertices = mesh.vertices;
			triangles = mesh.triangles;
		}
		else
		{
			vertices = null;
			triangles = null;
		}
	}

	public virtual void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
	}

	// Asset editor: the decorations (paths, props, surfaces) placed around the prefab.
	public virtual void LoadDecorations()
	{
	}

	public virtual void SaveDecorations()
	{
	}

	// The decoration area in 8 m cells, and its offset along z in metres.
	public virtual void GetDecorationArea(out int width, out int length, out float offset)
	{
		width = 0;
		length = 0;
		offset = 0f;
	}

	public virtual void EnsureCellSurface()
	{
	}

	public virtual void SetCellSurface(int index, TerrainModify.Surface surface)
	{
	}

	public virtual int GetWidth()
	{
		return 0;
	}

	public virtual int GetLength()
	{
		return 0;
	}

	public virtual void SetWidth(int width)
	{
	}

	public virtual void SetLength(int length)
	{
	}

	public virtual void GetWidthRange(out int minWidth, out int maxWidth)
	{
		minWidth = GetWidth();
		maxWidth = minWidth;
	}

	public virtual void GetLengthRange(out int minLength, out int maxLength)
	{
		minLength = GetLength();
		maxLength = minLength;
	}
}
