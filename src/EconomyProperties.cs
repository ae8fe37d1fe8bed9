using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// The economy's settings: the banks and their loans, and the bailouts. The component also runs in
// the editor, so Awake and OnDestroy hand it to the EconomyManager only while the game is playing.
[ExecuteInEditMode]
public class EconomyProperties : MonoBehaviour
{
	public EconomyManager.Bank[] m_banks;

	// Money in cents.
	public int m_bailoutAmount = 1000000;

	// A bailout is offered when the money falls to this (cents).
	public long m_bailoutLimit;

	public int m_maxBailoutCount = 3;

	public int m_bailoutRepeatWeeks = 4;

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("EconomyProperties");
		Singleton<EconomyManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("EconomyProperties");
			Singleton<EconomyManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
