/*
 * Colours the wind info view's two legend gradients from InfoManager's properties, once, on the
 * first UpdatePanel call after loading completes.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public class WindInfoViewPanel : InfoViewPanel
{
	private bool m_initialized;

	protected override void Start()
	{
		base.Start();
	}

	protected override void UpdatePanel()
	{
		if (!m_initialized)
		{
			// With no LoadingManager the panel is marked initialized without colouring; while
			// loading is still running it returns and tries again on the next call.
			if (Singleton<LoadingManager>.exists)
			{
				if (Singleton<LoadingManager>.instance.m_loadingComplete)
				{
					UITextureSprite gradientSprite = Find<UITextureSprite>("Gradient");
					UITextureSprite strengthGradientSprite = Find<UITextureSprite>("StrengthGradient");
					if (Singleton<InfoManager>.exists)
					{
						// The Gradient sprite blends the mode's negative colour into its target
						// colour, while StrengthGradient blends the neutral colour into the mode's
						// active colour.
						gradientSprite.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[15].m_negativeColor);
						gradientSprite.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[15].m_targetColor);
						strengthGradientSprite.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
						strengthGradientSprite.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[15].m_activeColor);
						strengthGradientSprite.renderMaterial.SetFloat("_Step", 1f / 6f);
						strengthGradientSprite.renderMaterial.SetFloat("_Scalar", 1.2f);
						strengthGradientSprite.renderMaterial.SetFloat("_Offset", 0f);
					}
				}
				else
				{
					return;
				}
			}
			m_initialized = true;
		}
	}
}
