/*
 * Shows the city's total noise pollution on a slider bar and a percentage label. On the first
 * update after loading, a gradient material is coloured from the noise info mode colours and
 * copied onto the bar's background. Every update then reads the current total through
 * noisePollution and writes it to both controls.
 */
using UnityEngine;
using System.Timers;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;

public class NoisePollutionInfoViewPanel : InfoViewPanel
{
	private UISlider m_NoisePollutionBar;
	private UILabel m_NoisePollutionLabel;
	private bool m_initialized;

	public NoisePollutionInfoViewPanel() : base()
	{
	}

	protected override void Start()
	{
		base.Start();

		m_NoisePollutionBar = Find<UISlider>("NoisePollutionBar");
		m_NoisePollutionLabel = Find<UILabel>("NoisePollutionLabel");
	}

    /// <summary>
    /// Returns the integer total from the immaterial resource manager as a float, or 0 when that
    /// manager does not exist.
    /// </summary>
    public float noisePollution
    {
        get
        {
            if (Singleton<ImmaterialResourceManager>.exists)
            {
                int noiseType;
                Singleton<ImmaterialResourceManager>.instance.CheckTotalResource(ImmaterialResourceManager.Resource.NoisePollution, out noiseType);
                return noiseType;
            }
            return 0;
        }
    }

	protected override void UpdatePanel()
	{
		if (!m_initialized)
		{
			// Returns before any update until loading completes, so the bar and label stay unset
			// until then.
			if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_loadingComplete)
				return;

			if (Singleton<LoadingManager>.exists && Singleton<LoadingManager>.instance.m_loadingComplete)
			{
                UITextureSprite gradient = Find<UITextureSprite>("Gradient");
				if (Singleton<InfoManager>.exists)
				{
					gradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
					gradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.NoisePollution].m_activeColorB);
					gradient.renderMaterial.SetColor("_ColorC", Singleton<InfoManager>.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.NoisePollution].m_activeColor);
					// Step is 1/4.5, about 0.222, with a scalar of 1.1 and no offset.
					gradient.renderMaterial.SetFloat("_Step", 1f / 4.5f);
					gradient.renderMaterial.SetFloat("_Scalar", 1.1f);
					gradient.renderMaterial.SetFloat("_Offset", 0f);

                    var background = m_NoisePollutionBar.Find<UITextureSprite>("Background");
                    // Copies only after the gradient's own properties are set, so the bar
                    // background takes the finished colours and parameters.
                    background.renderMaterial.CopyPropertiesFromMaterial(gradient.renderMaterial);
				}
			}
			m_initialized = true;
		}

		m_NoisePollutionBar.value = noisePollution;
		// The label reads the value back from the slider, not from noisePollution directly.
		m_NoisePollutionLabel.text = Locale.Get("INFO_NOISEPOLLUTION_AVERAGE") + " - " +  m_NoisePollutionBar.value + "%";
	}
}
