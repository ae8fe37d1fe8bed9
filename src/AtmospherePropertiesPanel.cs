/*
 * Edits the sun, moon and sky settings held in DayNightProperties.instance through sliders, color
 * fields and a texture sprite, and can restore them from a snapshot. On each level load,
 * OnLevelLoaded detaches the handlers, copies the live values into the controls, stores the same
 * values in m_Defaults, then attaches the handlers again. From then on each control change writes
 * straight back to DayNightProperties. The reset methods only set controls, so the bound change
 * handlers carry the restored values on. Show and Hide slide the panel vertically against its
 * parent's bottom edge.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class AtmospherePropertiesPanel : HeightmapPanel
{
    /// <summary>
    /// Tints applied to the moon texture sprite's parent when the mouse enters (m_HoverColor) and
    /// leaves (m_NormalColor) the sprite.
    /// </summary>
    public Color32 m_NormalColor;
    public Color32 m_HoverColor;

    /// <summary>
    /// Extra distance below the parent's bottom edge where the show animation starts and the hide
    /// animation ends.
    /// </summary>
    public float m_SafeMargin = 20f;
    /// <summary>
    /// Duration handed to each AnimatedFloat in Show and Hide.
    /// </summary>
    public float m_ShowHideTime = 0.3f;
    public EasingType m_ShowEasingType = EasingType.QuartEaseOut;
    public EasingType m_HideEasingType = EasingType.QuartEaseOut;

    /// <summary>
    /// Snapshot taken at each level load, keyed by strings; every Get key in the reset methods must
    /// match a Store key in OnLevelLoaded exactly.
    /// </summary>
    private ValueStorage m_Defaults;

    /// <summary>
    /// These control references are assigned only by UnBindActions and BindActions, so they stay
    /// unset until the first level load; the reset methods depend on that load having happened.
    /// </summary>
    private UISlider m_Longitude;
    private UISlider m_Latitude;
    private UISlider m_SunSize;
    private UISlider m_SunAnisotropy;

    private UISlider m_MoonSize;
    private UITextureSprite m_MoonTexture;
    private UIColorField m_InnerCoronaColor;
    private UIColorField m_OuterCoronaColor;
    private UISlider m_InnerCoronaIntensity;
    private UISlider m_OuterCoronaIntensity;

    private UISlider m_Rayleight;
    private UISlider m_Mie;
    private UISlider m_Exposure;
    private UISlider m_StarsIntensity;
    private UISlider m_OuterSpaceIntensity;
    private UIColorField m_SkyTint;
    private UIColorField m_NightHorizonColor;
    private UIColorField m_EarlyNightZenithColor;
    private UIColorField m_LateNightZenithColor;

    private UIButton m_ResetSunButton;
    private UIButton m_ResetMoonButton;
    private UIButton m_ResetSkyButton;

    /// <summary>
    /// A new ValueStorage on each enable drops any earlier snapshot. Subscribing here and
    /// unsubscribing in OnDisable keeps one level-loaded subscription per enable.
    /// </summary>
    private void OnEnable()
    {
        m_Defaults = new ValueStorage();
        Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
    }
    
    private void OnDisable()
    {
        Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
    }

    /// <summary>
    /// UnBindActions must run first. It both looks up the controls, which may still be unset, and
    /// detaches every handler. This keeps the value copies below from writing back into
    /// DayNightProperties, and keeps BindActions from stacking a second subscription on a reload.
    /// </summary>
    void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {       
        UnBindActions();

        // show the current values
        m_Longitude.value = DayNightProperties.instance.m_Longitude;
        m_Latitude.value = DayNightProperties.instance.m_Latitude;
        m_SunSize.value = DayNightProperties.instance.m_SunSize;
        m_SunAnisotropy.value = DayNightProperties.instance.m_SunAnisotropyFactor;

        m_MoonSize.value = DayNightProperties.instance.m_MoonSize;
        m_MoonTexture.texture = DayNightProperties.instance.m_MoonTexture;
        m_InnerCoronaColor.selectedColor = DayNightProperties.instance.m_MoonInnerCorona;
        m_OuterCoronaColor.selectedColor = DayNightProperties.instance.m_MoonOuterCorona;
        // Corona intensity is the alpha channel of the corona color, so one Color carries both the
        // tint and its strength.
        m_InnerCoronaIntensity.value = DayNightProperties.instance.m_MoonInnerCorona.a;
        m_OuterCoronaIntensity.value = DayNightProperties.instance.m_MoonOuterCorona.a;

        m_Rayleight.value = DayNightProperties.instance.m_RayleighScattering;
        m_Mie.value = DayNightProperties.instance.m_MieScattering;
        m_Exposure.value = DayNightProperties.instance.m_Exposure;
        m_StarsIntensity.value = DayNightProperties.instance.m_StarsIntensity;
        m_OuterSpaceIntensity.value = DayNightProperties.instance.m_OuterSpaceIntensity;
        m_SkyTint.selectedColor = DayNightProperties.instance.m_SkyTint;
        m_NightHorizonColor.selectedColor = DayNightProperties.instance.m_NightHorizonColor;
        // The early and late night controls show color keys 2 and 3 of the night zenith gradient,
        // which requires that gradient to have at least four color keys.
        m_EarlyNightZenithColor.selectedColor = DayNightProperties.instance.m_NightZenithColor.colorKeys[2].color;
        m_LateNightZenithColor.selectedColor = DayNightProperties.instance.m_NightZenithColor.colorKeys[3].color;

        // store the default values
        m_Defaults.Store("longitude", DayNightProperties.instance.m_Longitude);
        m_Defaults.Store("latitude", DayNightProperties.instance.m_Latitude);
        m_Defaults.Store("sunSize", DayNightProperties.instance.m_SunSize);
        m_Defaults.Store("sunAnisotropy", DayNightProperties.instance.m_SunAnisotropyFactor);

        m_Defaults.Store("moonSize", DayNightProperties.instance.m_MoonSize);
        // The explicit type argument stores the texture as Texture, the same type argument
        // ResetMoon reads it back with.
        m_Defaults.Store<Texture>("moonTex", DayNightProperties.instance.m_MoonTexture);
        // The full corona color, alpha included, is stored; ResetMoon's color handler uses only
        // its RGB, and the alpha comes back through the separately stored intensity.
        m_Defaults.Store("innerCoronaColor", DayNightProperties.instance.m_MoonInnerCorona);
        m_Defaults.Store("outerCoronaColor", DayNightProperties.instance.m_MoonOuterCorona);          
        m_Defaults.Store("innerCoronaIntensity", DayNightProperties.instance.m_MoonInnerCorona.a);
        m_Defaults.Store("outerCoronaIntensity", DayNightProperties.instance.m_MoonOuterCorona.a);

        m_Defaults.Store("rayleigh", DayNightProperties.instance.m_RayleighScattering);
        m_Defaults.Store("mie", DayNightProperties.instance.m_MieScattering);
        m_Defaults.Store("exposure", DayNightProperties.instance.m_Exposure);
        m_Defaults.Store("starsIntensity", DayNightProperties.instance.m_StarsIntensity);
        m_Defaults.Store("spaceIntensity", DayNightProperties.instance.m_OuterSpaceIntensity);
        m_Defaults.Store("skyTint", DayNightProperties.instance.m_SkyTint);
        m_Defaults.Store("nightHorizonColor", DayNightProperties.instance.m_NightHorizonColor);
        m_Defaults.Store("earlyNightColor", DayNightProperties.instance.m_NightZenithColor.colorKeys[2].color);
        m_Defaults.Store("lateNightColor", DayNightProperties.instance.m_NightZenithColor.colorKeys[3].color);        

        // bind the actions
        BindActions();
    }

    /// <summary>
    /// Null is passed for the component and mouse arguments because the reset methods never read
    /// them.
    /// </summary>
    public void ResetAll()
    {
        ResetSun(null, null);
        ResetMoon(null, null);
        ResetSky(null, null);
    }

    /// <summary>
    /// Only the sliders are set; the new values reach DayNightProperties through the
    /// eventValueChanged handlers bound in BindActions.
    /// </summary>
    public void ResetSun(UIComponent c, UIMouseEventParameter p)
    {
        m_Longitude.value = m_Defaults.Get<float>("longitude");
        m_Latitude.value = m_Defaults.Get<float>("latitude");
        m_SunSize.value = m_Defaults.Get<float>("sunSize");
        m_SunAnisotropy.value = m_Defaults.Get<float>("sunAnisotropy");
    }

    /// <summary>
    /// Colors are restored before intensities. For a moment the color handler combines the restored
    /// RGB with the current slider alpha. For example, it might give (r,g,b,0.9) while the stored
    /// intensity is 0.4. The intensity handler then corrects this on the next line.
    /// </summary>
    public void ResetMoon(UIComponent c, UIMouseEventParameter p)
    {             
        m_MoonSize.value = m_Defaults.Get<float>("moonSize");
        m_MoonTexture.texture = m_Defaults.Get<Texture>("moonTex");
        m_InnerCoronaColor.selectedColor = m_Defaults.Get<Color>("innerCoronaColor");
        m_OuterCoronaColor.selectedColor = m_Defaults.Get<Color>("outerCoronaColor");
        m_InnerCoronaIntensity.value = m_Defaults.Get<float>("innerCoronaIntensity");
        m_OuterCoronaIntensity.value = m_Defaults.Get<float>("outerCoronaIntensity");             
    }

    /// <summary>
    /// Restoring the two zenith colors goes through the gradient-key handlers, so keys 1 and 2 and
    /// then keys 0 and 3 are rewritten.
    /// </summary>
    public void ResetSky(UIComponent c, UIMouseEventParameter p)
    {
        m_Rayleight.value = m_Defaults.Get<float>("rayleigh");
        m_Mie.value = m_Defaults.Get<float>("mie");
        m_Exposure.value = m_Defaults.Get<float>("exposure");
        m_StarsIntensity.value = m_Defaults.Get<float>("starsIntensity");
        m_OuterSpaceIntensity.value = m_Defaults.Get<float>("spaceIntensity");
        m_SkyTint.selectedColor = m_Defaults.Get<Color>("skyTint");
        m_NightHorizonColor.selectedColor = m_Defaults.Get<Color>("nightHorizonColor");
        m_EarlyNightZenithColor.selectedColor = m_Defaults.Get<Color>("earlyNightColor");
        m_LateNightZenithColor.selectedColor = m_Defaults.Get<Color>("lateNightColor");
    }

    private void OnAssignLongitude(UIComponent c, float v)
    {
        DayNightProperties.instance.m_Longitude = v;
    }

    private void OnAssignLatitude(UIComponent c, float v)
    {
        DayNightProperties.instance.m_Latitude = v;
    }

    private void OnAssignRayleight(UIComponent c, float v)
    {
        DayNightProperties.instance.m_RayleighScattering = v;
    }

    private void OnAssignMie(UIComponent c, float v)
    {
        DayNightProperties.instance.m_MieScattering = v;
    }

    private void OnAssignExposure(UIComponent c, float v)
    {
        DayNightProperties.instance.m_Exposure = v;
    }

    private void OnAssignSunSize(UIComponent c, float v)
    {
        DayNightProperties.instance.m_SunSize = v;
    }

    private void OnAssignMoonSize(UIComponent c, float v)
    {
        DayNightProperties.instance.m_MoonSize = v;
    }

    private void OnAssignSunAnisotropy(UIComponent c, float v)
    {
        DayNightProperties.instance.m_SunAnisotropyFactor = v;
    }

    private void OnAssignStarsIntensity(UIComponent c, float v)
    {
        DayNightProperties.instance.m_StarsIntensity = v;
    }

    private void OnAssignOuterSpaceIntensity(UIComponent c, float v)
    {
        DayNightProperties.instance.m_OuterSpaceIntensity = v;
    }    

    /// <summary>
    /// The explicit cast throws InvalidCastException for a Texture that is not a Texture2D. Clamp
    /// wrap mode is set on the texture object itself, so sampling outside 0..1 repeats edge pixels
    /// instead of tiling.
    /// </summary>
    private void OnAssignMoonTexture(UIComponent c, Texture t)
    {
        DayNightProperties.instance.m_MoonTexture = (Texture2D)t;
        DayNightProperties.instance.m_MoonTexture.wrapMode = TextureWrapMode.Clamp;
    }

    /// <summary>
    /// RGB comes from the picker and alpha from the intensity slider. For example, a pick of (1,
    /// 0.8, 0.6) with the slider at 0.4 stores (1, 0.8, 0.6, 0.4).
    /// </summary>
    private void OnInnerCoronaChanged(UIComponent c, Color t)
    {
        DayNightProperties.instance.m_MoonInnerCorona = new Color(t.r, t.g, t.b, m_InnerCoronaIntensity.value);
    }

    /// <summary>
    /// The reverse of the color handler: it keeps the picked RGB and replaces only the alpha with
    /// the slider value.
    /// </summary>
    private void OnInnerCoronaIntensityChanged(UIComponent c, float v)
    {
        DayNightProperties.instance.m_MoonInnerCorona = new Color(m_InnerCoronaColor.selectedColor.r, m_InnerCoronaColor.selectedColor.g, m_InnerCoronaColor.selectedColor.b, v);
    }

    private void OnOuterCoronaChanged(UIComponent c, Color t)
    {
        DayNightProperties.instance.m_MoonOuterCorona = new Color(t.r, t.g, t.b, m_OuterCoronaIntensity.value);
    }

    private void OnOuterCoronaIntensityChanged(UIComponent c, float v)
    {
        DayNightProperties.instance.m_MoonOuterCorona = new Color(m_OuterCoronaColor.selectedColor.r, m_OuterCoronaColor.selectedColor.g, m_OuterCoronaColor.selectedColor.b, v);
    }    

    private void OnHorizonColorChanged(UIComponent c, Color t)
    {
        DayNightProperties.instance.m_NightHorizonColor = t;
    }

    private void OnSkyTintChanged(UIComponent c, Color t)
    {
        DayNightProperties.instance.m_SkyTint = t;
    }    

    /// <summary>
    /// Gradient.colorKeys returns a copy, so the edited array has to be written back with SetKeys;
    /// the alpha keys are passed through unchanged.
    /// </summary>
    private void OnZenithEarlyNightColorChanged(UIComponent c, Color t)
    {
        var keys = DayNightProperties.instance.m_NightZenithColor.colorKeys;
        var alphaKeys = DayNightProperties.instance.m_NightZenithColor.alphaKeys;

        // Keys 1 and 2 get the same color, giving a flat span between them; the display in
        // OnLevelLoaded reads key 2.
        keys[1].color = t;
        keys[2].color = t;
        DayNightProperties.instance.m_NightZenithColor.SetKeys(keys, alphaKeys);
    }

    private void OnZenithLateNightColorChanged(UIComponent c, Color t)
    {
        var keys = DayNightProperties.instance.m_NightZenithColor.colorKeys;
        var alphaKeys = DayNightProperties.instance.m_NightZenithColor.alphaKeys;

        // The late color is written to both the first and the fourth key; the display in
        // OnLevelLoaded reads key 3.
        keys[0].color = t;
        keys[3].color = t;
        DayNightProperties.instance.m_NightZenithColor.SetKeys(keys, alphaKeys);
    }

    /// <summary>
    /// Controls are found by name path, panel section ("Sun", "Moon", "Sky") then row then
    /// "Slider", "Value" or "Texture". These names must match the UI hierarchy. Removing a delegate
    /// that was never added is a no-op, so this also works on the first load.
    /// </summary>
    private void UnBindActions()
    {
        // sun
        var p = Find("Sun");
        m_ResetSunButton = p.Find<UIButton>("Reset");
        m_ResetSunButton.eventClick -= ResetSun;

        m_Longitude = p.Find("Longitude").Find<UISlider>("Slider");
        m_Longitude.eventValueChanged -= OnAssignLongitude;

        m_Latitude = p.Find("Latitude").Find<UISlider>("Slider");
        m_Latitude.eventValueChanged -= OnAssignLatitude;

        m_SunSize = p.Find("SunSize").Find<UISlider>("Slider");
        m_SunSize.eventValueChanged -= OnAssignSunSize;

        m_SunAnisotropy = p.Find("SunAnisotropy").Find<UISlider>("Slider");
        m_SunAnisotropy.eventValueChanged -= OnAssignSunAnisotropy;

        // moon
        p = Find("Moon");
        m_ResetMoonButton = p.Find<UIButton>("Reset");
        m_ResetMoonButton.eventClick -= ResetMoon;

        m_MoonSize = p.Find("MoonSize").Find<UISlider>("Slider");
        m_MoonSize.eventValueChanged -= OnAssignMoonSize;

        m_MoonTexture = p.Find("MoonTexture").Find<UITextureSprite>("Texture");
        m_MoonTexture.eventMouseEnter -= OnHoverTexture;
        m_MoonTexture.eventMouseLeave -= OnUnhoverTexture;
        m_MoonTexture.eventClick -= OnTextureClicked;
        m_MoonTexture.eventTextureChanged -= OnAssignMoonTexture;

        m_InnerCoronaColor = p.Find("InnerCorona").Find<UIColorField>("Value");
        m_InnerCoronaColor.eventSelectedColorChanged -= OnInnerCoronaChanged;

        // The InnerCorona row holds both the color field ("Value") and its intensity slider
        // ("Slider"); OuterCorona is laid out the same way.
        m_InnerCoronaIntensity = p.Find("InnerCorona").Find<UISlider>("Slider");
        m_InnerCoronaIntensity.eventValueChanged -= OnInnerCoronaIntensityChanged;

        m_OuterCoronaColor = p.Find("OuterCorona").Find<UIColorField>("Value");
        m_OuterCoronaColor.eventSelectedColorChanged -= OnOuterCoronaChanged;

        m_OuterCoronaIntensity = p.Find("OuterCorona").Find<UISlider>("Slider");
        m_OuterCoronaIntensity.eventValueChanged -= OnOuterCoronaIntensityChanged;

        // sky
        p = Find("Sky");
        m_ResetSkyButton = p.Find<UIButton>("Reset");
        m_ResetSkyButton.eventClick -= ResetSky;

        m_Rayleight = p.Find("Rayleight").Find<UISlider>("Slider");
        m_Rayleight.eventValueChanged -= OnAssignRayleight;

        m_Mie = p.Find("Mie").Find<UISlider>("Slider");
        m_Mie.eventValueChanged -= OnAssignMie;

        m_Exposure = p.Find("Exposure").Find<UISlider>("Slider");
        m_Exposure.eventValueChanged -= OnAssignExposure;

        m_StarsIntensity = p.Find("StarsIntensity").Find<UISlider>("Slider");
        m_StarsIntensity.eventValueChanged -= OnAssignStarsIntensity;

        m_OuterSpaceIntensity = p.Find("OuterSpaceIntensity").Find<UISlider>("Slider");
        m_OuterSpaceIntensity.eventValueChanged -= OnAssignOuterSpaceIntensity;

        m_SkyTint = p.Find("SkyTint").Find<UIColorField>("Value");
        m_SkyTint.eventSelectedColorChanged -= OnSkyTintChanged;

        m_NightHorizonColor = p.Find("NightHorizonColor").Find<UIColorField>("Value");
        m_NightHorizonColor.eventSelectedColorChanged -= OnHorizonColorChanged;

        m_EarlyNightZenithColor = p.Find("EarlyNightZenithColor").Find<UIColorField>("Value");
        m_EarlyNightZenithColor.eventSelectedColorChanged -= OnZenithEarlyNightColorChanged;

        m_LateNightZenithColor = p.Find("LateNightZenithColor").Find<UIColorField>("Value");
        m_LateNightZenithColor.eventSelectedColorChanged -= OnZenithLateNightColorChanged;
    }

    /// <summary>
    /// Mirrors UnBindActions with += on the same components. Calling it twice without UnBindActions
    /// in between would make each handler run twice per change.
    /// </summary>
    private void BindActions()
    {
        // sun
        var p = Find("Sun");
        m_ResetSunButton = p.Find<UIButton>("Reset");
        m_ResetSunButton.eventClick += ResetSun;

        m_Longitude = p.Find("Longitude").Find<UISlider>("Slider");
        m_Longitude.eventValueChanged += OnAssignLongitude;

        m_Latitude = p.Find("Latitude").Find<UISlider>("Slider");
        m_Latitude.eventValueChanged += OnAssignLatitude;

        m_SunSize = p.Find("SunSize").Find<UISlider>("Slider");        
        m_SunSize.eventValueChanged += OnAssignSunSize;

        m_SunAnisotropy = p.Find("SunAnisotropy").Find<UISlider>("Slider");
        m_SunAnisotropy.eventValueChanged += OnAssignSunAnisotropy;

        // moon
        p = Find("Moon");
        m_ResetMoonButton = p.Find<UIButton>("Reset");
        m_ResetMoonButton.eventClick += ResetMoon;

        m_MoonSize = p.Find("MoonSize").Find<UISlider>("Slider");
        m_MoonSize.eventValueChanged += OnAssignMoonSize;

        m_MoonTexture = p.Find("MoonTexture").Find<UITextureSprite>("Texture");
        m_MoonTexture.eventMouseEnter += OnHoverTexture;
        m_MoonTexture.eventMouseLeave += OnUnhoverTexture;
        m_MoonTexture.eventClick += OnTextureClicked;
        m_MoonTexture.eventTextureChanged += OnAssignMoonTexture;

        m_InnerCoronaColor = p.Find("InnerCorona").Find<UIColorField>("Value");
        m_InnerCoronaColor.eventSelectedColorChanged += OnInnerCoronaChanged;

        m_InnerCoronaIntensity = p.Find("InnerCorona").Find<UISlider>("Slider");
        m_InnerCoronaIntensity.eventValueChanged += OnInnerCoronaIntensityChanged;

        m_OuterCoronaColor = p.Find("OuterCorona").Find<UIColorField>("Value");
        m_OuterCoronaColor.eventSelectedColorChanged += OnOuterCoronaChanged;

        m_OuterCoronaIntensity = p.Find("OuterCorona").Find<UISlider>("Slider");
        m_OuterCoronaIntensity.eventValueChanged += OnOuterCoronaIntensityChanged;

        // sky
        p = Find("Sky");
        m_ResetSkyButton = p.Find<UIButton>("Reset");
        m_ResetSkyButton.eventClick += ResetSky;

        m_Rayleight = p.Find("Rayleight").Find<UISlider>("Slider");
        m_Rayleight.eventValueChanged += OnAssignRayleight;

        m_Mie = p.Find("Mie").Find<UISlider>("Slider");
        m_Mie.eventValueChanged += OnAssignMie;

        m_Exposure = p.Find("Exposure").Find<UISlider>("Slider");
        m_Exposure.eventValueChanged += OnAssignExposure;

        m_StarsIntensity = p.Find("StarsIntensity").Find<UISlider>("Slider");
        m_StarsIntensity.eventValueChanged += OnAssignStarsIntensity;

        m_OuterSpaceIntensity = p.Find("OuterSpaceIntensity").Find<UISlider>("Slider");
        m_OuterSpaceIntensity.eventValueChanged += OnAssignOuterSpaceIntensity;

        m_SkyTint = p.Find("SkyTint").Find<UIColorField>("Value");
        m_SkyTint.eventSelectedColorChanged += OnSkyTintChanged;

        m_NightHorizonColor = p.Find("NightHorizonColor").Find<UIColorField>("Value");
        m_NightHorizonColor.eventSelectedColorChanged += OnHorizonColorChanged;

        m_EarlyNightZenithColor = p.Find("EarlyNightZenithColor").Find<UIColorField>("Value");
        m_EarlyNightZenithColor.eventSelectedColorChanged += OnZenithEarlyNightColorChanged;

        m_LateNightZenithColor = p.Find("LateNightZenithColor").Find<UIColorField>("Value");
        m_LateNightZenithColor.eventSelectedColorChanged += OnZenithLateNightColorChanged;
    }

    /// <summary>
    /// p.source is the texture sprite; the tint goes on its parent, the frame around it, not on the
    /// sprite.
    /// </summary>
    private void OnHoverTexture(UIComponent c, UIMouseEventParameter p)
    {
        p.source.parent.color = m_HoverColor;
    }

    private void OnUnhoverTexture(UIComponent c, UIMouseEventParameter p)
    {
        p.source.parent.color = m_NormalColor;
    }

    /// <summary>
    /// The picker opens modally over the theme textures. A result of 1 copies its selectedTexture
    /// into the sprite, and the sprite's texture-changed handler bound in BindActions passes it on.
    /// Any other result leaves the sprite's texture as it was.
    /// </summary>
    private void OnTextureClicked(UIComponent c, UIMouseEventParameter p)
    {
        var sprite = p.source as UITextureSprite;
        
        if (sprite != null)
        {
            TexturePicker picker = UIView.library.Get<TexturePicker>("TexturePicker");
            picker.ShowModal(sprite, TexturePicker.Type.ThemeTextures, (comp, ret) =>
            {
                if (ret == 1)
                {
                    sprite.texture = UIView.library.Get<TexturePicker>("TexturePicker").selectedTexture;
                }
            });
        }   
    }

    void Awake()
    {

    }

    /// <summary>
    /// The panel starts hidden so that the first Show call passes its isVisible check and animates
    /// in.
    /// </summary>
    void Start()
    {
        component.Hide();
    }

    /// <summary>
    /// The panel slides up until its bottom meets the parent's bottom. For example, with the parent
    /// at y 100 and height 600, end is 700; with a panel height of 300 and a margin of 20, y
    /// animates from 720 to 400 over m_ShowHideTime.
    /// </summary>
    public void Show()
    {        
        if (!component.isVisible)
        {
            float end = component.parent.relativePosition.y + component.parent.size.y;
            component.Show();
            // Show and Hide animate under the same key, the type name string.
            ValueAnimator.Animate(GetType().ToString(), delegate (float val) {
                var pos = component.relativePosition;
                pos.y = val;
                component.relativePosition = pos;
            }, new AnimatedFloat(end + m_SafeMargin, end - component.size.y, m_ShowHideTime, m_ShowEasingType));
        }
    }

    /// <summary>
    /// Runs the show path in reverse, from end minus height to end plus margin. component.Hide is
    /// called only in the completion callback, so the panel stays visible and drawn while it slides
    /// out.
    /// </summary>
    public void Hide()
    {
        if (component.isVisible)
        {
            float end = component.parent.relativePosition.y + component.parent.size.y;
            ValueAnimator.Animate(GetType().ToString(), delegate (float val) {
                var pos = component.relativePosition;
                pos.y = val;
                component.relativePosition = pos;
            }, new AnimatedFloat(end - component.size.y, end + m_SafeMargin, m_ShowHideTime, m_HideEasingType), delegate () {
                component.Hide();
            });
        }
    }
}
