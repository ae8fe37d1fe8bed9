/*
 * Lists the unlocked and used amounts of oil, ore, forest and fertile land as localized label
 * text. Start caches the Amount and Used labels inside each named entry panel. On the first
 * UpdatePanel after loading completes, each legend icon and entry sprite is tinted from the
 * natural resource manager's colour table. Every call then asks that manager for unlocked and used
 * totals, rescales the forest and fertile land figures, and writes all eight labels.
 */
using System;
using UnityEngine;
using System.Timers;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;

public class NaturalResourcesInfoViewPanel : InfoViewPanel
{
    private UILabel m_OilAmount;
    private UILabel m_OilUsed;

    private UILabel m_OreAmount;
    private UILabel m_OreUsed;

    private UILabel m_ForestAmount;
    private UILabel m_ForestUsed;

    private UILabel m_FertileLandAmount;
    private UILabel m_FertileLandUsed;

    /// <summary>
    /// Guards the one-time tinting in UpdatePanel and is never reset.
    /// </summary>
    private bool m_initialized;

    public NaturalResourcesInfoViewPanel() : base()
    {
    }

    protected override void Start()
    {
        base.Start();

        UIPanel entryOil = Find<UIPanel>("EntryOil");
        m_OilAmount = entryOil.Find<UILabel>("Amount");
        m_OilUsed = entryOil.Find<UILabel>("Used");

        UIPanel entryOre = Find<UIPanel>("EntryOre");
        m_OreAmount = entryOre.Find<UILabel>("Amount");
        m_OreUsed = entryOre.Find<UILabel>("Used");

        UIPanel entryForest = Find<UIPanel>("EntryForest");
        m_ForestAmount = entryForest.Find<UILabel>("Amount");
        m_ForestUsed = entryForest.Find<UILabel>("Used");

        UIPanel entryFertileLand = Find<UIPanel>("EntryFertileLand");
        m_FertileLandAmount = entryFertileLand.Find<UILabel>("Amount");
        m_FertileLandUsed = entryFertileLand.Find<UILabel>("Used");
    }

    /// <summary>
    /// Tints the entry's child sprite named "Sprite" but keeps that sprite's current opacity,
    /// replacing the alpha of the passed colour.
    /// </summary>
    private void SetSpriteColor(UIComponent entry, Color col)
    {
        UISlicedSprite sprite = entry.Find<UISlicedSprite>("Sprite");
        col.a = sprite.opacity;
        sprite.color = col;
    }

    protected override void UpdatePanel()
    {
        if (!m_initialized)
        {
            // Returns until loading has completed, so the labels stay untouched before that.
            if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_loadingComplete)
                return;

            if (Singleton<LoadingManager>.exists && Singleton<LoadingManager>.instance.m_loadingComplete)
            {
                UIPanel entryOil = Find<UIPanel>("EntryOil");
                UIPanel entryOre = Find<UIPanel>("EntryOre");
                UIPanel entryForest = Find<UIPanel>("EntryForest");
                UIPanel entryFertileLand = Find<UIPanel>("EntryFertileLand");

                UISprite iconOil = Find<UISprite>("OilColor");
                UISprite iconOre = Find<UISprite>("OreColor");
                UISprite iconForest = Find<UISprite>("ForestColor");
                UISprite iconFertileLand = Find<UISprite>("FertileLandColor");

                if (Singleton<NaturalResourceManager>.exists)
                {
                    // The colour table is read at fixed positions 2, 0, 4 and 3. Each icon colour
                    // is then passed on to its entry sprite below, so the icons must be set first.
                    iconOil.color = Singleton<NaturalResourceManager>.instance.m_properties.m_resourceColors[2];
                    iconOre.color = Singleton<NaturalResourceManager>.instance.m_properties.m_resourceColors[0];
                    iconForest.color = Singleton<NaturalResourceManager>.instance.m_properties.m_resourceColors[4];
                    iconFertileLand.color = Singleton<NaturalResourceManager>.instance.m_properties.m_resourceColors[3];

                    SetSpriteColor(entryOil, iconOil.color);
                    SetSpriteColor(entryOre, iconOre.color);
                    SetSpriteColor(entryForest, iconForest.color);
                    SetSpriteColor(entryFertileLand, iconFertileLand.color);
                }
            }

            m_initialized = true;
        }

        uint oilAmount = 0, oreAmount = 0, forestAmount = 0, fertileLandAmount = 0, unlockedAmount = 0;
        // Out values come back in the order ore, oil, forest, fertile land, unlocked. The named
        // locals bind them correctly even though oil is declared first.
        Singleton<NaturalResourceManager>.instance.CalculateUnlockedResources(out oreAmount, out oilAmount, out forestAmount, out fertileLandAmount, out unlockedAmount);

        uint oilUsed = 0, oreUsed = 0, forestUsed = 0, fertileLandUsed = 0;
        Singleton<NaturalResourceManager>.instance.CalculateUsedResources(out oreUsed, out oilUsed, out forestUsed, out fertileLandUsed);

        const float FOREST_FACTOR = 0.1116728f;
        const float LAND_FACTOR = 0.00044669118f;
        const float USED_FACTOR = 0.0039999997f;

        // The forest total is scaled and rounded up, and the used figure is then capped to it, so
        // used never shows more than the total.
        forestAmount = (uint)Mathf.CeilToInt((float)forestAmount * FOREST_FACTOR);
        forestUsed = Math.Min(forestAmount, forestUsed);
        // Fertile land total and used figure get different factors. For example, a used value of
        // 1000 becomes 1000 × 0.0039999997 ≈ 3.9999997, is rounded up to 4, and is then capped to
        // the scaled total.
        fertileLandAmount = (uint)Mathf.CeilToInt((float)fertileLandAmount * LAND_FACTOR);
        fertileLandUsed = (uint)Mathf.CeilToInt((float)fertileLandUsed * USED_FACTOR);
        fertileLandUsed = Math.Min(fertileLandAmount, fertileLandUsed);

        // Oil and ore figures are shown as the manager returned them, without scaling or capping.
        m_OilAmount.text = StringUtils.SafeFormat(Locale.Get("INFO_RES_OILAMOUNT"), oilAmount);
        m_OreAmount.text = StringUtils.SafeFormat(Locale.Get("INFO_RES_OREAMOUNT"), oreAmount);
        m_ForestAmount.text = StringUtils.SafeFormat(Locale.Get("INFO_RES_FORESTAMOUNT"), forestAmount);
        m_FertileLandAmount.text = StringUtils.SafeFormat(Locale.Get("INFO_RES_FERTILELANDAMOUNT"), fertileLandAmount);

        m_OilUsed.text = StringUtils.SafeFormat(Locale.Get("INFO_RES_OILUSED"), oilUsed);
        m_OreUsed.text = StringUtils.SafeFormat(Locale.Get("INFO_RES_OREUSED"), oreUsed);
        m_ForestUsed.text = StringUtils.SafeFormat(Locale.Get("INFO_RES_FORESTUSED"), forestUsed);
        m_FertileLandUsed.text = StringUtils.SafeFormat(Locale.Get("INFO_RES_FERTILELANDUSED"), fertileLandUsed);
    }
}
