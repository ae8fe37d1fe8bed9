/*
 * Lets the user view and replace eight road and building textures used by the game's shaders, and
 * restore them to the values captured when the level loaded. On each level load it looks up its
 * texture sprites and copies the current manager textures into them. It stores those textures as
 * defaults and rebinds its event handlers. Clicking a sprite opens a modal texture picker; an
 * accepted image is compressed on a worker thread and turned into a texture on the main thread.
 * The sprite's texture-changed handler then writes that texture into the manager properties and
 * reinitialises shader properties. Show and Hide slide the panel vertically against its parent's
 * bottom edge.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.Plugins;
using ColossalFramework.Importers;
using ColossalFramework.Threading;

public class StructuresPropertiesPanel : UICustomControl
{
    /// <summary>
    /// Gap below the parent's bottom edge where the panel starts when shown and ends when hidden.
    /// </summary>
    public float m_SafeMargin = 20f;
    /// <summary>
    /// Duration given to every show and hide animation.
    /// </summary>
    public float m_ShowHideTime = 0.3f;
    public EasingType m_ShowEasingType = EasingType.BackEaseOut;
    public EasingType m_HideEasingType = EasingType.BackEaseOut;

    /// <summary>
    /// Colour given to the parent of a texture sprite when the pointer leaves it; m_HoverColor is
    /// applied when the pointer enters.
    /// </summary>
    public Color32 m_NormalColor;
    public Color32 m_HoverColor;

    /// <summary>
    /// Textures captured at the last level load, keyed by the string names used in OnLevelLoaded.
    /// ResetStructures reads them back with the same keys, so the two lists must stay in step.
    /// </summary>
    ValueStorage m_Defaults;

    /// <summary>
    /// Sprite references are found again on every level load by UnBindActions and BindActions, not
    /// in Awake or Start.
    /// </summary>
    UITextureSprite m_UpwardRoadDiffuse;
    UITextureSprite m_DownwardRoadDiffuse;
    UITextureSprite m_BuildingFloorDiffuse;
    UITextureSprite m_BuildingBaseDiffuse;
    UITextureSprite m_BuildingBaseNormal;
    UITextureSprite m_BuildingBurntDiffuse;
    UITextureSprite m_BuildingAbandonedDiffuse;
    UITextureSprite m_LightColorPalette;

    UIButton m_ResetButton;

    private void OnEnable()
    {
        // The store is created before the subscription below, so OnLevelLoaded always has a store
        // to write into.
        m_Defaults = new ValueStorage();
        LoadingManager.instance.m_levelLoaded += OnLevelLoaded;        
    }

    private void OnDisable()
    {
        // Unsubscribing here means a disabled panel no longer reacts to level loads.
        LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
    }

    private void OnLevelLoaded(SimulationManager.UpdateMode mode) 
    {
        // Must run first: it refreshes the sprite references the assignments below use. It also
        // detaches handlers added by a previous load, so BindActions does not attach them twice.
        // The texture assignments then happen with no OnAssign handler attached.
        UnBindActions();

        m_UpwardRoadDiffuse.texture = NetManager.instance.m_properties.m_upwardDiffuse;
        m_DownwardRoadDiffuse.texture = NetManager.instance.m_properties.m_downwardDiffuse;
        m_BuildingFloorDiffuse.texture = BuildingManager.instance.m_properties.m_floorDiffuse;
        m_BuildingBaseDiffuse.texture = BuildingManager.instance.m_properties.m_baseDiffuse;
        m_BuildingBaseNormal.texture = BuildingManager.instance.m_properties.m_baseNormal;
        m_BuildingBurntDiffuse.texture = BuildingManager.instance.m_properties.m_burnedDiffuse;
        m_BuildingAbandonedDiffuse.texture = BuildingManager.instance.m_properties.m_abandonedDiffuse;
        m_LightColorPalette.texture = BuildingManager.instance.m_properties.m_lightColorPalette;

        // Each key here must match the key read back in ResetStructures.
        m_Defaults.Store("upwardRoadTex", m_UpwardRoadDiffuse.texture);
        m_Defaults.Store("downwardRoadTex", m_DownwardRoadDiffuse.texture);
        m_Defaults.Store("floorTex", m_BuildingFloorDiffuse.texture);
        m_Defaults.Store("baseDiffuseTex", m_BuildingBaseDiffuse.texture);
        m_Defaults.Store("baseNormalTex", m_BuildingBaseNormal.texture);
        m_Defaults.Store("burntTex", m_BuildingBurntDiffuse.texture);
        m_Defaults.Store("abandonedTex", m_BuildingAbandonedDiffuse.texture);
        m_Defaults.Store("lightPaletteTex", m_LightColorPalette.texture);

        // Reattaches every handler only after the defaults are stored.
        BindActions();
    }

    public void ResetAll()
    {
        // Both arguments are null because ResetStructures never reads them, so code can reset the
        // panel without a mouse event.
        ResetStructures(null, null);
    }

    public void ResetStructures(UIComponent c, UIMouseEventParameter p)
    {
        // Puts the stored textures back on the sprites. The texture-changed handlers attached in
        // BindActions then carry them into the manager properties and rebuild shader properties.
        m_UpwardRoadDiffuse.texture = m_Defaults.Get<Texture>("upwardRoadTex");
        m_DownwardRoadDiffuse.texture = m_Defaults.Get<Texture>("downwardRoadTex");
        m_BuildingFloorDiffuse.texture = m_Defaults.Get<Texture>("floorTex");
        m_BuildingBaseDiffuse.texture = m_Defaults.Get<Texture>("baseDiffuseTex");
        m_BuildingBaseNormal.texture = m_Defaults.Get<Texture>("baseNormalTex");
        m_BuildingBurntDiffuse.texture = m_Defaults.Get<Texture>("burntTex");
        m_BuildingAbandonedDiffuse.texture = m_Defaults.Get<Texture>("abandonedTex");
        m_LightColorPalette.texture = m_Defaults.Get<Texture>("lightPaletteTex");
    }

    private void OnHoverTexture(UIComponent c, UIMouseEventParameter p) 
    {
        // p.source is the sprite under the pointer; its parent row is what changes colour, not the
        // sprite itself.
        p.source.parent.color = m_HoverColor;
    }

    private void OnUnhoverTexture(UIComponent c, UIMouseEventParameter p) 
    {
        p.source.parent.color = m_NormalColor;
    }

    private void OnTextureClicked(UIComponent c, UIMouseEventParameter p) 
    {
        // The cast lets a click from any non-sprite source pass through doing nothing.
        UITextureSprite s = p.source as UITextureSprite;

        if(s != null) 
        {            
            TexturePicker tp = UIView.library.Get<TexturePicker>("TexturePicker");
            tp.ShowModal(s, TexturePicker.Type.ThemeTextures, (comp, ret) => {

                // Only a return of 1 from the picker applies the selected image; any other result
                // leaves the sprite and the managers unchanged.
                if(ret == 1) 
                {
                    // Mouse handlers are detached before compression starts, so the sprite cannot
                    // be clicked again until CompressThreaded reattaches them.
                    ToggleTextureEvents(s, false);
                    CompressThreaded(s, tp.selectedImage);
                }                
            });
        }
    }

    /// <summary>
    /// Every OnAssign handler follows the same three steps: store the texture in the manager
    /// properties, apply the settings helper, then call InitializeShaderProperties so shaders see
    /// the new texture. Only the palette handler uses EnsurePaletteSettings instead of
    /// EnsureTextureSettings.
    /// </summary>
    private void OnAssignLightColorPalette(UIComponent c, Texture t) 
    {
        BuildingManager.instance.m_properties.m_lightColorPalette = t;
        BuildingProperties.EnsurePaletteSettings(BuildingManager.instance.m_properties.m_lightColorPalette);
        BuildingManager.instance.m_properties.InitializeShaderProperties();
    }

    private void OnAssignBuildingAbandonedDiffuse(UIComponent c, Texture t) 
    {
        BuildingManager.instance.m_properties.m_abandonedDiffuse = t;
        BuildingProperties.EnsureTextureSettings(BuildingManager.instance.m_properties.m_abandonedDiffuse);
        BuildingManager.instance.m_properties.InitializeShaderProperties();
    }

    private void OnAssignBuildingBurntDiffuse(UIComponent c, Texture t) 
    {
        BuildingManager.instance.m_properties.m_burnedDiffuse = t;
        BuildingProperties.EnsureTextureSettings(BuildingManager.instance.m_properties.m_burnedDiffuse);
        BuildingManager.instance.m_properties.InitializeShaderProperties();
    }

    private void OnAssignBuildingBaseDiffuse(UIComponent c, Texture t) 
    {
        BuildingManager.instance.m_properties.m_baseDiffuse = t;
        BuildingProperties.EnsureTextureSettings(BuildingManager.instance.m_properties.m_baseDiffuse);
        BuildingManager.instance.m_properties.InitializeShaderProperties();
    }

    private void OnAssignBuildingBaseNormal(UIComponent c, Texture t) 
    {
        BuildingManager.instance.m_properties.m_baseNormal = t;
        BuildingProperties.EnsureTextureSettings(BuildingManager.instance.m_properties.m_baseNormal);
        BuildingManager.instance.m_properties.InitializeShaderProperties();
    }

    private void OnAssignFloorDiffuse(UIComponent c, Texture t) 
    {
        BuildingManager.instance.m_properties.m_floorDiffuse = t;
        BuildingProperties.EnsureTextureSettings(BuildingManager.instance.m_properties.m_floorDiffuse);
        BuildingManager.instance.m_properties.InitializeShaderProperties();
    }

    /// <summary>
    /// The two road handlers do the same work against NetManager and NetProperties instead of the
    /// building types.
    /// </summary>
    private void OnAssignUpwardRoadDiffuse(UIComponent c, Texture t) 
    {
        NetManager.instance.m_properties.m_upwardDiffuse = t;        
        NetProperties.EnsureTextureSettings(NetManager.instance.m_properties.m_upwardDiffuse);
        NetManager.instance.m_properties.InitializeShaderProperties();
    }

    private void OnAssignDownwardRoadDiffuse(UIComponent c, Texture t) 
    {
        NetManager.instance.m_properties.m_downwardDiffuse = t;        
        NetProperties.EnsureTextureSettings(NetManager.instance.m_properties.m_downwardDiffuse);
        NetManager.instance.m_properties.InitializeShaderProperties();
    }

    /// <summary>
    /// Looks up each row by name, then its child sprite named "Texture". It removes the handlers
    /// BindActions adds. Removing a handler that was never added has no effect, so this also runs
    /// on the first level load.
    /// </summary>
    private void UnBindActions()
    {
        m_ResetButton = Find<UIButton>("Reset");
        m_ResetButton.eventClick -= ResetStructures;

        m_UpwardRoadDiffuse = Find("UpwardRoadDiffuse").Find<UITextureSprite>("Texture");
        m_UpwardRoadDiffuse.eventMouseEnter -= OnHoverTexture;
        m_UpwardRoadDiffuse.eventMouseLeave -= OnUnhoverTexture;
        m_UpwardRoadDiffuse.eventClick -= OnTextureClicked;
        m_UpwardRoadDiffuse.eventTextureChanged -= OnAssignUpwardRoadDiffuse;

        m_DownwardRoadDiffuse = Find("DownwardRoadDiffuse").Find<UITextureSprite>("Texture");
        m_DownwardRoadDiffuse.eventMouseEnter -= OnHoverTexture;
        m_DownwardRoadDiffuse.eventMouseLeave -= OnUnhoverTexture;
        m_DownwardRoadDiffuse.eventClick -= OnTextureClicked;
        m_DownwardRoadDiffuse.eventTextureChanged -= OnAssignDownwardRoadDiffuse;

        m_BuildingFloorDiffuse = Find("BuildingFloorDiffuse").Find<UITextureSprite>("Texture");
        m_BuildingFloorDiffuse.eventMouseEnter -= OnHoverTexture;
        m_BuildingFloorDiffuse.eventMouseLeave -= OnUnhoverTexture;
        m_BuildingFloorDiffuse.eventClick -= OnTextureClicked;
        m_BuildingFloorDiffuse.eventTextureChanged -= OnAssignFloorDiffuse;

        m_BuildingBaseDiffuse = Find("BuildingBaseDiffuse").Find<UITextureSprite>("Texture");
        m_BuildingBaseDiffuse.eventMouseEnter -= OnHoverTexture;
        m_BuildingBaseDiffuse.eventMouseLeave -= OnUnhoverTexture;
        m_BuildingBaseDiffuse.eventClick -= OnTextureClicked;
        m_BuildingBaseDiffuse.eventTextureChanged -= OnAssignBuildingBaseDiffuse;

        m_BuildingBaseNormal = Find("BuildingBaseNormal").Find<UITextureSprite>("Texture");
        m_BuildingBaseNormal.eventMouseEnter -= OnHoverTexture;
        m_BuildingBaseNormal.eventMouseLeave -= OnUnhoverTexture;
        m_BuildingBaseNormal.eventClick -= OnTextureClicked;
        m_BuildingBaseNormal.eventTextureChanged -= OnAssignBuildingBaseNormal;

        m_BuildingBurntDiffuse = Find("BuildingBurntDiffuse").Find<UITextureSprite>("Texture");
        m_BuildingBurntDiffuse.eventMouseEnter -= OnHoverTexture;
        m_BuildingBurntDiffuse.eventMouseLeave -= OnUnhoverTexture;
        m_BuildingBurntDiffuse.eventClick -= OnTextureClicked;
        m_BuildingBurntDiffuse.eventTextureChanged -= OnAssignBuildingBurntDiffuse;

        m_BuildingAbandonedDiffuse = Find("BuildingAbandonedDiffuse").Find<UITextureSprite>("Texture");
        m_BuildingAbandonedDiffuse.eventMouseEnter -= OnHoverTexture;
        m_BuildingAbandonedDiffuse.eventMouseLeave -= OnUnhoverTexture;
        m_BuildingAbandonedDiffuse.eventClick -= OnTextureClicked;
        m_BuildingAbandonedDiffuse.eventTextureChanged -= OnAssignBuildingAbandonedDiffuse;

        m_LightColorPalette = Find("LightColorPalette").Find<UITextureSprite>("Texture");
        m_LightColorPalette.eventMouseEnter -= OnHoverTexture;
        m_LightColorPalette.eventMouseLeave -= OnUnhoverTexture;
        m_LightColorPalette.eventClick -= OnTextureClicked;
        m_LightColorPalette.eventTextureChanged -= OnAssignLightColorPalette;
    }

    /// <summary>
    /// Mirrors UnBindActions exactly. A new texture row needs a matching removal there and an
    /// addition here, or handlers will pile up across level loads.
    /// </summary>
    private void BindActions()
    {
        m_ResetButton = Find<UIButton>("Reset");
        m_ResetButton.eventClick += ResetStructures;

        m_UpwardRoadDiffuse = Find("UpwardRoadDiffuse").Find<UITextureSprite>("Texture");
        m_UpwardRoadDiffuse.eventMouseEnter += OnHoverTexture;
        m_UpwardRoadDiffuse.eventMouseLeave += OnUnhoverTexture;
        m_UpwardRoadDiffuse.eventClick += OnTextureClicked;
        m_UpwardRoadDiffuse.eventTextureChanged += OnAssignUpwardRoadDiffuse;

        m_DownwardRoadDiffuse = Find("DownwardRoadDiffuse").Find<UITextureSprite>("Texture");
        m_DownwardRoadDiffuse.eventMouseEnter += OnHoverTexture;
        m_DownwardRoadDiffuse.eventMouseLeave += OnUnhoverTexture;
        m_DownwardRoadDiffuse.eventClick += OnTextureClicked;
        m_DownwardRoadDiffuse.eventTextureChanged += OnAssignDownwardRoadDiffuse;

        m_BuildingFloorDiffuse = Find("BuildingFloorDiffuse").Find<UITextureSprite>("Texture");
        m_BuildingFloorDiffuse.eventMouseEnter += OnHoverTexture;
        m_BuildingFloorDiffuse.eventMouseLeave += OnUnhoverTexture;
        m_BuildingFloorDiffuse.eventClick += OnTextureClicked;
        m_BuildingFloorDiffuse.eventTextureChanged += OnAssignFloorDiffuse;

        m_BuildingBaseDiffuse = Find("BuildingBaseDiffuse").Find<UITextureSprite>("Texture");
        m_BuildingBaseDiffuse.eventMouseEnter += OnHoverTexture;
        m_BuildingBaseDiffuse.eventMouseLeave += OnUnhoverTexture;
        m_BuildingBaseDiffuse.eventClick += OnTextureClicked;
        m_BuildingBaseDiffuse.eventTextureChanged += OnAssignBuildingBaseDiffuse;

        m_BuildingBaseNormal = Find("BuildingBaseNormal").Find<UITextureSprite>("Texture");
        m_BuildingBaseNormal.eventMouseEnter += OnHoverTexture;
        m_BuildingBaseNormal.eventMouseLeave += OnUnhoverTexture;
        m_BuildingBaseNormal.eventClick += OnTextureClicked;
        m_BuildingBaseNormal.eventTextureChanged += OnAssignBuildingBaseNormal;

        m_BuildingBurntDiffuse = Find("BuildingBurntDiffuse").Find<UITextureSprite>("Texture");
        m_BuildingBurntDiffuse.eventMouseEnter += OnHoverTexture;
        m_BuildingBurntDiffuse.eventMouseLeave += OnUnhoverTexture;
        m_BuildingBurntDiffuse.eventClick += OnTextureClicked;
        m_BuildingBurntDiffuse.eventTextureChanged += OnAssignBuildingBurntDiffuse;

        m_BuildingAbandonedDiffuse = Find("BuildingAbandonedDiffuse").Find<UITextureSprite>("Texture");
        m_BuildingAbandonedDiffuse.eventMouseEnter += OnHoverTexture;
        m_BuildingAbandonedDiffuse.eventMouseLeave += OnUnhoverTexture;
        m_BuildingAbandonedDiffuse.eventClick += OnTextureClicked;
        m_BuildingAbandonedDiffuse.eventTextureChanged += OnAssignBuildingAbandonedDiffuse;

        m_LightColorPalette = Find("LightColorPalette").Find<UITextureSprite>("Texture");
        m_LightColorPalette.eventMouseEnter += OnHoverTexture;
        m_LightColorPalette.eventMouseLeave += OnUnhoverTexture;
        m_LightColorPalette.eventClick += OnTextureClicked;
        m_LightColorPalette.eventTextureChanged += OnAssignLightColorPalette;
    }

    /// <summary>
    /// Touches only the mouse handlers and the tooltip, never eventTextureChanged, so a texture
    /// assigned after compression still reaches its OnAssign handler. While disabled, the tooltip
    /// shows the localized "Compressing" text; it is cleared on re-enable.
    /// </summary>
    private void ToggleTextureEvents(UITextureSprite s, bool value) 
    {
        if(value) 
        {
            s.eventMouseEnter += OnHoverTexture;
            s.eventMouseLeave += OnUnhoverTexture;
            s.eventClick += OnTextureClicked;
            s.tooltip = null;
        } else {
            s.eventMouseEnter -= OnHoverTexture;
            s.eventMouseLeave -= OnUnhoverTexture;
            s.eventClick -= OnTextureClicked;
            s.tooltip = Locale.Get("LOADSTATUS", "Compressing");
        }        
    }

    private void CompressThreaded(UITextureSprite s, Image im)
    {
        try
        {
            // Compression runs on a worker. Texture creation and re-enabling the sprite are sent
            // to the main-thread dispatcher because Unity objects may only be created there. Wait
            // blocks the worker until that main-thread step has finished.
            var task = ThreadHelper.taskDistributor.Dispatch(() => {
                im.Compress(true, true);

                ThreadHelper.dispatcher.Dispatch(() => {
                    s.texture = im.CreateTexture();
                    ToggleTextureEvents(s, true);
                }).Wait();
            });

            // If an AsyncTaskWrapper is already the active status task, this task joins it. If the
            // active task is some other type, the task still runs but is not added to it.
            if (LoadSaveStatus.activeTask != null)
            {
                var wrapper = LoadSaveStatus.activeTask as AsyncTaskWrapper;

                if (wrapper != null)
                {
                    wrapper.AddTask(task);
                }
            }
            else
            {
                // With no active task, a new wrapper holding only this task becomes the active
                // status task.
                var wrapper = new AsyncTaskWrapper("Compressing", new Task[] { task });

                LoadSaveStatus.activeTask = wrapper;
            }
        }
        catch (Exception ex)
        {
            // Only exceptions thrown while dispatching or registering the task reach this handler.
            // It restores the sprite's mouse handlers so it can be clicked again.
            ToggleTextureEvents(s, true);
            Debug.LogError(ex.GetType() + " " + ex.Message + Environment.StackTrace);
        }                
    }

    void Awake()
    {
    }

    void Start()
    {
        // The panel starts hidden, so the first Show call passes its visibility check and
        // animates.
        component.Hide();
    }

    public void Show()
    {
        if (!component.isVisible)
        {
            // Example: parent at y 100 with height 50 gives top 150; with margin 20 and panel
            // height 200, y animates from 170 to -50. The panel rises from just below the parent's
            // bottom edge until its own bottom sits on that edge.
            var top = component.parent.relativePosition.y + component.parent.size.y;

            component.Show();
            // Show and Hide animate under the same name, the panel's type name.
            ValueAnimator.Animate(GetType().ToString(), (val) =>
                {
                    var p = component.relativePosition;
                    p.y = val;
                    component.relativePosition = p;
                }, new AnimatedFloat(top + m_SafeMargin, top - component.size.y, m_ShowHideTime, m_ShowEasingType));
        }
    }

    public void Hide()
    {
        // Hides only a visible panel, running the Show animation in reverse with m_HideEasingType.
        if (component.isVisible)
        {
            var top = component.parent.relativePosition.y + component.parent.size.y;

            ValueAnimator.Animate(GetType().ToString(), (val) =>
                {
                    var rp = component.relativePosition;
                    rp.y = val;
                    component.relativePosition = rp;
                }, new AnimatedFloat(top - component.size.y, top + m_SafeMargin, m_ShowHideTime, m_HideEasingType), () =>
                {
                    // The panel is hidden only when the slide finishes. Until then isVisible stays
                    // true, so Show does nothing and a repeated Hide starts the slide again.
                    component.Hide();
                });
        }
    }
}
