/*
 * Holds the inspector-set materials, arrow texture, unlock message and the area, connection and
 * resource prices, and registers itself with GameAreaManager as the source of these settings. In
 * play mode, Awake queues a one-step loading coroutine that hands this object to the manager
 * between profiler begin and end calls, and OnDestroy withdraws it the same way but at once; in
 * edit mode neither happens.
 */
using ColossalFramework;
using System.Collections;
using UnityEngine;

[ExecuteInEditMode]
public class GameAreaProperties : MonoBehaviour
{
	public Material m_borderMaterial;

	public Material m_areaMaterial;

	public Material m_decorationMaterial;

	public Texture2D m_directionArrow;

	public MessageInfo m_unlockMessage;

	public int[] m_baseAreaPrices;

	public int m_roadConnectionPrice;

	public int m_trainConnectionPrice;

	public int m_shipConnectionPrice;

	public int m_planeConnectionPrice;

	public int m_forestResourcePrice;

	public int m_fertilityResourcePrice;

	public int m_oreResourcePrice;

	public int m_oilResourcePrice;

	public int m_waterAreaPrice;

	public int m_buildableAreaPrice;

	private void Awake()
	{
		if (Application.isPlaying)
		{
			LoadingManager.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		LoadingManager.instance.m_loadingProfilerMain.BeginLoading("GameAreaProperties");
		Singleton<GameAreaManager>.instance.InitializeProperties(this);
		LoadingManager.instance.m_loadingProfilerMain.EndLoading();
		// The single yield makes this an iterator the loading queue can run; registration has
		// already finished before it.
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			LoadingManager.instance.m_loadingProfilerMain.BeginLoading("GameAreaProperties");
			Singleton<GameAreaManager>.instance.DestroyProperties(this);
			LoadingManager.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
