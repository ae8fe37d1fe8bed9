/*
 * Shows how buildings in entry 0 of the district buffer are spread over levels, as four radial
 * charts for residential, commercial, office and industrial zones. Start looks up the charts by
 * name. The first UpdatePanel call after loading finishes tints every chart slice and its matching
 * gradient from the zone colours. Every call then refills the charts with level percentages. The
 * m_initialized flag makes the tinting run once, and that pass needs Start to have run first
 * because it uses the chart fields.
 */
using UnityEngine;
using System.Timers;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;

public class LevelsInfoViewPanel : InfoViewPanel
{
	/// <summary>
	/// The residential chart is coloured and filled as five slices and the other three charts as
	/// three, so each chart's slice count must match the array sizes in UpdatePanel.
	/// </summary>
	private UIRadialChart m_ResidentialChart;
	private UIRadialChart m_CommercialChart;
	private UIRadialChart m_OfficesChart;
	private UIRadialChart m_IndustrialChart;

	/// <summary>
	/// Set after the one-time colouring pass has run or been skipped because a manager was absent,
	/// and never cleared.
	/// </summary>
	private bool m_initialized;

	public LevelsInfoViewPanel() : base()
	{
	}

	protected override void Start()
	{
		base.Start();

		m_ResidentialChart = Find<UIRadialChart>("ResidentialChart");
        m_CommercialChart = Find<UIRadialChart>("CommercialChart");
        m_OfficesChart = Find<UIRadialChart>("OfficesChart");
        m_IndustrialChart = Find<UIRadialChart>("IndustrialChart");
    }

    protected override void UpdatePanel()
    {
        if (!m_initialized)
        {
            // While a loading manager exists but has not finished, the method returns before
            // touching any chart, so neither colours nor values are set until loading completes.
            if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_loadingComplete)
                return;

            // If no loading manager exists, this block is skipped but the flag below is still set,
            // so the colouring does not happen in that case.
            if (Singleton<LoadingManager>.exists && Singleton<LoadingManager>.instance.m_loadingComplete)
            {
                UITextureSprite resGradient = Find<UITextureSprite>("ResidentialGradient");
                UITextureSprite comGradient = Find<UITextureSprite>("CommercialGradient");
                UITextureSprite offGradient = Find<UITextureSprite>("OfficesGradient");
                UITextureSprite indGradient = Find<UITextureSprite>("IndustrialGradient");

                // Without both managers the gradients and slices keep whatever colours they
                // already had, and the flag is still set.
                if (Singleton<InfoManager>.exists && Singleton<ZoneManager>.exists)
                {
                    // Residential
                    resGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                    Color resCol1 = Singleton<ZoneManager>.instance.m_properties.m_zoneColors[(int)ItemClass.Zone.ResidentialLow];
                    Color resCol2 = Singleton<ZoneManager>.instance.m_properties.m_zoneColors[(int)ItemClass.Zone.ResidentialHigh];
                    // Blends the low and high density colours halfway, then halves every channel,
                    // alpha included; e.g. (1,0,0,1) and (0,1,0,1) give (0.5,0.5,0,1) and then
                    // (0.25,0.25,0,0.5).
                    Color resCol = Color.Lerp(resCol1, resCol2, 0.5f)*0.5f;

                    for (int i = 0; i < 5; i++)
                    {
                        var resSlice = m_ResidentialChart.GetSlice(i);
                        // Slice i lies 0.2, 0.4, 0.6, 0.8 or 1.0 of the way from the neutral
                        // colour to resCol, so each higher slice sits closer to the zone tint and
                        // the last one is resCol itself.
                        Color resSliceColor = Color.Lerp(Singleton<InfoManager>.instance.m_properties.m_neutralColor, resCol, 0.2f + i * 0.2f);
                        // Alpha is forced to 1 because the halved zone colour carries an alpha of
                        // 0.5 into the blend.
                        resSliceColor.a = 1f;
                        resSlice.innerColor = resSliceColor;
                        resSlice.outterColor = resSliceColor;
                    }

                    resGradient.renderMaterial.SetColor("_ColorB", resCol);
                    // A step and offset of 0.2 equal the spacing and the first position of the
                    // five slice blends above.
                    resGradient.renderMaterial.SetFloat("_Step", 0.2f);
                    resGradient.renderMaterial.SetFloat("_Scalar", 1f);
                    resGradient.renderMaterial.SetFloat("_Offset", 0.2f);

                    // Commercial
                    comGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                    Color comCol1 = Singleton<ZoneManager>.instance.m_properties.m_zoneColors[(int)ItemClass.Zone.CommercialLow];
                    Color comCol2 = Singleton<ZoneManager>.instance.m_properties.m_zoneColors[(int)ItemClass.Zone.CommercialHigh];
                    Color comCol = Color.Lerp(comCol1, comCol2, 0.5f) * 0.5f;

                    for (int i = 0; i < 3; i++)
                    {
                        var comSlice = m_CommercialChart.GetSlice(i);
                        // The three slices blend at 0.333, 0.666 and 0.999, so the top one is
                        // nearly the full commercial tint.
                        Color comSliceColor = Color.Lerp(Singleton<InfoManager>.instance.m_properties.m_neutralColor, comCol, 0.333f + i * 0.333f);
                        comSliceColor.a = 1f;
                        comSlice.innerColor = comSliceColor;
                        comSlice.outterColor = comSliceColor;
                    }

                    comGradient.renderMaterial.SetColor("_ColorB", comCol);
                    // 0.33333334 is the float nearest to 1/3 and equals the three-slice spacing.
                    comGradient.renderMaterial.SetFloat("_Step", 0.33333334f);
                    comGradient.renderMaterial.SetFloat("_Scalar", 1f);
                    comGradient.renderMaterial.SetFloat("_Offset", 0.33f);

                    // Offices
                    offGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                    // Offices use a single zone colour, halved, instead of a blend of two
                    // densities.
                    offGradient.renderMaterial.SetColor("_ColorB", Singleton<ZoneManager>.instance.m_properties.m_zoneColors[(int)ItemClass.Zone.Office] * 0.5f);
                    offGradient.renderMaterial.SetFloat("_Step", 0.33333334f);
                    offGradient.renderMaterial.SetFloat("_Scalar", 1f);
                    offGradient.renderMaterial.SetFloat("_Offset", 0.33f);

                    for (int i = 0; i < 3; i++)
                    {
                        var offSlice = m_OfficesChart.GetSlice(i);
                        // Same 0.333 spacing as commercial, with alpha reset to 1 for the same
                        // reason.
                        Color offSliceColor = Color.Lerp(Singleton<InfoManager>.instance.m_properties.m_neutralColor, Singleton<ZoneManager>.instance.m_properties.m_zoneColors[(int)ItemClass.Zone.Office] * 0.5f, 0.333f + i * 0.333f);
                        offSliceColor.a = 1f;
                        offSlice.innerColor = offSliceColor;
                        offSlice.outterColor = offSliceColor;
                    }

                    // Industry
                    indGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                    indGradient.renderMaterial.SetColor("_ColorB", Singleton<ZoneManager>.instance.m_properties.m_zoneColors[(int)ItemClass.Zone.Industrial] * 0.5f);
                    indGradient.renderMaterial.SetFloat("_Step", 0.33333334f);
                    indGradient.renderMaterial.SetFloat("_Scalar", 1f);
                    indGradient.renderMaterial.SetFloat("_Offset", 0.33f);

                    for (int i = 0; i < 3; i++)
                    {
                        var indSlice = m_IndustrialChart.GetSlice(i);
                        Color indSliceColor = Color.Lerp(Singleton<InfoManager>.instance.m_properties.m_neutralColor, Singleton<ZoneManager>.instance.m_properties.m_zoneColors[(int)ItemClass.Zone.Industrial] * 0.5f, 0.333f + i * 0.333f);
                        indSliceColor.a = 1f;
                        indSlice.innerColor = indSliceColor;
                        indSlice.outterColor = indSliceColor;
                    }
                }
            }
            m_initialized = true;
        }

        // Lengths must equal each chart's slice count, because GetLevelPercentages fills these
        // arrays in place and SetValues passes them on whole.
        int[] resLevel = new int[5];
        int[] comLevel = new int[3];
        int[] offLevel = new int[3];
        int[] indLevel = new int[3];

        DistrictManager instance = Singleton<DistrictManager>.instance;
        instance.m_districts.m_buffer[0].m_residentialData.GetLevelPercentages(resLevel);
        instance.m_districts.m_buffer[0].m_commercialData.GetLevelPercentages(comLevel);
        instance.m_districts.m_buffer[0].m_industrialData.GetLevelPercentages(indLevel);
        instance.m_districts.m_buffer[0].m_officeData.GetLevelPercentages(offLevel);

        // Runs on every update, including the one that did the colouring, so the charts follow the
        // latest figures.
        m_ResidentialChart.SetValues(resLevel);
        m_CommercialChart.SetValues(comLevel);
        m_OfficesChart.SetValues(offLevel);
        m_IndustrialChart.SetValues(indLevel);
    }
}
