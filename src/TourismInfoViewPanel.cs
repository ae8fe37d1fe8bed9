/*
 * Drives the tourism info view panel: a tourist total, a three-slice chart of tourist wealth
 * groups, and an attractiveness meter. Start wires the tab strip to InfoManager's sub-mode and
 * caches the label, chart and slider. UpdatePanel sets up three gradient materials once, after
 * loading has finished. On every call it then syncs the selected tab and recomputes the figures
 * from district buffer entry 0 and from ImmaterialResourceManager.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class TourismInfoViewPanel : InfoViewPanel
{
	protected override void Start()
	{
		base.Start();
		// A tab change keeps InfoManager's pending NextMode and makes the chosen index the
		// sub-mode. OverrideInfoMode is raised only when the index differs from the pending
		// sub-mode.
		this.m_Tabstrip.eventSelectedIndexChanged += delegate(UIComponent sender, int id)
		{
			if (Singleton<InfoManager>.exists)
			{
				if ((int)Singleton<InfoManager>.instance.NextSubMode != id)
				{
					ToolBase.OverrideInfoMode = true;
				}
				Singleton<InfoManager>.instance.SetCurrentMode(Singleton<InfoManager>.instance.NextMode, (InfoManager.SubInfoMode)id);
			}
		};
		this.m_TouristsTotal = base.Find<UILabel>("TouristsTotal");
		this.m_TouristWealthChart = base.Find<UIRadialChart>("TouristWealthChart");
		this.m_attractivitySlider = base.Find<UISlider>("AttractivenessMeter");
		this.m_attractivityLabel = base.Find<UILabel>("AttractivenessValue");
	}
	protected override void UpdatePanel()
	{
		// Setup waits until loading is complete and InfoManager exists. Until then it is retried
		// on each update, and m_initialized stops it from running again afterwards.
		if (!this.m_initialized && Singleton<LoadingManager>.exists && Singleton<LoadingManager>.instance.m_loadingComplete && Singleton<InfoManager>.exists)
		{
			UITextureSprite sprite = base.Find<UITextureSprite>("TourismGradient");
			sprite.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
			sprite.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[34].m_activeColorB);
			sprite.renderMaterial.SetColor("_ColorC", Singleton<InfoManager>.instance.m_properties.m_modeProperties[34].m_targetColor);
			sprite.renderMaterial.SetFloat("_Step", 0.02f);
			sprite.renderMaterial.SetFloat("_Scalar", 1.1f);
			sprite.renderMaterial.SetFloat("_Offset", 0f);
			UITextureSprite sprite2 = base.Find<UITextureSprite>("AttractivenessGradient");
			sprite2.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
			sprite2.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[34].m_negativeColor);
			sprite2.renderMaterial.SetColor("_ColorC", Singleton<InfoManager>.instance.m_properties.m_modeProperties[34].m_activeColor);
			sprite2.renderMaterial.SetFloat("_Step", 0.02f);
			sprite2.renderMaterial.SetFloat("_Scalar", 1.1f);
			sprite2.renderMaterial.SetFloat("_Offset", 0f);
			UITextureSprite sprite3 = base.Find<UITextureSprite>("CityAttractivenessGradient");
			// The city gradient gets only its A and B colours, taken from mode properties entry 32
			// rather than 34, and no step, scalar or offset.
			sprite3.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[32].m_targetColor);
			sprite3.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[32].m_negativeColor);
			this.m_initialized = true;
		}
		if (Singleton<InfoManager>.exists)
		{
			this.m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
		}
		DistrictManager instance = Singleton<DistrictManager>.instance;
		// The three wealth groups' average counts are cast to int and summed into num4, which
		// feeds both the total label and the chart.
		int num = (int)instance.m_districts.m_buffer[0].m_tourist1Data.m_averageCount;
		int num2 = (int)instance.m_districts.m_buffer[0].m_tourist2Data.m_averageCount;
		int num3 = (int)instance.m_districts.m_buffer[0].m_tourist3Data.m_averageCount;
		int num4 = num + num2 + num3;
		this.m_TouristsTotal.text = StringUtils.SafeFormat(Locale.Get(this.m_TouristsTotal.localeID), num4);
		// Each slice is its share of the total, rounded up, so the slices can add up to more than
		// 100. For example, counts 1, 1, 1 give 34 each, 102 in all.
		this.m_TouristWealthChart.SetValues(new int[]
		{
			TourismInfoViewPanel.GetValue(num, num4),
			TourismInfoViewPanel.GetValue(num2, num4),
			TourismInfoViewPanel.GetValue(num3, num4)
		});
		if (Singleton<ImmaterialResourceManager>.exists)
		{
			int num5;
			// Global attractiveness and total land value are added into one raw score before
			// scaling.
			Singleton<ImmaterialResourceManager>.instance.CheckGlobalResource(ImmaterialResourceManager.Resource.Attractiveness, out num5);
			int num6;
			Singleton<ImmaterialResourceManager>.instance.CheckTotalResource(ImmaterialResourceManager.Resource.LandValue, out num6);
			num5 += num6;
			// Maps the raw score n to 100·n/(n+200) with integer division. For example, n=200
			// gives 20000/400 = 50, n=600 gives 75, and the result stays below 100. For a negative
			// sum the Max keeps the divisor at 200 or more.
			num5 = 100 * num5 / Mathf.Max(num5 + 200, 200);
			this.m_attractivitySlider.value = (float)num5;
			this.m_attractivityLabel.text = LocaleFormatter.FormatPercentage(num5);
		}
	}
	/// <summary>
	/// Returns value as a percentage of total, rounded up with CeilToInt. For example, 1 of 3 gives
	/// 33.33, which becomes 34.
	/// </summary>
	private static int GetValue(int value, int total)
	{
		float num = (float)value / (float)total;
		return Mathf.CeilToInt(num * 100f);
	}
	private bool m_initialized;
	private UILabel m_TouristsTotal;
	private UIRadialChart m_TouristWealthChart;
	private UISlider m_attractivitySlider;
	private UILabel m_attractivityLabel;
}
