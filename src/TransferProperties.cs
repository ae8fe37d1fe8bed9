/*
 * Hands this component to the transfer manager during game loading and withdraws it when
 * destroyed, each step wrapped in profiler begin/end calls; in edit mode it does neither.
 */
using System.Collections;
using UnityEngine;
using ColossalFramework;

[ExecuteInEditMode]
public class TransferProperties : MonoBehaviour
{
	public Color[] m_resourceColors;
    
    private void Awake()
    {
        if (Application.isPlaying)
        {
            // Queued rather than called, so registration runs when the loading manager advances
            // the coroutine.
            LoadingManager.instance.QueueLoadingAction(this.InitializeProperties());
        }
    }
    
    private IEnumerator InitializeProperties()
    {
        LoadingManager.instance.m_loadingProfilerMain.BeginLoading("TransferProperties");
        TransferManager.instance.InitializeProperties(this);
        LoadingManager.instance.m_loadingProfilerMain.EndLoading();
        // All work happens before this single yield.
        yield return 0;
    }
    
    private void OnDestroy()
    {
        if (Application.isPlaying)
        {
            LoadingManager.instance.m_loadingProfilerMain.BeginLoading("TransferProperties");
            TransferManager.instance.DestroyProperties(this);
            LoadingManager.instance.m_loadingProfilerMain.EndLoading();
        }
    }
}
