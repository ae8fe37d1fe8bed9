/*
 * Drives a day-night cycle from one hour value, m_TimeOfDay, plus longitude, latitude and
 * map-theme settings. Update calls Refresh, which wraps the hour and rotates the sun (and, in
 * Rotated mode, the moon). It then pushes atmospheric scattering terms into global shader values
 * and the skybox and star materials, sets camera image effects, and chooses ambient colours and
 * light intensities. Most values are read-only properties worked out on demand from sunDir and the
 * hour, so none are cached and each reflects field changes at once. OnEnable must run first: it
 * registers the static instance, fills the shader property IDs and finds the lights, while
 * LateUpdate draws a star mesh built once by the nested Starfield from a binary resource.
 */
using System.Collections;
using ColossalFramework;
using ColossalFramework.Packaging;
using UnityEngine;
using UnityEngine.Rendering;
using System.IO;
using System.Collections.Generic;

using UnityStandardAssets.ImageEffects;

/// <summary>
/// Controls for the day-night cycle system
/// </summary>
 [ExecuteInEditMode]
public class DayNightProperties : MonoBehaviour
{
	/// <summary>
	/// Values start at 1, so Fixed is 2 and Rotated is 3; only Rotated makes the moon, skybox
	/// texture and stars follow the sun's rotation.
	/// </summary>
	public enum NightSkyOptions
	{
		Disabled = 1,
		Fixed,
		Rotated
	}

	/// <summary>
	/// Three ambient gradients sampled by normalized time of day (0 = midnight, 0.5 = noon); the
	/// outer class passes each sample through ApplyColorOffset before UpdateLighting assigns it to
	/// RenderSettings.
	/// </summary>
	[System.Serializable]
	public class AmbientColor
	{
		/// <summary>
		/// Held at the brightest blue from 0.28 to 0.72 (about 06:43 to 17:17), passing through a
		/// dusk colour at 0.25 and 0.75 to the night colour beyond 0.225 and 0.775.
		/// </summary>
		[SerializeField]
		private Gradient m_SkyColor = new Gradient
		{
			colorKeys = new GradientColorKey[]
			{
				new GradientColorKey(new Color32(28, 32, 40, 255), 0.225f),
				new GradientColorKey(new Color32(55, 65, 63, 255), 0.25f),
				new GradientColorKey(new Color32(148, 179, 219, 255), 0.280f),
				new GradientColorKey(new Color32(148, 179, 219, 255), 0.72f),
				new GradientColorKey(new Color32(55, 65, 63, 255), 0.75f),
				new GradientColorKey(new Color32(28, 32, 40, 255), 0.775f)
			},
			alphaKeys = new GradientAlphaKey[]
			{
				new GradientAlphaKey(1, 0.0f),
				new GradientAlphaKey(1, 1.0f)
			}
		};
		[SerializeField]
		private Gradient m_EquatorColor = new Gradient
		{
			colorKeys = new GradientColorKey[]
			{
				new GradientColorKey(new Color32(20, 25, 36, 255), 0.225f),
				new GradientColorKey(new Color32(80, 70, 50, 255), 0.25f),
				new GradientColorKey(new Color32(102, 138, 168, 255), 0.280f),
				new GradientColorKey(new Color32(102, 138, 168, 255), 0.72f),
				new GradientColorKey(new Color32(80, 70, 50, 255), 0.75f),
				new GradientColorKey(new Color32(20, 25, 36, 255), 0.775f)
			},
			alphaKeys = new GradientAlphaKey[]
			{
				new GradientAlphaKey(1, 0.0f),
				new GradientAlphaKey(1, 1.0f)
			}
		};
		/// <summary>
		/// Ground keys span 0.24 to 0.76, a slightly narrower window than the sky and equator
		/// gradients.
		/// </summary>
		[SerializeField]
		private Gradient m_GroundColor = new Gradient
		{
			colorKeys = new GradientColorKey[]
			{
				new GradientColorKey(new Color32(20, 20, 20, 255), 0.24f),
				new GradientColorKey(new Color32(51, 51, 51, 255), 0.27f),
				new GradientColorKey(new Color32(51, 51, 51, 255), 0.73f),
				new GradientColorKey(new Color32(20, 20, 20, 255), 0.76f)
			},
			alphaKeys = new GradientAlphaKey[]
			{
				new GradientAlphaKey(1, 0.0f),
				new GradientAlphaKey(1, 1.0f)
			}
		};
		public Gradient skyColor
		{
			get 
			{
				return m_SkyColor;
			}
		}
		public Gradient equatorColor
		{
			get
			{
				return m_EquatorColor;
			}
		}
		public Gradient groundColor
		{
			get
			{
				return m_GroundColor;
			}
		}
	}

	// 天空亮度的动态控制
	public float uMuS {
		get { 
			// Maps sun height to roughly 0..2. sunDir.y is floored at -0.1975, so atan(-0.1975 ×
			// 5.35) / 1.1 + 0.739 ≈ 0. At the horizon (y = 0) the result is 0.739, and straight up
			// (y = 1) atan(5.35) / 1.1 + 0.739 ≈ 2.0.
			return Mathf.Atan (Mathf.Max (sunDir.y, -0.1975f) * 5.35f) /
			1.1f + 0.739f; 
		}
	}

	// 开始白天的时间
	public float DayTime {
		get {
			// Clamped, so any sun height giving uMuS ≥ 1 (about sunDir.y > 0.055) counts as full
			// day; at the horizon it is 0.739.
			return Mathf.Clamp01 (uMuS);
		}
	}
	// 晨昏线
	public float SunsetTime {
		get {
			// Zero until uMuS passes 1, then grows with sun height, scaled by 1.5 / R⁴: with R = 1
			// and uMuS = 1.5 it is 0.75, and halving R to 0.5 multiplies the slope by 16.
			float sunsetTime = ((uMuS - 1f) * (1.5f / Mathf.Pow (m_RayleighScattering, 4)));
			return  Mathf.Clamp01 (sunsetTime);
		}
	}

	public float NightTime {
		get {
			// Complement of DayTime, so the two always sum to 1; at the horizon it is 0.261.
			return 1f - DayTime;
		}
	}

	public Vector3 skyMultiplier {
		get {
			// Packs three weights for the sky shader into one vector: x is SunsetTime, y the day
			// brightness (exposure × 4 × DayTime × √R) and z NightTime.
			Vector3 m_multiplier = new Vector3(SunsetTime, m_Exposure * 4 * DayTime * Mathf.Sqrt (m_RayleighScattering), NightTime);
			return m_multiplier;
		}
	}

	public Vector3 mieConst {
		get {
			// Mie coefficient scaled per channel by the ratio of red Rayleigh scattering to green
			// and to blue, then by BetaM.x (0.0036) and m_MieScattering.
			return new Vector3(1f, BetaR.x / BetaR.y, BetaR.x / BetaR.z) * BetaM.x * m_MieScattering;
		}
	}

	public Vector3 miePhase_g {
		get {
			// With the default factor 0.76, g² = 0.5776 and the vector is (0.164, 1.578, 1.52); x
			// doubles to 0.328 when linear space and tonemapping are both on.
			float squaredAnisotropyFactor = m_SunAnisotropyFactor * m_SunAnisotropyFactor;
			float fresnelMultiplier = (m_UseLinearSpace && m_Tonemapping) ? 2f : 1f;
			return new Vector3(fresnelMultiplier * ((1f - squaredAnisotropyFactor) / (2f + squaredAnisotropyFactor)), 1f + squaredAnisotropyFactor, 2f * m_SunAnisotropyFactor);
		}
	}

	Vector3 bottomTint {
		get {
			// Divides each channel of the scaled Rayleigh coefficient by the ground colour channel
			// times 0.01 in linear space or 0.02 in gamma space, so a darker ground gives larger
			// values.
			float rayleighColorExponent = m_UseLinearSpace ?  0.01f : 0.02f;
          	return new Vector3(betaR_RayleighOffset.x / (m_GroundColor.r * rayleighColorExponent), betaR_RayleighOffset.y / (m_GroundColor.g * rayleighColorExponent), betaR_RayleighOffset.z / (m_GroundColor.b * rayleighColorExponent));
		}
	}

	public Vector2 colorCorrection {
		get {
			// Three cases: linear with tonemapping gives (0.38317, 1.413), linear without gives
			// (1, 2), and gamma gives (1, 1).
			return (m_UseLinearSpace && m_Tonemapping) ? new Vector2(0.38317f, 1.413f) : m_UseLinearSpace ? new Vector2(1f, 2f) : Vector2.one;
		}
	}

	public float normalizedTimeOfDay {
		get {
			// Hours to 0..1, e.g. 18 → 0.75; the gradients and the lighting windows in
			// UpdateLighting are keyed on this value.
			return m_TimeOfDay / 24.0f;
		}
	}

	public Color nightHorizonColor {
		get { 
			// Fades with NightTime, so the horizon colour is zero in full day.
			return m_NightHorizonColor * NightTime;
		}
	}
		
	public Color nightZenithColor {
		get { 
			// Sampled from the theme-editable gradient and scaled down to 1% before it goes to the
			// shader.
			return m_NightZenithColor.Evaluate (normalizedTimeOfDay) * 0.01f;
		}
	}

	float moonCoronaFactor {
		get {
			float factor = 0f;

			float minus_sunDir_y = - sunDir.y;

			// In Rotated mode the corona also scales with how far the sun is below the horizon:
			// NightTime 0.8 and sunDir.y -0.5 give 0.4, and with the sun above the horizon the
			// product is negative.
			if (m_NightSky == NightSkyOptions.Rotated) {
				factor = NightTime * minus_sunDir_y;
			} else {
				factor = NightTime;
			}
			return factor;
		}
	}

	Vector4 moonInnerCorona {
		get {
			// The w component is 400 divided by the corona alpha, so the default alpha 0.5 gives
			// 800; rgb is the corona colour times moonCoronaFactor.
			float scalar = 400f / m_MoonInnerCorona.a;
			return new Vector4(m_MoonInnerCorona.r * moonCoronaFactor, m_MoonInnerCorona.g * moonCoronaFactor, m_MoonInnerCorona.b * moonCoronaFactor, scalar);
		}
	}

	Vector4 moonOuterCorona {
		get {
			// The numerator is 16 with linear space and tonemapping, 12 with linear only and 8 in
			// gamma, so the default alpha 0.5 gives 32, 24 or 16; the colour is quartered before
			// the corona factor is applied.
			float scalar = ((m_UseLinearSpace)? ((m_Tonemapping)? 16 : 12) : 8) / m_MoonOuterCorona.a;

			return new Vector4(m_MoonOuterCorona.r * 0.25f * moonCoronaFactor, m_MoonOuterCorona.g * 0.25f * moonCoronaFactor, m_MoonOuterCorona.b * 0.25f * moonCoronaFactor, scalar);
		}
	}

	float starsBrightness {
		get {
			// Gamma space boosts stars by 1.5; the result still fades to zero with NightTime.
			float starsNightBrightness = (m_UseLinearSpace)? 1f : 1.5f;
			return  m_StarsIntensity * NightTime * starsNightBrightness;
		}
	}

	/// <summary>
	/// The current… properties below run each gradient sample through ApplyColorOffset with offset
	/// ranges for each layer.
	/// </summary>
	[Header("Lighting")]
	public DayNightProperties.AmbientColor m_AmbientColor;
	/// <summary>
	/// Sky uses offset range 0.15 and a 0.7 share of the extra Rayleigh shift, equator 0.15 and
	/// 0.9, and ground 0.25 and 0.85, with ground skipping the sunset blend.
	/// </summary>
	public Color currentSkyColor {
		get {
			return ApplyColorOffset (m_AmbientColor.skyColor.Evaluate (normalizedTimeOfDay), 0.15f, 0.7f, false);
		}
	}
	public Color currentEquatorColor {
		get {
			return ApplyColorOffset (m_AmbientColor.equatorColor.Evaluate (normalizedTimeOfDay), 0.15f, 0.9f, false);
		}
	}
	public Color currentGroundColor {
		get {
			return ApplyColorOffset (m_AmbientColor.groundColor.Evaluate (normalizedTimeOfDay), 0.25f, 0.85f, true);
		}
	}

	/// <summary>
	/// Direct light colour by normalized time, warmest at 0.26 and 0.74 and palest at noon;
	/// UpdateLighting multiplies it by DayTime for the sun and by NightTime for the moon.
	/// </summary>
	public Gradient m_LightColor = new Gradient
	{
			colorKeys = new GradientColorKey[]
			{
				new GradientColorKey(new Color32(55, 66, 77, 255), 0.23f),
				new GradientColorKey(new Color32(245, 173, 84, 255), 0.26f),
				new GradientColorKey(new Color32(249, 208, 144, 255), 0.32f),
				new GradientColorKey(new Color32(252, 222, 186, 255), 0.50f),
				new GradientColorKey(new Color32(249, 208, 144, 255), 0.68f),
				new GradientColorKey(new Color32(245, 173, 84, 255), 0.74f),
				new GradientColorKey(new Color32(55, 66, 77, 255), 0.77f)
			},
			alphaKeys = new GradientAlphaKey[]
			{
				new GradientAlphaKey(1, 0.0f),
				new GradientAlphaKey(1, 1.0f)
			}
	};
	public Color currentLightColor {
		get {
			return m_LightColor.Evaluate (normalizedTimeOfDay);
		}
	}
	
	#region Shader Settings

	/// <summary>
	/// Set in OnEnable, so it refers to the most recently enabled component.
	/// </summary>
	private static DayNightProperties sInstance;

	public static DayNightProperties instance
	{
		get
		{
			return sInstance;
		}
	}

	#region Shader Property IDs
	/// <summary>
	/// These IDs are assigned only in OnEnable; every SetGlobal… call and material setter below
	/// depends on that having run.
	/// </summary>
	private static int ID_MoonSampler;
	private static int ID_OuterSpaceCube;
	private static int ID_SunDir;
	private static int ID_MoonMat;
	private static int ID_BetaR;
	private static int ID_BetaM;
	private static int ID_SkyMultiplier;
	private static int ID_SunSize;
	private static int ID_MieConst;
	private static int ID_MiePhase_g;
	private static int ID_GroundColor;
	private static int ID_NightHorizonColor;
	private static int ID_NightZenithColor;
	private static int ID_MoonInnerCorona;
	private static int ID_MoonOuterCorona;
	private static int ID_MoonSize;
	private static int ID_ColorCorrection;
	private static int ID_RotationMatrix;
	private static int ID_OuterSpaceIntensity;
	private static int ID_StarIntensity;
	private static int ID_SimulationDeltaTime;
	#endregion

	/// <summary>
	/// Hours from 0 to 24; Refresh wraps values that step outside that range.
	/// </summary>
	[Header("Global Settings")]
	[Range(0, 24)] public float m_TimeOfDay;

	/// <summary>
	/// Longitude is applied as yaw and latitude as roll in UpdateSun.
	/// </summary>
	[Range(-180, 180)]
	public float m_Longitude;

	[Range(-80, 80)]
	public float m_Latitude;

	/// <summary>
	/// If unset, OnEnable looks for an object tagged MainLight, then for one named Directional
	/// Light.
	/// </summary>
	public Transform m_SunLight;

	public Transform m_MoonLight;

	public Texture m_MoonTexture;

	public Cubemap m_OuterSpaceCubemap;

	/// <summary>
	/// Created lazily through skyboxMaterial and destroyed in OnDisable.
	/// </summary>
	Material m_SkyboxMaterial;

	public bool m_Tonemapping;

	/// <summary>
	/// Sun rotation from the most recent UpdateSun call.
	/// </summary>
	Quaternion m_Euler;

	Material m_StarsMaterial;
	Mesh m_StarsMesh;
	Bloom m_Bloom;
	DepthOfField m_DepthOfField;
	FilmGrainEffect m_FilmGrainEffect;

	[Header("Sky Settings")]
	[Range(0f, 5f)] public float m_RayleighScattering = 1f;
	[Range(0f, 5f)] public float m_MieScattering = 1f;
	[Range(0f, 5f)] public float m_Exposure = 1f;
	/// <summary>
	/// Nominal red, green and blue wavelengths in nanometres; m_SkyTint shifts each by up to ±150
	/// in variableRangeWavelengths.
	/// </summary>
	public Vector3 m_WaveLengths = new Vector3(680, 550, 440);
	public Color m_SkyTint = new Color(0.5f, 0.5f, 0.5f, 1);
	public Color m_GroundColor = new Color(0.369f, 0.349f, 0.341f, 1);

	/// <summary>
	/// InitializeProperties overwrites the four colour keys in pairs from map theme data, and
	/// relies on this gradient keeping at least four keys.
	/// </summary>
	public Gradient m_NightZenithColor = new Gradient
	{
		colorKeys = new GradientColorKey[]
		{
			new GradientColorKey(new Color32(50, 71, 99, 255), 0.225f),
			new GradientColorKey(new Color32(74, 107, 148, 255), 0.25f),
			new GradientColorKey(new Color32(74, 107, 148, 255), 0.75f),
			new GradientColorKey(new Color32(50, 71, 99, 255), 0.775f)
		},
		alphaKeys = new GradientAlphaKey[]
		{
			new GradientAlphaKey(1, 0.0f),
			new GradientAlphaKey(1, 1.0f)
		}
	};
	public Color m_NightHorizonColor = new Color(0.43f, 0.47f, 0.5f, 1);

	[Header("Sun & Moon Settings")]
	// Unity default sun disc is 32
	[Range(0f, 0.9995f)] public float m_SunAnisotropyFactor = 0.76f;

	/// <summary>
	/// Bloom curves are keyed on the hour (0..24), not on the normalized time, and the defaults are
	/// flat.
	/// </summary>
	[Header("Bloom")]
	public AnimationCurve m_bloomIntensity = AnimationCurve.Linear(0, 0.02f, 24, 0.02f);
	public AnimationCurve m_bloomThreshold = AnimationCurve.Linear(0, 4f, 24, 4f);
	public AnimationCurve m_bloomSampleDistance = AnimationCurve.Linear(0, 6.31f, 24, 6.31f);

	[Header("DOF")]
	public float m_DayBokehTreshold = 4;

	public float m_NightBokehTreshold = 0.1f;

	/// <summary>
	/// Film grain amount by hour: 0.15 at midnight, 0.9 at 07:00 and 17:00, and 1.0 at noon.
	/// </summary>
	[Header("Film Grain")]
	public AnimationCurve m_filmGrainAmountScalar = new AnimationCurve(new Keyframe(0.0f, 0.15f), new Keyframe(7, 0.9f), new Keyframe(12,1.0f), new Keyframe(17,0.9f), new Keyframe(24.0f, 0.15f));

	/// <summary>
	/// UpdateSkyboxMaterial sends 32 / m_SunSize to the shader, so 1 gives 32 and 2 gives 16; the
	/// 0.001 floor keeps the divisor above zero.
	/// </summary>
	[Range(0.001f, 10f)] public float m_SunSize = 1f;

	[Range(0f, 1f)] public float m_MoonSize = 0.15f;
	public NightSkyOptions m_NightSky = NightSkyOptions.Rotated;
	[Range(0f, 1f)] public float m_StarsIntensity = 1f;
	[Range(0f, 1f)] public float m_OuterSpaceIntensity = 0.25f;

	public Color m_MoonInnerCorona = new Color(1f, 1f, 1f, 0.5f);
	public Color m_MoonOuterCorona = new Color(0.25f, 0.39f, 0.5f, 0.5f);

	public bool m_UseLinearSpace = true;	// enables linear color space when using HDR tonemapping

	[Range(0, 8)] public float m_SunIntensity = 1f;
	[Range(0, 8)] public float m_MoonIntensity = 1.0f;

	UnityEngine.Light m_SunLightSource;
	UnityEngine.Light m_MoonLightSource;

	/// <summary>
	/// Constant Mie coefficient, 0.0036 in each channel.
	/// </summary>
	readonly Vector3 BetaM = new Vector3(0.004f, 0.004f, 0.004f) * 0.9f;		// UNITS: m^-1

	public Light sunLightSource {
		get {
			// Looked up once and cached; while the transform is unset it returns null and tries
			// again on the next access.
			if (m_SunLightSource == null && m_SunLight != null) {
				m_SunLightSource = this.m_SunLight.GetComponent<UnityEngine.Light> ();
			}
			return this.m_SunLightSource;
		}
	}

	public Light moonLightSource {
		get {
			if (m_MoonLightSource == null && m_MoonLight != null) {
				m_MoonLightSource = this.m_MoonLight.GetComponent<UnityEngine.Light> ();
			}
			return this.m_MoonLightSource;
		}
	}

	UnityStandardAssets.ImageEffects.Bloom bloom {
		get {
			// Fetched from Camera.main on first use and cached; it stays null, and is looked up
			// again, while there is no main camera or no Bloom on it.
			if (null == this.m_Bloom && null != UnityEngine.Camera.main) {
				this.m_Bloom = Camera.main.GetComponent<Bloom> ();
			}
			return this.m_Bloom;
		}
	}

	FilmGrainEffect filmGrain {
		get {
			if (null == this.m_FilmGrainEffect && null != UnityEngine.Camera.main) {
				this.m_FilmGrainEffect = Camera.main.GetComponent<FilmGrainEffect> ();
			}
			return this.m_FilmGrainEffect;
		}
	}

	UnityStandardAssets.ImageEffects.DepthOfField depthOfField {
		get {
			if (null == this.m_DepthOfField && null != UnityEngine.Camera.main) {
				this.m_DepthOfField = Camera.main.GetComponent<DepthOfField> ();
			}
			return this.m_DepthOfField;
		}
	}

	#endregion

	#region Private Properties

	protected Material starMaterial {
		get {
			if (this.m_StarsMaterial == null) {
				// Material for a hidden shader, flagged HideAndDontSave so it is not saved with
				// the scene; OnDisable destroys it and the next access builds it again.
				this.m_StarsMaterial = new Material (Shader.Find ("Hidden/DayNight/Stars"));
				this.m_StarsMaterial.hideFlags = HideFlags.HideAndDontSave;
			}
			return this.m_StarsMaterial;
		}
	}

	protected Material skyboxMaterial {
		get {
			if (m_SkyboxMaterial == null) {
				m_SkyboxMaterial = new Material (Shader.Find ("Hidden/DayNight/Skybox"));
				m_SkyboxMaterial.hideFlags = HideFlags.HideAndDontSave;
			}
			return this.m_SkyboxMaterial;
		}
	}

	public Mesh starsMesh {
		get {
			if (this.m_StarsMesh == null) {
				// Built once from the StarsData resource; Create returns null when that resource
				// is missing.
				this.m_StarsMesh = Starfield.Create ();
			}
			return this.m_StarsMesh;
		}
	}

	public bool nightSkyEnabled {
		get {
			// True for Fixed and Rotated.
			bool bNightSkyEnable = m_NightSky != NightSkyOptions.Disabled;
			return (bNightSkyEnable);
		}
	}

	public Vector3 sunDir {
		get {
			// Points toward the sun, opposite the light's forward; when no sun light is assigned,
			// a fixed direction is used.
			return (this.m_SunLight != null ? -this.m_SunLight.forward : (new Vector3 (0.321f, 0.766f, -0.557f)));
		}
	}

	Matrix4x4 moonMatrix {
		get {
			// When no moon light is assigned, a fixed rotation matrix is returned.
			if (this.m_MoonLight == null) {
				return Matrix4x4.TRS (Vector3.zero, new Quaternion (-0.9238795f, 8.817204E-08f, 8.817204E-08f, 0.3826835f), Vector3.one);
			}

			Matrix4x4 worldToLocalMatrix = this.m_MoonLight.worldToLocalMatrix;
			worldToLocalMatrix.SetColumn (2, Vector4.Scale (new Vector4 (1f, 1f, 1f, -1f), worldToLocalMatrix.GetColumn (2)));
			return worldToLocalMatrix;
		}
	}

	Vector3 variableRangeWavelengths {
		get {
			// Tint 0.5 keeps the wavelength, 0 adds 150 nm and 1 subtracts 150 nm, so the default
			// red of 680 with r = 0.5 stays 680.
			return new Vector3 (
				Mathf.Lerp ((this.m_WaveLengths.x + 150), (this.m_WaveLengths.x - 150), this.m_SkyTint.r),
				Mathf.Lerp ((this.m_WaveLengths.y + 150), (this.m_WaveLengths.y - 150), this.m_SkyTint.g),
				Mathf.Lerp ((this.m_WaveLengths.z + 150), (this.m_WaveLengths.z - 150), this.m_SkyTint.b));
		}
	}

	public Vector3 BetaR {
		get {
			Vector3 lamda = variableRangeWavelengths * 1E-9f;	// UNITS: m
			// Rayleigh scattering goes as 1/λ⁴, so with the default 440 and 680 nm the blue
			// coefficient is about (680/440)⁴ ≈ 5.7 times the red one.
			Vector3 waveLengthPowered = new Vector3 (Mathf.Pow (lamda.x, 4f), Mathf.Pow (lamda.y, 4f), Mathf.Pow (lamda.z, 4f));
			Vector3 waveLengthAlbedoSpectrum = 7.635E25f * waveLengthPowered * 5.755f;
			float Nair = 8f * Mathf.Pow (Mathf.PI, 3f) * Mathf.Pow (0.0006001896f, 2f) * 6.105f; // UNITS: N^2/m^3
			return 1000f * new Vector3 (Nair / waveLengthAlbedoSpectrum.x, Nair / waveLengthAlbedoSpectrum.y, Nair / waveLengthAlbedoSpectrum.z);
		}
	}

	Vector3 betaR_RayleighOffset {
		get {
			// Floored at 0.001, so a zero slider still leaves a small non-zero coefficient.
			return BetaR * Mathf.Max (0.001f, this.m_RayleighScattering);
		}
	}

	#endregion

	private void Awake()
	{
		// Runs only in play mode; in the editor (ExecuteInEditMode) the map theme is not applied
		// and the serialized values stay.
		if (Application.isPlaying)
		{
			// Runs as a queued loading step, so theme values arrive after Awake rather than during
			// it.
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("Daynight Properties");

		// With no map theme metadata, the serialized defaults are kept.
		MapThemeMetaData mtmd = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData;
		if (mtmd != null)
		{
			m_Longitude = mtmd.longitude;
			m_Latitude = mtmd.latitude;

			m_SunSize = mtmd.sunSize;
			m_SunAnisotropyFactor = mtmd.sunAnisotropy;

			if (mtmd.moonTexture != null)
			{
				// Uses the texture returned by the theme asset's Instantiate, with its wrap mode
				// set to Repeat.
				m_MoonTexture = mtmd.moonTexture.Instantiate<Texture2D>();
				m_MoonTexture.wrapMode = TextureWrapMode.Repeat;
			}

			m_MoonSize = mtmd.moonSize;
			m_MoonInnerCorona = mtmd.moonInnerCorona;
			m_MoonOuterCorona = mtmd.moonOuterCorona;

			this.m_RayleighScattering = mtmd.rayleight;
			this.m_MieScattering = mtmd.mie;

			this.m_Exposure = mtmd.exposure;

			this.m_StarsIntensity = mtmd.starsIntensity;
			m_OuterSpaceIntensity = mtmd.outerSpaceIntensity;

			this.m_SkyTint = mtmd.skyTint;
			m_NightHorizonColor = mtmd.nightHorizonColor;

			GradientColorKey[] colorKeys = m_NightZenithColor.colorKeys;
			GradientAlphaKey[] alphaKeys = m_NightZenithColor.alphaKeys;

			// The outer keys (0.225, 0.775) take the late-night colour and the inner keys (0.25,
			// 0.75) the early-night one; SetKeys then writes the edited arrays back.
			colorKeys[0].color = colorKeys[3].color = mtmd.lateNightZenithColor;
			colorKeys[1].color = colorKeys[2].color = mtmd.earlyNightZenithColor;


			this.m_NightZenithColor.SetKeys(colorKeys, alphaKeys);
		}

		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		// A single yield after all the work, so the loading action finishes in one step.
		yield return 0;
	}

	private void OnEnable()
	{
		// Each enable overwrites the static instance and the static IDs, which every component of
		// this type shares.
		sInstance = this;

		#region Shader Property IDs
		ID_MoonSampler			= Shader.PropertyToID("_MoonSampler");
		ID_OuterSpaceCube		= Shader.PropertyToID("_OuterSpaceCube");
		ID_SunDir				= Shader.PropertyToID("_SunDir");
		ID_MoonMat				= Shader.PropertyToID("_MoonMat");
		ID_BetaR				= Shader.PropertyToID("_BetaR");
		ID_BetaM				= Shader.PropertyToID("_BetaM");
		ID_SkyMultiplier		= Shader.PropertyToID("_SkyMultiplier");
		ID_SunSize				= Shader.PropertyToID("_SunSize");
		ID_MieConst				= Shader.PropertyToID("_MieConst");
		ID_MiePhase_g			= Shader.PropertyToID("_MiePhase_g");
		ID_GroundColor			= Shader.PropertyToID("_GroundColor");
		ID_NightHorizonColor	= Shader.PropertyToID("_NightHorizonColor");
		ID_NightZenithColor		= Shader.PropertyToID("_NightZenithColor");
		ID_MoonInnerCorona		= Shader.PropertyToID("_MoonInnerCorona");
		ID_MoonOuterCorona		= Shader.PropertyToID("_MoonOuterCorona");
		ID_MoonSize				= Shader.PropertyToID("_MoonSize");
		ID_ColorCorrection		= Shader.PropertyToID("_ColorCorrection");
		ID_RotationMatrix		= Shader.PropertyToID("_RotationMatrix");
		ID_OuterSpaceIntensity	= Shader.PropertyToID("_OuterSpaceIntensity");
		ID_StarIntensity		= Shader.PropertyToID("_StarIntensity");
		ID_SimulationDeltaTime	= Shader.PropertyToID("_SimulationDeltaTime");
		#endregion
		
		if (this.m_SunLight == null) {
			GameObject g = GameObject.FindGameObjectWithTag ("MainLight");
			if (g != null) {
				this.m_SunLight = g.transform;

			} else if ((g = GameObject.Find ("Directional Light")) != null) {
				this.m_SunLight = g.transform;
			} else {
				UnityEngine.Debug.Log ("No sun light can be found");
			}
		}

		if (this.m_MoonLight == null) {
			GameObject g = GameObject.Find ("Moon Light");
			if (g != null)
				this.m_MoonLight = g.transform;
			else {
				UnityEngine.Debug.Log ("No moon light can be found");
			}
		}

		// Trilight mode is needed for the separate sky, equator and ground ambient colours that
		// UpdateLighting writes to take effect.
		if (RenderSettings.ambientMode != AmbientMode.Trilight) {
			RenderSettings.ambientMode = AmbientMode.Trilight;
		}

		// The camera has to clear to the skybox for the skybox material set below to be visible.
		if (UnityEngine.Camera.main != null && UnityEngine.Camera.main.clearFlags != UnityEngine.CameraClearFlags.Skybox) {
			UnityEngine.Camera.main.clearFlags = UnityEngine.CameraClearFlags.Skybox;
		}

		// Runs one full update at once so the sky is correct before the first Update; this is the
		// only place UpdateDOF is called.
		UpdateSun ();
		UpdateMoon();
		UpdateSkyboxMaterial();
		UpdateBloom();
		UpdateDOF();
	}

	/// <summary>
	/// Calculates the position of the sun, based on time of day, longitude and latitude.
	/// </summary>
	/// 
	void UpdateSun() {
		// Hour to pitch at 15° per hour minus 90°, so 06:00 → 0° (horizon), 12:00 → 90° and
		// midnight → -90°; longitude and latitude then rotate that around Y and Z.
		float currentTime = m_TimeOfDay * 360f / 24f - 90f;
		m_Euler = Quaternion.Euler (new Vector3 (0, m_Longitude, m_Latitude)) * Quaternion.Euler (currentTime, 0, 0);
			
		if (m_SunLight != null) {
			m_SunLight.transform.rotation = m_Euler;
		}

		// While an info view is open, the sun's pitch is held between 50° and 130° so overlays
		// stay lit. This is skipped when no sun light is assigned.
		if(m_SunLight != null && ColossalFramework.Singleton<InfoManager>.exists && Singleton<InfoManager>.instance.CurrentMode != InfoManager.InfoMode.None) {
			// Because the rotation was just rebuilt from m_Euler, this clamp does not build up
			// across frames; e.g. a pitch of 350° folds to 10° and is then raised to 50°.
			Vector3 localEulerAngles = m_SunLight.localEulerAngles;
            if (localEulerAngles.x < 0f)
            {
                localEulerAngles.x = -localEulerAngles.x;
			}
            else if (localEulerAngles.x > 180f)
            {
                localEulerAngles.x = 360f - localEulerAngles.x;
            }
            localEulerAngles.x = Mathf.Clamp(localEulerAngles.x, 50f, 130f);
			m_SunLight.localEulerAngles = localEulerAngles;
        }

	}

	void UpdateMoon()
	{
		if (m_NightSky == NightSkyOptions.Rotated && m_MoonLight != null) {
			// The moon light's forward is set to the sun direction, so it shines from the side
			// opposite the sun.
			m_MoonLight.forward = this.sunDir;
		}
	}

	public void UpdateSharedAtmosphericProperties()
	{
		// Sets global values, visible to every shader rather than only the skybox material; it
		// needs the IDs from OnEnable.
		Shader.SetGlobalVector (ID_ColorCorrection, colorCorrection);

		Shader.SetGlobalVector (ID_BetaR, betaR_RayleighOffset); // rayleigh coefficicent
		Shader.SetGlobalVector (ID_BetaM, BetaM);
		Shader.SetGlobalVector (ID_MieConst, mieConst);
		Shader.SetGlobalVector (ID_MiePhase_g, miePhase_g);
		Shader.SetGlobalVector (ID_NightHorizonColor, nightHorizonColor);
		Shader.SetGlobalVector (ID_NightZenithColor, nightZenithColor);
		Shader.SetGlobalVector (ID_SunDir, sunDir);
		Shader.SetGlobalVector (ID_SkyMultiplier, skyMultiplier);

		// Exactly one of the HDR_ON / HDR_OFF keywords stays enabled, chosen by m_Tonemapping.
		if (m_Tonemapping) {
			Shader.DisableKeyword ("HDR_OFF");
			Shader.EnableKeyword ("HDR_ON");
		} else {
			Shader.EnableKeyword ("HDR_OFF");
			Shader.DisableKeyword ("HDR_ON");
		}
	}

	/// <summary>
	/// Updates the skybox material based on the current set of variables
	/// </summary>
	void UpdateSkyboxMaterial(){
		// Accessing skyboxMaterial creates the material on first use; it is assigned to
		// RenderSettings only when it differs, e.g. after OnDisable destroyed the previous one.
		if (RenderSettings.skybox != skyboxMaterial) {
			RenderSettings.skybox = skyboxMaterial;
		}

		// Global values are set first, then the values for each material.
		UpdateSharedAtmosphericProperties ();

		skyboxMaterial.SetTexture (ID_MoonSampler, this.m_MoonTexture);
		skyboxMaterial.SetTexture (ID_OuterSpaceCube, this.m_OuterSpaceCubemap);
		skyboxMaterial.SetMatrix (ID_MoonMat, moonMatrix);
		skyboxMaterial.SetFloat (ID_SunSize, 32f / m_SunSize); 	// Better sun scaling, to match sun disc match default unity value.
		skyboxMaterial.SetVector (ID_GroundColor, bottomTint);
		skyboxMaterial.SetVector (ID_MoonInnerCorona, moonInnerCorona);
		skyboxMaterial.SetVector (ID_MoonOuterCorona, moonOuterCorona);
		skyboxMaterial.SetFloat (ID_MoonSize, m_MoonSize);

		// In Rotated mode the skybox takes the sun's world-to-local matrix and the stars its
		// local-to-world (the inverse); otherwise both use identity.
		if (this.m_SunLight != null && m_NightSky == NightSkyOptions.Rotated) {
			//材质贴图随着天空的旋转角度来计算
			skyboxMaterial.SetMatrix (ID_RotationMatrix, this.m_SunLight.worldToLocalMatrix);
		} else {
			//材质贴图随着天空的旋转角度恒定不变
			skyboxMaterial.SetMatrix (ID_RotationMatrix, Matrix4x4.identity);
		}

		skyboxMaterial.SetFloat(ID_OuterSpaceIntensity, m_OuterSpaceIntensity);

		if (starMaterial != null) {

			// Delta time is sent only while the simulation manager exists; otherwise the material
			// keeps its last value.
			if (ColossalFramework.Singleton<SimulationManager>.exists) {
				starMaterial.SetFloat (ID_SimulationDeltaTime, Singleton<SimulationManager>.instance.m_simulationTimeDelta);
			}

			starMaterial.SetFloat (ID_StarIntensity, starsBrightness);
			
			if (this.m_SunLight != null && m_NightSky == NightSkyOptions.Rotated) {
				starMaterial.SetMatrix (ID_RotationMatrix, this.m_SunLight.localToWorldMatrix);
			} else {
				starMaterial.SetMatrix (ID_RotationMatrix, Matrix4x4.identity);
			}
		}
	}

	private void Update() {

		Refresh();
	}

	public void Refresh() {
		// Wraps the hour: 24 or more resets to 0, and a negative hour jumps to 24, which the next
		// call then resets to 0.
		if (this.m_TimeOfDay >= 24.0f) {
			this.m_TimeOfDay = 0;
		}
		
		if (this.m_TimeOfDay < 0.0f) {
			this.m_TimeOfDay = 24.0f;
		}


		UpdateSun();
		UpdateMoon();
		UpdateSkyboxMaterial();
		UpdateBloom();
		UpdateFilmGrain();
		UpdateLighting ();

		if (Singleton<RenderManager>.exists) {
			// Passes the hours since 06:00 before noon and the hours until 18:00 after it, peaking
			// at 6 at noon: 09:00 and 15:00 both give 3, and midnight gives -6.
			if (m_TimeOfDay < 12.0f) {
				Singleton<RenderManager>.instance.lightSystem.SetDaylightIntensity (this.m_TimeOfDay - 6.0f);
			} else {
				Singleton<RenderManager>.instance.lightSystem.SetDaylightIntensity (18.0f - this.m_TimeOfDay);
			}
		}
	}

	private void LateUpdate() {
		if (nightSkyEnabled && starsMesh != null && starMaterial != null) {
			// Stars are drawn only while the sun is low (sunDir.y below 0.2), at the origin on
			// layer 0; DrawMesh covers one frame, so this repeats every frame.
			if(sunDir.y < 0.2f){
				Graphics.DrawMesh (starsMesh, Vector3.zero, Quaternion.identity, starMaterial, 0);
			}
		}
	}

	private void OnDisable()
	{
		// Frees the lazily built mesh and materials; their getters build them again on next use.
		if (this.m_StarsMesh != null) {
			DestroyImmediate (this.m_StarsMesh);
		}

		if (this.m_StarsMaterial != null) {
			DestroyImmediate (this.m_StarsMaterial);
		}

		if (this.m_SkyboxMaterial != null) {
			DestroyImmediate (this.m_SkyboxMaterial);
		}

	}

	/// <summary>
	/// Shifts an ambient colour by up to ±offsetRange per channel according to Rayleigh colour and
	/// time of day, then blends by Rayleigh strength and multiplies by exposure.
	/// </summary>
	Color ApplyColorOffset (Color currentColor, float offsetRange, float rayleighOffsetRange, bool IsGround) {
		// Ambient Color - Offsets
		Vector3 betaRInverseNormalized = BetaR * 1000f;
		Vector3 offsetRangeDeviation = new Vector3(0.5f, 0.5f, 0.5f);
		// The deviation for each channel is the scaled Rayleigh coefficient over a fixed divisor
		// for that channel, halved; a value of 0.5 means no shift.
		offsetRangeDeviation = new Vector3(betaRInverseNormalized.x / 5.81f * 0.5f, betaRInverseNormalized.y / 13.57f * 0.5f, betaRInverseNormalized.z / 33.13f * 0.5f);

		if (!IsGround) {
			// Sky and equator, but not ground, move toward the mirrored deviation |1 - d| when
			// SunsetTime is low and keep d when it is 1.
			offsetRangeDeviation = Vector3.Lerp (new Vector3 (Mathf.Abs (1f - offsetRangeDeviation.x), Mathf.Abs (1f - offsetRangeDeviation.y), Mathf.Abs (1f - offsetRangeDeviation.z)), offsetRangeDeviation, SunsetTime);
		}

		// At night (DayTime 0) the deviation becomes 0.5 in every channel, so the Lerp below
		// returns the gradient colour unchanged.
		offsetRangeDeviation = Vector3.Lerp (new Vector3 (0.5f, 0.5f, 0.5f), offsetRangeDeviation, DayTime);
		Vector3 offsetAbsolute, adjustedColor;
		offsetAbsolute = new Vector3();
		offsetAbsolute = new Vector3 (Mathf.Lerp (currentColor.r - offsetRange, currentColor.r + offsetRange, offsetRangeDeviation.x), Mathf.Lerp (currentColor.g - offsetRange, currentColor.g + offsetRange, offsetRangeDeviation.y), Mathf.Lerp (currentColor.b - offsetRange, currentColor.b + offsetRange, offsetRangeDeviation.z));

		adjustedColor = new Vector3 (offsetAbsolute.x / betaRInverseNormalized.x, offsetAbsolute.y / betaRInverseNormalized.y, offsetAbsolute.z / betaRInverseNormalized.z) * 4f;
		// Below R = 1 the colour fades toward black in proportion to R; above it, it moves toward
		// adjustedColor by (R - 1) / 4 × rayleighOffsetRange, e.g. R = 5 with range 0.7 gives 0.7.
		// At exactly R = 1 the colour is untouched.
		offsetAbsolute = (m_RayleighScattering < 1f ? Vector3.Lerp (Vector3.zero, offsetAbsolute, m_RayleighScattering) 
		                                          : Vector3.Lerp (offsetAbsolute, adjustedColor, ((Mathf.Max (0, m_RayleighScattering - 1) / 4) * rayleighOffsetRange)));
		return new Color (offsetAbsolute.x, offsetAbsolute.y, offsetAbsolute.z, 1) * m_Exposure;
	}

	void UpdateLighting() {
		// Bias grows with shadow distance: 4000 → 0.2 → 0.2 × 1.0 - 0.01 = 0.19, doubled to 0.38
		// with one cascade or ×1.5 = 0.285 with two, and never below 0.01 before those
		// multipliers.
		float shadowDistance = QualitySettings.shadowDistance * 0.00005f;
		float shadowBias = Mathf.Max (0.01f, (shadowDistance * (1.2f - shadowDistance) - 0.01f));
		if (QualitySettings.shadowCascades <= 1) {
			shadowBias *= 2f;
		} else if (QualitySettings.shadowCascades <= 2) {
			shadowBias *= 1.5f;
		}

		// While an info view is open, ambient and sun take the info view's colours, the moon is
		// turned off and the sun is always the main light.
		if (ColossalFramework.Singleton<InfoManager>.exists && Singleton<InfoManager>.instance.CurrentMode != InfoManager.InfoMode.None && Singleton<InfoManager>.instance.m_properties != null) {
			RenderSettings.ambientSkyColor = Singleton<InfoManager>.instance.m_properties.m_ambientColor;
			RenderSettings.ambientEquatorColor = Singleton<InfoManager>.instance.m_properties.m_ambientColor;
			RenderSettings.ambientGroundColor = Singleton<InfoManager>.instance.m_properties.m_ambientColor;
			if(sunLightSource != null) {
				float minAngle = Mathf.Max(0.01f, this.sunDir.y);
				// Intensity rises as the sun gets lower: sunDir.y 0.25 gives 0.875 / 0.5 ≈ 1.75×
				// the info intensity, and flooring y at 0.01 caps it near 8.75×.
				minAngle = 0.8752397f / Mathf.Sqrt(minAngle);
				sunLightSource.shadowBias = shadowBias;
				sunLightSource.intensity = Singleton<InfoManager>.instance.m_properties.m_lightIntensity * minAngle;
				sunLightSource.color = Singleton<InfoManager>.instance.m_properties.m_lightColor;
				sunLightSource.enabled = true;
			}
			if(moonLightSource != null) {
				moonLightSource.enabled = false;
			}

			if(Singleton<RenderManager>.exists) {
				Singleton<RenderManager>.instance.MainLight = sunLightSource;
			}
		}
		else {
			// Update the Ambient Sky colors.
			RenderSettings.ambientSkyColor = currentSkyColor;
			RenderSettings.ambientEquatorColor = currentEquatorColor;
			RenderSettings.ambientGroundColor = currentGroundColor;

			if (sunLightSource != null) {
				sunLightSource.shadowBias = shadowBias;
				sunLightSource.intensity = m_Exposure * m_SunIntensity * DayTime;
				sunLightSource.color = currentLightColor * DayTime;
				// The sun is off before 0.24 (05:45.6) and after 0.76 (18:14.4), while the moon is
				// off between 0.26 and 0.74, so both lights are on in the short overlaps around
				// dawn and dusk.
				if(normalizedTimeOfDay < 0.24f || normalizedTimeOfDay > 0.76f) {
					sunLightSource.enabled = false;
				}
				else {
					sunLightSource.enabled = true;
				}
			}

			if (moonLightSource != null) {
				moonLightSource.shadowBias = shadowBias;
				moonLightSource.intensity = m_Exposure * m_MoonIntensity * NightTime;
				moonLightSource.color = currentLightColor * NightTime;
				if(normalizedTimeOfDay > 0.26f && normalizedTimeOfDay < 0.74f) {
					moonLightSource.enabled = false;
				}
				else {
					moonLightSource.enabled = true;
				}
			}

			if(Singleton<RenderManager>.exists) {
				// The main light switches at exactly 06:00 and 18:00, inside those overlaps, so
				// the light chosen is always one that was just enabled.
				if(normalizedTimeOfDay < 0.25f || normalizedTimeOfDay > 0.75f) {
					Singleton<RenderManager>.instance.MainLight = moonLightSource;
				}
				else {
					Singleton<RenderManager>.instance.MainLight = sunLightSource;
				}
			}


		}
	}

	void UpdateBloom() {
		if (null != this.bloom) {
			// The curves are evaluated with the raw hour.
			this.bloom.bloomIntensity = this.m_bloomIntensity.Evaluate(m_TimeOfDay);
			this.bloom.bloomThreshold = this.m_bloomThreshold.Evaluate(m_TimeOfDay);
			this.bloom.sepBlurSpread = this.m_bloomSampleDistance.Evaluate(m_TimeOfDay);
		}
	}

	void UpdateDOF() {
		if (null != this.depthOfField) {
			// Moves from the day to the night threshold by NightTime; at the horizon NightTime is
			// 0.261.
			this.depthOfField.dx11BokehThreshold = Mathf.Lerp (this.m_DayBokehTreshold, this.m_NightBokehTreshold, this.NightTime);
		}
	}

	void UpdateFilmGrain() {
		if (null != this.filmGrain) {
			// The amount scalar follows the hour curve and is applied only when the main camera
			// has the effect.
			this.filmGrain.m_AmountScalar = this.m_filmGrainAmountScalar.Evaluate (this.m_TimeOfDay);
		}
	}

	#region Sub Class
	/// <summary>
	/// Creates the star field mesh.
	/// </summary>
	static class Starfield
	{
		/// <summary>
		/// One decoded star record: a direction that is scaled by farClip when placed, and a colour
		/// whose alpha holds a brightness value.
		/// </summary>
		struct Star
		{
			public Vector3 position;
			public Color color;
		}

		// Vertex declaration for generating quads to be used as star billboards.
		static Mesh CreateQuad(float size)
		{
			// Quad centred on the origin in the XY plane with side 2 × size; the billboard matrix
			// later maps its Z onto the star direction.
			float s = size;
			Vector3[] vertices = new Vector3[]
			{
				new Vector3( 1,  1, 0) * s,
				new Vector3(-1,  1, 0) * s,
				new Vector3( 1, -1, 0) * s,
				new Vector3(-1, -1, 0) * s
			};

			Vector2[] uv = new Vector2[]
			{
				new Vector2(0, 1), new Vector2(1, 1),
				new Vector2(0, 0), new Vector2(1, 0)
			};

			int[] indices = new int[]
			{
				0, 2, 1,
				2, 3, 1
			};

			Mesh quad = new Mesh();
			quad.vertices = vertices;
			quad.uv = uv;
			quad.triangles = indices;
			quad.RecalculateNormals();

			return quad;
		}

		// Matrix calculations for 'rotating' generated quads to a camera-faced view so we can display animated star billboards.
		static Matrix4x4 BillboardMatrix(Vector3 particlePosition)
		{
			// Builds a basis with Z along the line from the origin to the star, so the quad faces
			// the centre; column 3 places it at the star.
			Vector3 v = particlePosition - Vector3.zero;
			v.Normalize();

			Vector3 v1 = Vector3.Cross(v, Vector3.up);
			v1.Normalize();

			Vector3 v2 = Vector3.Cross(v1, v);

			Matrix4x4 matrix;
			matrix = new Matrix4x4();
			matrix.SetColumn(0, v1);
			matrix.SetColumn(1, v2);
			matrix.SetColumn(2, v);
			matrix.SetColumn(3, particlePosition);

			return matrix;
		}

		// Mesh creation for all the little guys blinking in the night sky.
		public static Mesh Create()
		{
			var starQuadsInstances = new List<CombineInstance>();

			// Uses the main camera's far plane minus 10, else the current camera's far plane, else
			// 990; starScale is 1% of it, e.g. 990 → 9.9.
			float farClip = ((Camera.main != null) ? Camera.main.farClipPlane - 10f : ((Camera.current != null) ? Camera.current.farClipPlane : 1000f - 10f));
			float starScale = farClip / 100f;

			// Expects at least 9110 records of six floats (24 bytes each), 218,640 bytes in all.
			TextAsset t = Resources.Load<TextAsset>("StarsData");

			if (t == null)
			{
				Debug.Log("Can't find or read StarsData.bytes file.");
				return null;
			}

			Star[] stars = new Star[9110];
			using (BinaryReader reader = new BinaryReader(new MemoryStream(t.bytes)))
			{
				for (int i = 0; i < 9110; i++)
				{
					stars[i].position.x = reader.ReadSingle();
					// Stored as x, z, y; x and z are then negated.
					stars[i].position.z = reader.ReadSingle();
					stars[i].position.y = reader.ReadSingle();
					stars[i].position = Vector3.Scale(stars[i].position, new Vector3(-1f, 1f, -1f));
					stars[i].color.r = reader.ReadSingle();
					stars[i].color.g = reader.ReadSingle();
					stars[i].color.b = reader.ReadSingle();
					// Alpha is a weighted sum of rgb with weights 0.22, 0.707 and 0.071, and it is
					// the value the cull below tests.
					float diff = Vector3.Dot(new Vector3(stars[i].color.r, stars[i].color.g, stars[i].color.b), new Vector3(0.22f, 0.707f, 0.071f));
					stars[i].color.a = diff;

					// cull stars too faint or too bright
					if (stars[i].color.a < 0.0162f || stars[i].color.a > 2.2f)
					{
						continue;
					}

					var starQuad = new CombineInstance();

					// Each kept star gets its own quad with four identical vertex colours, merged
					// below.
					starQuad.mesh = CreateQuad(starScale);

					starQuad.transform = BillboardMatrix(stars[i].position * farClip);

					Color[] starColor;
					starColor = new Color[]{
						stars[i].color, stars[i].color,
						stars[i].color, stars[i].color
					};

					starQuad.mesh.colors = starColor;

					starQuadsInstances.Add(starQuad);
				}

				Mesh mesh = new Mesh();
				mesh.name = "StarFieldMesh";
				// At most 9110 quads × 4 vertices = 36,440, below the 65,535 vertices a 16-bit
				// index buffer can address.
				mesh.CombineMeshes(starQuadsInstances.ToArray());

				foreach (var guy in starQuadsInstances)
				{
					// The temporary per-star quads are destroyed once merged.
					Destroy(guy.mesh);
				}

				// Very large bounds keep the star mesh from being frustum-culled, and
				// HideAndDontSave keeps it out of the saved scene.
				mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2E+09f);
				mesh.hideFlags = HideFlags.HideAndDontSave;
				return mesh;
			}
		}
	}
	#endregion

}
