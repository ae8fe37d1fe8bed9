// Stand-in for the Unity engine's standard image effects (UnityStandardAssets): camera components that hold
// their settings; nothing is rendered.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
	public class PostEffectsBase : MonoBehaviour
	{
	}

	public class ImageEffectBase : MonoBehaviour
	{
		public Shader shader;
		private Material m_Material;

		// A material of the effect's shader, made on first use.
		protected Material material
		{
			get
			{
				if (m_Material == null)
				{
					m_Material = new Material(shader);
					m_Material.hideFlags = HideFlags.HideAndDontSave;
				}
				return m_Material;
			}
		}
	}

	public class Bloom : PostEffectsBase
	{
		public float bloomIntensity = 0.5f;
		public float bloomThreshold = 0.5f;
		public float sepBlurSpread = 2.5f;
	}

	public class DepthOfField : PostEffectsBase
	{
		public enum BlurType
		{
			DiscBlur = 0,
			DX11 = 1
		}

		public float focalLength = 10f;
		public float focalSize = 0.05f;
		public float aperture = 0.5f;
		public float maxBlurSize = 2f;
		public float dx11BokehThreshold = 0.5f;
		public BlurType blurType = BlurType.DiscBlur;
	}
}

namespace UnityStandardAssets.CinematicEffects
{
	public class TemporalAntiAliasing : MonoBehaviour
	{
	}
}
