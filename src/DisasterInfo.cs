/*
 * Holds the settings for one disaster prefab: placement style, marker mesh and colour, cooldown,
 * spawn probability, icon, and the radio broadcasts for warnings and active disasters.
 * InitializePrefab binds the DisasterAI component on the same object, and GetAI returns null until
 * that has run. DestroyPrefab releases the AI. Titles use the base info's object name when one is
 * set.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class DisasterInfo : PrefabInfo
{
    public MilestoneInfo m_UnlockMilestone;

    public ItemClass.Placement m_placementStyle;

    public Mesh m_markerMesh;

    public Color m_markerColor = new Color(1f, 0f, 0.5f, 0.25f);

    public int m_cooldownFrames = 256;

    public int m_randomProbability;

    public UITextureAtlas m_IconAtlas;

    [UISprite("m_IconAtlas")]
    public string m_Icon;

    public DisasterInfo m_baseInfo;

    public RadioContentInfo m_warningBroadcast;

    public RadioContentInfo m_activeBroadcast;

    /// <summary>
    /// NonSerialized fields are filled at runtime and are not saved with the prefab.
    /// </summary>
    [NonSerialized]
    public DisasterAI m_disasterAI;

    [NonSerialized]
    public uint m_lastSpawnFrame;

    [NonSerialized]
    public DisasterTypeGuide m_disasterWarningGuide;

    [NonSerialized]
    public int m_finalRandomProbability;

    public override void InitializePrefab()
    {
        base.InitializePrefab();
        // This guard stops repeat calls from binding or initializing the AI a second time.
        if ((UnityEngine.Object)this.m_disasterAI == (UnityEngine.Object)null)
        {
            this.m_disasterAI = base.GetComponent<DisasterAI>();
            this.m_disasterAI.m_info = this;
            this.m_disasterAI.InitializeAI();
        }
    }

    public override void DestroyPrefab()
    {
        if ((UnityEngine.Object)this.m_disasterAI != (UnityEngine.Object)null)
        {
            this.m_disasterAI.ReleaseAI();
            // Clearing the reference lets a later InitializePrefab bind and initialize the AI
            // again.
            this.m_disasterAI = (DisasterAI)null;
        }
        base.DestroyPrefab();
    }

    public override string GetLocalizedTitle()
    {
        DisasterInfo baseInfo = this.m_baseInfo;
        // A variant with m_baseInfo shows its base's title, but GetLocalizedDescription always
        // uses this object's own name.
        return (UnityEngine.Object)baseInfo != (UnityEngine.Object)null
            ? Locale.Get("DISASTER_TITLE", ((UnityEngine.Object)baseInfo.gameObject).name)
            : Locale.Get("DISASTER_TITLE", ((UnityEngine.Object)this.gameObject).name);
    }

    public override GeneratedString GetGeneratedTitle()
    {
        DisasterInfo baseInfo = this.m_baseInfo;
        return (UnityEngine.Object)baseInfo != (UnityEngine.Object)null
            ? (GeneratedString)new GeneratedString.Locale("DISASTER_TITLE", ((UnityEngine.Object)baseInfo.gameObject).name)
            : (GeneratedString)new GeneratedString.Locale("DISASTER_TITLE", ((UnityEngine.Object)this.gameObject).name);
    }

    public override string GetLocalizedDescription()
    {
        return Locale.Get("DISASTER_DESC", ((UnityEngine.Object)this.gameObject).name);
    }

    public void CheckUnlocking()
    {
        MilestoneInfo unlockMilestone = this.m_UnlockMilestone;
        // With no milestone set, there is nothing to check.
        if ((object)unlockMilestone != null)
        {
            Singleton<UnlockManager>.instance.CheckMilestone(unlockMilestone, false, false);
        }
    }

    public override PrefabAI GetAI()
    {
        return (PrefabAI)this.m_disasterAI;
    }
}
