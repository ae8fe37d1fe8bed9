/*
 * Hands the tree shader and the placement, bulldoze and fire effects to TreeManager. At runtime
 * Awake queues registration on the loading queue and OnDestroy unregisters; both run inside a
 * loading-profiler section.
 */
using System.Collections;
using ColossalFramework;
using UnityEngine;

[ExecuteInEditMode()]
public class TreeProperties : MonoBehaviour
{
	public Shader m_renderShader;

	public EffectInfo m_placementEffect;

	public EffectInfo m_bulldozeEffect;

	public EffectInfo m_fireEffect;

	private void Awake()
	{
		// The component also runs in edit mode, and those instances skip registration.
		if (Application.isPlaying)
		{
			LoadingManager instance = Singleton<LoadingManager>.instance;
			instance.QueueLoadingAction(this.InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		LoadingManager loadingManager = Singleton<LoadingManager>.instance;
		loadingManager.m_loadingProfilerMain.BeginLoading("TreeProperties");
		TreeManager instance = Singleton<TreeManager>.instance;
		instance.InitializeProperties(this);
		loadingManager.m_loadingProfilerMain.EndLoading();
		yield return (object)0;
	}

	private void OnDestroy()
	{
		// Mirrors Awake, but runs at once instead of through the loading queue.
		if (Application.isPlaying)
		{
			LoadingManager instance = Singleton<LoadingManager>.instance;
			instance.m_loadingProfilerMain.BeginLoading("TreeProperties");
			TreeManager instance2 = Singleton<TreeManager>.instance;
			instance2.DestroyProperties(this);
			instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
