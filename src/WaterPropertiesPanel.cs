/*
 * Lets the user view and edit the live water textures and colors held in the terrain manager's
 * properties, writing each edit straight into those properties and refreshing their shader values.
 * On every level load it detaches its handlers and copies the current values into the widgets and
 * into a defaults store. It then reattaches the handlers, so filling the widgets does not run
 * them. A picked texture goes through a modal picker and background compression, and the sprite's
 * mouse handling stays off until the compressed texture arrives. Show and Hide slide the panel
 * vertically against the bottom edge of its parent.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using ICities;
using UnityEngine;
using Object = UnityEngine.Object;

public class WaterPropertiesPanel : UICustomControl
{
    public Color32 m_NormalColor;
    public Color32 m_HoverColor;
    /// <summary>
    /// Extra distance below the parent's bottom edge where the panel starts its show slide and ends
    /// its hide slide.
    /// </summary>
    public float m_SafeMargin = 20f;
    public float m_ShowHideTime = 0.3f;
    public EasingType m_ShowEasingType = (EasingType)13;
    public EasingType m_HideEasingType = (EasingType)13;

    /// <summary>
    /// Values captured at level load under fixed string keys; ResetWater reads them back with the
    /// same keys and types.
    /// </summary>
    private ValueStorage m_Defaults;

    private UITextureSprite m_WaterFoam;
    private UITextureSprite m_WaterNormal;
    private UIColorField m_WaterColorClean;
    private UIColorField m_WaterColorDirty;
    private UIColorField m_WaterColorUnder;

    private UIButton m_ResetButton;

    private void OnEnable()
    {
        // A fresh store on every enable, filled only once a level has loaded.
        m_Defaults = new ValueStorage();
        Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
    }

    private void OnDisable()
    {
        Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
    }

    private void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {
        // Also looks up every widget field, so it must run before those fields are used below.
        UnBindActions();

        m_WaterFoam.texture = Singleton<TerrainManager>.instance.m_properties.m_waterFoam;
        m_WaterNormal.texture = Singleton<TerrainManager>.instance.m_properties.m_waterNormal;
        m_WaterColorClean.selectedColor = Singleton<TerrainManager>.instance.m_properties.m_waterColorClean;
        m_WaterColorDirty.selectedColor = Singleton<TerrainManager>.instance.m_properties.m_waterColorDirty;
        m_WaterColorUnder.selectedColor = Singleton<TerrainManager>.instance.m_properties.m_waterColorUnder;

        m_Defaults.Store<Texture>("foamTex", Singleton<TerrainManager>.instance.m_properties.m_waterFoam);
        m_Defaults.Store<Texture>("waterNormalTex", Singleton<TerrainManager>.instance.m_properties.m_waterNormal);
        m_Defaults.Store<Color>("cleanColor", Singleton<TerrainManager>.instance.m_properties.m_waterColorClean);
        m_Defaults.Store<Color>("dirtyColor", Singleton<TerrainManager>.instance.m_properties.m_waterColorDirty);
        m_Defaults.Store<Color>("underColor", Singleton<TerrainManager>.instance.m_properties.m_waterColorUnder);

        // Handlers go back on only after the widgets hold the loaded values.
        BindActions();
    }

    public void ResetAll()
    {
        // ResetWater ignores its event arguments, so passing nulls is enough here.
        ResetWater(null, null);
    }

    /// <summary>
    /// Puts the widgets back to the values captured at the last level load; terrain properties are
    /// written only by the change handlers bound to those widgets.
    /// </summary>
    public void ResetWater(UIComponent c, UIMouseEventParameter p)
    {
        m_WaterFoam.texture = m_Defaults.Get<Texture>("foamTex");
        m_WaterNormal.texture = m_Defaults.Get<Texture>("waterNormalTex");
        m_WaterColorClean.selectedColor = m_Defaults.Get<Color>("cleanColor");
        m_WaterColorDirty.selectedColor = m_Defaults.Get<Color>("dirtyColor");
        m_WaterColorUnder.selectedColor = m_Defaults.Get<Color>("underColor");
    }

    private void OnAssignWaterFoam(UIComponent c, Texture t)
    {
        // The cast requires the sprite to hold a Texture2D, which the compressed textures from
        // CreateTexture are.
        Singleton<TerrainManager>.instance.m_properties.m_waterFoam = (Texture2D)t;
        // Texture settings are applied before the shader properties are rebuilt, so the rebuild
        // sees the final texture.
        TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_waterFoam);
        Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
    }

    private void OnAssignWaterNormal(UIComponent c, Texture t)
    {
        Singleton<TerrainManager>.instance.m_properties.m_waterNormal = (Texture2D)t;
        TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_waterNormal);
        Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
    }

    /// <summary>
    /// The three color handlers share one pattern: store the color, then rebuild the shader
    /// properties so the water shows it.
    /// </summary>
    private void OnWaterColorCleanChanged(UIComponent c, Color t)
    {
        Singleton<TerrainManager>.instance.m_properties.m_waterColorClean = t;
        Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
    }

    private void OnWaterColorDirtyChanged(UIComponent c, Color t)
    {
        Singleton<TerrainManager>.instance.m_properties.m_waterColorDirty = t;
        Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
    }

    private void OnWaterColorUnderChanged(UIComponent c, Color t)
    {
        Singleton<TerrainManager>.instance.m_properties.m_waterColorUnder = t;
        Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
    }

    /// <summary>
    /// Finds each widget by name again before detaching, so this method also serves as the field
    /// lookup; removing a handler that was never added leaves the event unchanged.
    /// </summary>
    private void UnBindActions() {
        m_ResetButton = Find<UIButton>("Reset");
        m_ResetButton.eventClick -= ResetWater;

        m_WaterFoam = Find("WaterFoam").Find<UITextureSprite>("Texture");
        m_WaterFoam.eventMouseEnter -= OnHoverTexture;
        m_WaterFoam.eventMouseLeave -= OnUnhoverTexture;
        m_WaterFoam.eventClick -= OnTextureClicked;
        m_WaterFoam.eventTextureChanged -= OnAssignWaterFoam;

        m_WaterNormal = Find("WaterNormal").Find<UITextureSprite>("Texture");
        m_WaterNormal.eventMouseEnter -= OnHoverTexture;
        m_WaterNormal.eventMouseLeave -= OnUnhoverTexture;
        m_WaterNormal.eventClick -= OnTextureClicked;
        m_WaterNormal.eventTextureChanged -= OnAssignWaterNormal;

        m_WaterColorClean = Find("WaterColorClean").Find<UIColorField>("Value");
        m_WaterColorClean.eventSelectedColorChanged -= OnWaterColorCleanChanged;

        m_WaterColorDirty = Find("WaterColorDirty").Find<UIColorField>("Value");
        m_WaterColorDirty.eventSelectedColorChanged -= OnWaterColorDirtyChanged;

        m_WaterColorUnder = Find("WaterColorUnder").Find<UIColorField>("Value");
        m_WaterColorUnder.eventSelectedColorChanged -= OnWaterColorUnderChanged;
    }

    /// <summary>
    /// Must attach exactly the handlers UnBindActions removes, so repeated level loads never leave
    /// a handler attached twice.
    /// </summary>
    private void BindActions()
    {
        m_ResetButton = Find<UIButton>("Reset");
        m_ResetButton.eventClick += ResetWater;

        m_WaterFoam = Find("WaterFoam").Find<UITextureSprite>("Texture");
        m_WaterFoam.eventMouseEnter += OnHoverTexture;
        m_WaterFoam.eventMouseLeave += OnUnhoverTexture;
        m_WaterFoam.eventClick += OnTextureClicked;
        m_WaterFoam.eventTextureChanged += OnAssignWaterFoam;

        m_WaterNormal = Find("WaterNormal").Find<UITextureSprite>("Texture");
        m_WaterNormal.eventMouseEnter += OnHoverTexture;
        m_WaterNormal.eventMouseLeave += OnUnhoverTexture;
        m_WaterNormal.eventClick += OnTextureClicked;
        m_WaterNormal.eventTextureChanged += OnAssignWaterNormal;

        m_WaterColorClean = Find("WaterColorClean").Find<UIColorField>("Value");
        m_WaterColorClean.eventSelectedColorChanged += OnWaterColorCleanChanged;

        m_WaterColorDirty = Find("WaterColorDirty").Find<UIColorField>("Value");
        m_WaterColorDirty.eventSelectedColorChanged += OnWaterColorDirtyChanged;

        m_WaterColorUnder = Find("WaterColorUnder").Find<UIColorField>("Value");
        m_WaterColorUnder.eventSelectedColorChanged += OnWaterColorUnderChanged;
    }

    /// <summary>
    /// False is used while a compression runs: the sprite cannot be clicked again and its tooltip
    /// shows the localized compressing text. True restores the handlers and clears the tooltip.
    /// </summary>
    private void ToggleTextureEvents(UITextureSprite s, bool value)
    {
        if(value)
        {
            s.eventMouseEnter += OnHoverTexture;
            s.eventMouseLeave += OnUnhoverTexture;
            s.eventClick += OnTextureClicked;
            s.tooltip = null;
        }
        else
        {
            s.eventMouseEnter -= OnHoverTexture;
            s.eventMouseLeave -= OnUnhoverTexture;
            s.eventClick -= OnTextureClicked;
            s.tooltip = Locale.Get("LOADSTATUS", "Compressing");
        }
    }

    /// <summary>
    /// Compresses the picked image on a worker task, then builds and assigns the texture on the
    /// main thread.
    /// </summary>
    private void CompressThreaded(UITextureSprite s, Image im, bool linear)
    {
        try
            {
                var task = ThreadHelper.taskDistributor.Dispatch(delegate()
                {
                    // Linear images are the normal-map case: alpha takes red, red and blue take
                    // green, and green stays. For example, (r200, g100, b50, a255) becomes (r100,
                    // g100, b100, a200).
                    if (linear)
                    {
                        Color32[] colors = im.GetColors32();
                        for (int i = 0; i < colors.Length; i++)
                        {
                            colors[i].a = colors[i].r;
                            colors[i].r = colors[i].g;
                            colors[i].b = colors[i].g;
                        }
                        // The image is rebuilt from the edited pixel array so compression sees the
                        // new channels.
                        im = new Image(im.width, im.height, im.format, colors);
                    }

                    using (AutoProfile.Start("Compressing Texture CompressThreaded"))
                    {
                        im.Compress(true, true);
                    }

                    // Texture creation and re-enabling the sprite run on the main-thread
                    // dispatcher; Wait holds the worker until that finishes.
                    ThreadHelper.dispatcher.Dispatch(delegate()
                    {
                        s.texture = im.CreateTexture(linear);
                        ToggleTextureEvents(s, true);
                    }).Wait();
                });

                // When a status task is already shown, this task is appended only if that task is
                // an AsyncTaskWrapper; otherwise a new wrapper labelled with the compressing text
                // becomes the active status task.
                if (LoadSaveStatus.activeTask != null)
                {
                    AsyncTaskWrapper a = LoadSaveStatus.activeTask as AsyncTaskWrapper;
                    if (a != null)
                    {
                        a.AddTask(task);
                    }
                }
                else
                {
                    AsyncTaskWrapper a = new AsyncTaskWrapper("Compressing", new Task[1] { task });
                    LoadSaveStatus.activeTask = a;
                }
            }
            catch (Exception e)
            {
                // Covers exceptions raised while dispatching or registering the task; the sprite's
                // events are restored so it can be clicked again.
                ToggleTextureEvents(s, true);
                Debug.LogError(e.GetType() + " " + e.Message + Environment.StackTrace);
            }
    }

    private void Awake()
    {
    }

    private void Start()
    {
        // The panel starts hidden and appears only through Show.
        component.Hide();
    }

    public void Show()
    {
        if (!component.isVisible)
        {
            // The parent's bottom edge in the parent's coordinate space. With a parent at y 100
            // and 50 tall, a 200-tall panel and a margin of 20, the panel slides from 170 to -50,
            // ending with its bottom on that edge.
            float minPos = component.parent.relativePosition.y + component.parent.size.y;
            component.Show();
            // Animates under the type name as key, the same key Hide uses.
            ValueAnimator.Animate(GetType().ToString(), delegate (float val)
            {
                Vector3 pos = component.relativePosition;
                pos.y = val;
                component.relativePosition = pos;
            }, new AnimatedFloat(minPos + m_SafeMargin, minPos - component.size.y, m_ShowHideTime, m_ShowEasingType));
        }
    }

    public void Hide()
    {
        if (component.isVisible)
        {
            // Same edge as in Show, but the slide runs from the shown position down past the edge
            // by the margin.
            float minPos = component.parent.relativePosition.y + component.parent.size.y;
            ValueAnimator.Animate(GetType().ToString(), delegate (float val) {
                Vector3 pos = component.relativePosition;
                pos.y = val;
                component.relativePosition = pos;
            }, new AnimatedFloat(minPos - component.size.y, minPos + m_SafeMargin, m_ShowHideTime, m_HideEasingType),
            delegate ()
            {
                // The component is hidden only when the slide completes, so the motion stays
                // visible.
                component.Hide();
            });
        }
    }

    private void OnHoverTexture(UIComponent c, UIMouseEventParameter p)
    {
        // Tints the sprite's parent, the frame around the texture, not the sprite itself.
        p.source.parent.color = m_HoverColor;
    }

    private void OnUnhoverTexture(UIComponent c, UIMouseEventParameter p)
    {
        p.source.parent.color = m_NormalColor;
    }

    private void OnTextureClicked(UIComponent c, UIMouseEventParameter p)
    {
        // Only texture sprites open the picker; other sources do nothing.
        UITextureSprite s = p.source as UITextureSprite;
        if (s != null)
        {
            TexturePicker tp = UIView.library.Get<TexturePicker>("TexturePicker");
            tp.ShowModal(s, TexturePicker.Type.ThemeTextures, delegate (UIComponent comp, int ret) {
                // Only a result of 1 starts compression, and linear handling applies only to the
                // normal-map sprite; any other result leaves the sprite unchanged.
                if (ret == 1)
                {
                    ToggleTextureEvents(s, false);
                    CompressThreaded(s, tp.selectedImage, s == m_WaterNormal);
                }
            });
        }
    }
}
