/*
 * Shows one row of the industry overview list for a single park. Refresh(parkIndex) stores the
 * index and fills in the name, type icon, worker count and level progress. The public properties
 * read live from the DistrictManager park buffer and return sentinel values while no park is
 * assigned (index -1). The view button opens the park's world info panel and points the camera at
 * it. Row backgrounds alternate opacity by z-order, based on the color captured in Awake.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class IndustryOverviewListItem : ToolsModifierControl
{
    /// <summary>
    /// -1 means no park has been assigned yet. Each getter that checks for -1 returns its sentinel
    /// in that case.
    /// </summary>
    private int m_lastParkIndex = -1;

    private UISprite m_typeSprite;

    private UILabel m_name;

    private UILabel m_workers;

    private UIButton m_open;

    private IndustryWorldInfoPanel.ProgressBarUpdater m_progressBarUpdater;

    private UIPanel m_levelProgress;

    private UILabel m_noLevelProgress;

    private UIComponent m_Background;

    private Color32 m_BackgroundColor;

    private bool m_mouseIsOver;

    private void Awake()
    {
        // Stripes must be recomputed whenever the row's position in the list changes.
        component.eventZOrderChanged += (_, __) => SetBackgroundColor();
        m_typeSprite = Find<UISprite>("TypeSprite");
        m_name = Find<UILabel>("IndustryName");
        m_workers = Find<UILabel>("Workers");
        m_open = Find<UIButton>("ViewIndustry");
        m_open.eventClick += OnOpenButton;
        m_levelProgress = Find<UIPanel>("LevelProgress");
        m_noLevelProgress = Find<UILabel>("NoLevelProgress");
        m_progressBarUpdater = new IndustryWorldInfoPanel.ProgressBarUpdater(m_levelProgress);
        m_Background = Find("Background");
        // The original color is kept so SetBackgroundColor always starts from it rather than from
        // an already adjusted color.
        m_BackgroundColor = m_Background.color;
        m_mouseIsOver = false;
        component.eventMouseEnter += OnMouseEnter;
        component.eventMouseLeave += OnMouseLeave;
    }

    private void OnOpenButton(UIComponent component, UIMouseEventParameter eventParam)
    {
        if (m_lastParkIndex != -1)
        {
            var position = DistrictManager.instance.m_parks.m_buffer[m_lastParkIndex].m_nameLocation;
            var instance = new InstanceID();
            // The park index is narrowed to a byte here, so it only round-trips for indices below
            // 256.
            instance.Park = (byte)m_lastParkIndex;
            WorldInfoPanel.Show<IndustryWorldInfoPanel>(position, instance);
            cameraController.SetTarget(instance, position, true);
        }
    }

    public void Refresh(int parkIndex)
    {
        m_lastParkIndex = parkIndex;
        DistrictManager instance = Singleton<DistrictManager>.instance;
        m_name.text = parkName;
        m_typeSprite.spriteName = GetParkTypeSpriteName(parkType);
        // Resizes the icon to the sprite's own dimensions so each park type's icon shows at its
        // atlas size.
        if (m_typeSprite.spriteInfo != null)
        {
            m_typeSprite.width = m_typeSprite.spriteInfo.width;
            m_typeSprite.height = m_typeSprite.spriteInfo.height;
        }
        m_typeSprite.tooltip = Locale.Get("PARKSOVERVIEW_TOOLTIP", parkType.ToString());
        // A park without a main gate shows "-" instead of a count.
        m_workers.text = Singleton<DistrictManager>.instance.m_parks.m_buffer[m_lastParkIndex].m_mainGate == 0
            ? "-"
            : workers.ToString();
        if (Singleton<DistrictManager>.instance.m_parks.m_buffer[parkIndex].m_mainGate != 0)
        {
            m_levelProgress.isVisible = true;
            m_noLevelProgress.isVisible = false;
            // Level progress is shown only for parks with a main gate. Otherwise the no-progress
            // label takes its place.
            m_progressBarUpdater.Update(parkIndex);
        }
        else
        {
            m_levelProgress.isVisible = false;
            m_noLevelProgress.isVisible = true;
        }
    }

    public bool hasGate
    {
        get
        {
            // Index 0, like -1, is treated as no park here, while the other getters only check for -1.
            return m_lastParkIndex > 0 && Singleton<DistrictManager>.instance.m_parks.m_buffer[m_lastParkIndex].m_mainGate != 0;
        }
    }

    public string parkName
    {
        get
        {
            if (m_lastParkIndex > -1)
            {
                return Singleton<DistrictManager>.instance.GetParkName(m_lastParkIndex);
            }
            return string.Empty;
        }
    }

    public DistrictPark.ParkType parkType
    {
        get
        {
            if (m_lastParkIndex > -1)
            {
                return Singleton<DistrictManager>.instance.m_parks.m_buffer[m_lastParkIndex].m_parkType;
            }
            return DistrictPark.ParkType.None;
        }
    }

    public uint workers
    {
        get
        {
            if (m_lastParkIndex > -1)
            {
                return Singleton<DistrictManager>.instance.m_parks.m_buffer[m_lastParkIndex].m_mainGate !=
                       0
                    ? Singleton<DistrictManager>.instance.m_parks.m_buffer[m_lastParkIndex].m_finalWorkerCount
                    : 0U;
            }
            // With no park assigned, this returns uint.MaxValue, which is distinct from the 0
            // returned for a park without a main gate.
            return uint.MaxValue;
        }
    }

    public int parkLevel
    {
        get
        {
            if (m_lastParkIndex > -1)
            {
                return (int)Singleton<DistrictManager>.instance.m_parks.m_buffer[m_lastParkIndex].m_parkLevel;
            }
            // -1 marks no park, since real levels come from the park buffer.
            return -1;
        }
    }

    public float progressToNextLevel
    {
        get
        {
            if (m_lastParkIndex > -1)
            {
                return IndustryWorldInfoPanel.ProgressBarUpdater.ProgressToNextLevel(m_lastParkIndex);
            }
            return -1f;
        }
    }

    public static string GetParkTypeSpriteName(DistrictPark.ParkType type)
    {
        switch (type)
        {
            case DistrictPark.ParkType.Forestry:
                return "SubBarIndustryForestry";
            case DistrictPark.ParkType.Farming:
                return "SubBarIndustryFarming";
            case DistrictPark.ParkType.Ore:
                return "SubBarIndustryOre";
            case DistrictPark.ParkType.Oil:
                return "SubBarIndustryOil";
            case DistrictPark.ParkType.Industry:
                return "IconGenericIndustry";
            default:
                // Park types other than the five listed, including None, give an empty sprite
                // name.
                return string.Empty;
        }
    }

    private void OnMouseEnter(UIComponent comp, UIMouseEventParameter param)
    {
    }

    private void OnMouseLeave(UIComponent comp, UIMouseEventParameter param)
    {
    }

    public void SetBackgroundColor()
    {
        var color = m_BackgroundColor;
        // Even z-orders are fully opaque and odd ones have alpha 127, which gives alternating row
        // stripes.
        color.a = (byte)((component.zOrder % 2 == 0) ? 255 : 127);
        if (m_mouseIsOver)
        {
            // Hover brightens each channel by 1.5 (times 3, shifted right 1), clamped to 255. For
            // example, r=100 gives 150, and r=200 gives 300, clamped to 255.
            color.r = (byte)Mathf.Min(255, color.r * 3 >> 1);
            color.g = (byte)Mathf.Min(255, color.g * 3 >> 1);
            color.b = (byte)Mathf.Min(255, color.b * 3 >> 1);
        }
        m_Background.color = color;
    }
}
