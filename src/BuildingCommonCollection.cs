/*
 * Holds the shared construction and collapsed-building sub-prefabs. Awake queues a coroutine that
 * gathers the construction entry, then every low and every high collapsed entry, into m_subInfos.
 * It initializes each one before publishing the collection as BuildingManager's m_common.
 * OnDestroy clears that reference and destroys each gathered entry. FindCollapsedInfo picks the
 * best-fitting entry from a list by area and aspect.
 */
using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

public class BuildingCommonCollection : MonoBehaviour
{
    public BuildingInfoSub m_construction;

    public BuildingInfoSub[] m_collapsedLow;

    public BuildingInfoSub[] m_collapsedHigh;

    /// <summary>
    /// Built at load time rather than serialized; it is null before loading and after destruction.
    /// </summary>
    [NonSerialized]
    public FastList<BuildingInfoSub> m_subInfos;

    private void Awake()
    {
        Singleton<LoadingManager>.instance.QueueLoadingAction(InitializePrefabs(base.gameObject.name, this));
    }

    private void OnDestroy()
    {
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(base.gameObject.name);
        // Cleared first, so m_common stops pointing at a collection whose entries are being
        // destroyed.
        Singleton<BuildingManager>.instance.m_common = null;
        if (m_subInfos != null)
        {
            for (int i = 0; i < m_subInfos.m_size; i++)
            {
                m_subInfos.m_buffer[i].DestroyPrefab();
            }
            m_subInfos = null;
        }
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
    }

    private static IEnumerator InitializePrefabs(string name, BuildingCommonCollection collection)
    {
        collection.m_subInfos = new FastList <BuildingInfoSub>();
        // One slot for construction plus both collapsed arrays, which must be non-null.
        collection.m_subInfos.EnsureCapacity(1 + collection.m_collapsedLow.Length + collection.m_collapsedHigh.Length);
        collection.m_subInfos.Add(collection.m_construction);
        int i;
        for (i = 0; i < collection.m_collapsedLow.Length; i++)
        {
            collection.m_subInfos.Add(collection.m_collapsedLow[i]);
        }
        for (i = 0; i < collection.m_collapsedHigh.Length; i++)
        {
            collection.m_subInfos.Add(collection.m_collapsedHigh[i]);
        }
        for (i = 0; i < collection.m_subInfos.m_size; i++)
        {
            collection.m_subInfos.m_buffer[i].InitializePrefab();
        }
        // Published only after every entry has been initialized.
        Singleton<BuildingManager>.instance.m_common = collection;
        yield return 0;
    }

    /// <summary>
    /// Scores each entry twice, once against the target as given and once with the target's width
    /// and length swapped, and keeps the lowest of each. An empty or null list returns null with
    /// rotations 0.
    /// </summary>
    public static BuildingInfoSub FindCollapsedInfo(float width, float length, out int rotations, BuildingInfoSub[] list)
    {
        float bestScore = 1000000;
        float bestRotatedScore = 1000000;
        BuildingInfoSub bestInfo = null;
        BuildingInfoSub bestRotatedInfo = null;
        if (list != null)
        {
            for (int i = 0; i < list.Length; i++)
            {
                BuildingInfoSub info = list[i];
                Vector3 size = info.m_generatedInfo.m_size;
                float infoArea = Mathf.Max(1, size.x * size.z);
                float targetArea = Mathf.Max(1, width * length);
                // Larger area over smaller, minus one: areas 40 and 50 give 0.25, and equal areas
                // give 0.
                float areaDiff = Mathf.Max(infoArea, targetArea) / Mathf.Min(infoArea, targetArea) - 1;
                // Signed aspect: 40 by 20 gives (40-20)/20 = 1, and 20 by 40 gives -1.
                float infoAspect = (size.x - size.z) / Mathf.Max(1, Mathf.Min(size.x, size.z));
                float targetAspect = (width - length) / Mathf.Max(1, Mathf.Min(width, length));
                float aspectDiff = Mathf.Abs(infoAspect - targetAspect) * 2;
                // Adding flips the target's sign, so a 40 by 20 entry against a 20 by 40 target
                // scores 0 here.
                float rotatedAspectDiff = Mathf.Abs(infoAspect + targetAspect) * 2;
                float score = areaDiff + aspectDiff;
                // Strict less-than keeps the earliest entry on ties.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestInfo = info;
                }
                float rotatedScore = areaDiff + rotatedAspectDiff;
                if (rotatedScore < bestRotatedScore)
                {
                    bestRotatedScore = rotatedScore;
                    bestRotatedInfo = info;
                }
            }
        }
        if (bestInfo == null)
        {
            rotations = 0;
            return null;
        }
        if (bestInfo == bestRotatedInfo)
        {
            rotations = 15;
            return bestInfo;
        }
        // Ties favour the unrotated match.
        if (bestScore <= bestRotatedScore)
        {
            rotations = 5;
            return bestInfo;
        }
        rotations = 10;
        return bestRotatedInfo;
    }
}
