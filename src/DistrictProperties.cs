/*
 * Holds the name, edge, area and shadow colors, the material, font, shaders, icon atlas and
 * level-up effects used for district, park and industry areas. While the game is playing, it also
 * registers itself with the DistrictManager. Awake caches the sibling DistrictParkProperties and
 * queues InitializeProperties as a loading action, which hands this object to the manager;
 * OnDestroy hands it back through DestroyProperties.
 */
using ColossalFramework;
using System.Collections;
using UnityEngine;

/// <summary>
/// Awake and OnDestroy also run in the editor, so both check Application.isPlaying and touch the
/// managers only in play mode.
/// </summary>
[ExecuteInEditMode]
public class DistrictProperties : MonoBehaviour
{
	private void Awake()
	{
		m_parkProperties = GetComponent<DistrictParkProperties>();
		if (Application.isPlaying)
		{
			// The coroutine runs later from the loading queue, so m_parkProperties is already set
			// when the manager receives this object.
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("DistrictProperties");
		Singleton<DistrictManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("DistrictProperties");
			Singleton<DistrictManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}

	public Color m_districtNameColor = new Color(1f, 1f, 1f, 1f);

	/// <summary>
	/// Each color has an Info counterpart, often inverted: white names with a black shadow become
	/// black names with a white shadow.
	/// </summary>
	public Color m_districtNameColorInfo = new Color(0f, 0f, 0f, 1f);

	public Color m_districtEdgeColor = new Color(0.9f, 0.95f, 1f, 0.35f);

	public Color m_districtEdgeColorInfo = new Color(0f, 0.25f, 0.3f, 0.75f);

	public Color m_districtAreaColor = new Color(0.05f, 0.75f, 1f, 0.05f);

	public Color m_districtAreaColorInfo = new Color(0.2f, 0.45f, 0.55f, 0.5f);

	public Color m_parkNameColor = new Color(0.5f, 1f, 0.5f, 1f);

	public Color m_parkNameColorInfo = new Color(0.5f, 1f, 0.5f, 1f);

	public Color m_parkEdgeColor = new Color(0.9f, 1f, 0.95f, 0.35f);

	public Color m_parkEdgeColorInfo = new Color(0f, 0.3f, 0.25f, 0.75f);

	public Color m_parkAreaColor = new Color(0.05f, 1f, 0.75f, 0.05f);

	public Color m_parkAreaColorInfo = new Color(0.2f, 0.55f, 0.45f, 0.5f);

	public Color m_industryNameColor = new Color(0.9f, 0.7f, 0.3f, 1f);

	public Color m_industryNameColorInfo = new Color(0.15f, 0.1f, 0f, 1f);

	public Color m_nameShadowColor = new Color(0f, 0f, 0f, 1f);

	public Color m_nameShadowColorInfo = new Color(1f, 1f, 1f, 1f);

	public Material m_areaMaterial;

	public ColossalFramework.UI.UIFont m_areaNameFont;

	public Shader m_areaNameShader;

	public Shader m_areaIconShader;

	public ColossalFramework.UI.UITextureAtlas m_areaIconAtlas;

	public EffectInfo m_parkLevelupEffect;

	public EffectInfo m_industryLevelupEffect;

	/// <summary>
	/// This is not saved with the component; Awake fills it from the same GameObject, and it is
	/// null if no DistrictParkProperties is attached.
	/// </summary>
	[System.NonSerialized]
	public DistrictParkProperties m_parkProperties;
}
