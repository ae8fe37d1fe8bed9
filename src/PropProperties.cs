using System.Collections.Generic;
using UnityEngine;

public class PropProperties : MonoBehaviour {
    public EffectInfo m_placementEffect;
    public EffectInfo m_bulldozeEffect;

    /// <summary>
    /// event called by UnityEngine on script component instance load 
    /// </summary>
    void Awake() {
        if (Application.isPlaying) {
            // Initialization is queued on the loading manager instead of run in Awake, and only in
            // play mode, so the editor never registers these properties with PropManager.
            LoadingManager.instance.QueueLoadingAction(this.InitializeProperties());
        }
    }

    /// <summary>
    /// initialize PropProperties singleton instance
    /// </summary>
    private System.Collections.IEnumerator InitializeProperties() {
        LoadingManager.instance.m_loadingProfilerMain.BeginLoading("PropProperties");
        // Registers this component's effects with PropManager so DispatchPlacementEffect can read
        // m_placementEffect and m_bulldozeEffect.
        PropManager.instance.InitializeProperties(this);
        LoadingManager.instance.m_loadingProfilerMain.EndLoading();
        yield return 0;
        yield break;
    }

    /// <summary>
    /// destroy PropProperties singleton instance
    /// </summary>
    void OnDestroy() {
        if (Application.isPlaying) {
            LoadingManager.instance.m_loadingProfilerMain.BeginLoading("PropProperties");
            // Mirrors the registration in InitializeProperties; only in play mode, matching Awake.
            PropManager.instance.DestroyProperties(this);
            LoadingManager.instance.m_loadingProfilerMain.EndLoading();
        }
    }
}
