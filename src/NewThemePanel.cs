/*
 * Shows the enabled theme metadata assets as a horizontal strip of snapshot thumbnails and opens
 * the theme editor on the one the user picks. Refresh rebuilds the name listing and one sprite per
 * theme in the same order, then ForceSelectedIndex(0) snaps to the first entry without animation.
 * Arrow buttons, arrow keys, the mouse wheel and thumbnail clicks all go through the selectedIndex
 * setter. The setter animates the old thumbnail down to m_MinSize and the new one up to m_MaxSize,
 * then scrolls the new one to the centre. OnCreate turns the selected entry into simulation
 * metadata and loads the editor level.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Packaging;
using ColossalFramework.Globalization;

public class NewThemePanel : LoadSavePanelBase<SystemMapMetaData>
{
    /// <summary>
    /// Template name used both to create each thumbnail and to clear all of them at the start of
    /// every Refresh.
    /// </summary>
    const string kSnapShot = "ThemeSnapShot";

    UIButton m_Create;
    UILabel m_ThemeName;
    UIScrollablePanel m_Container;
    UIButton m_Previous;
    UIButton m_Next;
    int m_SelectedIndex;
    /// <summary>
    /// Wheel deltas are summed so that several small scroll steps still move the selection once
    /// their total reaches a magnitude of 1.
    /// </summary>
    float m_AccumulatedMouseWheelDelta = 0;

    /// <summary>
    /// Passed to every AnimatedFloat this panel starts, for the resize animations and the scroll
    /// animation alike.
    /// </summary>
    public float m_InterpSpeed = 0.18f;
    public Vector2 m_MinSize = new Vector2(157, 114);
    public Vector2 m_MaxSize = new Vector2(368, 267);

    public int selectedIndex
    {
        get { return m_SelectedIndex; }
        set
        {
            if (m_SelectedIndex != value)
            {
                // The old item is looked up only when its index is still inside the container,
                // because a rebuilt container may hold fewer children than before.
                var s = m_SelectedIndex < m_Container.childCount && m_SelectedIndex >= 0 ? m_Container.components[m_SelectedIndex] : null;
                if(s != null)
                {
                    ValueAnimator.Animate("NewMap" + m_SelectedIndex, delegate(float val)
                    {
                        if (s != null)
                        {
                            s.size = Vector2.Lerp(m_MinSize, m_MaxSize, val);
                        }
                    }, new AnimatedFloat(1, 0, m_InterpSpeed));
                }

                // An index outside the container changes nothing below, so m_SelectedIndex, the
                // label and the buttons keep their old values.
                var c = value >= 0 && value < m_Container.childCount ? m_Container.components[value] : null;
                if (c != null)
                {
                    m_SelectedIndex = value;
                    m_ThemeName.text = GetListingItem(m_SelectedIndex);
                    m_Previous.isEnabled = m_SelectedIndex > 0;
                    m_Next.isEnabled = m_SelectedIndex < m_Container.childCount - 1;
                    ValueAnimator.Animate("NewMap" + m_SelectedIndex, delegate(float val)
                    {
                        if (c != null)
                        {
                            c.size = Vector2.Lerp(m_MinSize, m_MaxSize, val);
                        }
                    }, new AnimatedFloat(0, 1, m_InterpSpeed));

                    // Scrolls from the current x offset to the item's centre minus half the
                    // container width, which brings the selected thumbnail to the middle of the
                    // view.
                    ValueAnimator.Animate("Select", delegate(float val)
                    {
                        m_Container.scrollPosition = new Vector2(val, 0);
                    }, new AnimatedFloat(m_Container.scrollPosition.x, CalculatePosition(m_SelectedIndex) - m_Container.size.x * 0.5f, m_InterpSpeed));
                }
            }
        }
    }

    /// <summary>
    /// Same selection logic as the setter, but sizes and scroll are set at once with no animation;
    /// Refresh uses it so a rebuilt strip appears already in place.
    /// </summary>
    public void ForceSelectedIndex(int index)
    {
        // When the index is unchanged the current item is not shrunk, because it is the one about
        // to be set to m_MaxSize.
        if (m_SelectedIndex != index)
        {
            var s = m_SelectedIndex < m_Container.childCount && m_SelectedIndex >= 0 ? m_Container.components[m_SelectedIndex] : null;
            if (s != null)
            {
                s.size = m_MinSize;
            }
        }

        var c = index >= 0 && index < m_Container.childCount ? m_Container.components[index] : null;
        if (c != null)
        {
            m_SelectedIndex = index;
            m_ThemeName.text = GetListingItem(m_SelectedIndex);
            m_Previous.isEnabled = m_SelectedIndex > 0;
            m_Next.isEnabled = m_SelectedIndex < m_Container.childCount - 1;
            c.size = m_MaxSize;
            m_Container.scrollPosition = new Vector2(CalculatePosition(m_SelectedIndex) - m_Container.size.x * 0.5f, 0);
        }
    }

    float CalculatePosition(int index)
    {
        // Gives the x centre of an item when every item before it is at minimum width and the item
        // itself is at maximum width. With zero padding, index 2 gives 157*2 + 368*0.5 = 498, so
        // an 800-wide container scrolls to 98.
        return (m_MinSize.x + m_Container.autoLayoutPadding.horizontal) * index + (m_MaxSize.x + m_Container.autoLayoutPadding.horizontal) * 0.5f;
    }

    protected override void Awake()
    {
        base.Awake();

        m_Create = Find<UIButton>("Create");

        m_ThemeName = Find<UILabel>("ThemeName");

        m_Container = Find<UIScrollablePanel>("Container");
        m_Container.eventMouseWheel += OnContainerMouseWheel;

        m_Previous = Find<UIButton>("Prev");
        m_Previous.eventClick += OnSelectPrevious;
        // Double-clicks are handled as well so that quick repeated clicks each move the selection
        // one step.
        m_Previous.eventDoubleClick += OnSelectPrevious;

        m_Next = Find<UIButton>("Next");
        m_Next.eventClick += OnSelectNext;
        m_Next.eventDoubleClick += OnSelectNext;

        Refresh();
    }

    public void OnContainerMouseWheel(UIComponent c, UIMouseEventParameter p)
    {
        m_AccumulatedMouseWheelDelta += p.wheelDelta;
        // A negative total (wheel scrolled down) moves to the next theme and a positive one moves
        // to the previous theme. The total is then reset, so any leftover fraction is discarded.
        if (m_AccumulatedMouseWheelDelta <= -1.0)
        {
            SelectNext();
            m_AccumulatedMouseWheelDelta = 0;
        }
        else if (m_AccumulatedMouseWheelDelta >= 1.0)
        {
            SelectPrevious();
            m_AccumulatedMouseWheelDelta = 0;
        }
    }

    void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
    {
        this.component.CenterToParent();
    }

    void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            Refresh();
            this.component.CenterToParent();
            this.component.Focus();
        }
        else
        {
            ToolsMenu.SetFocus();
        }
    }

    public void OnSelectNext(UIComponent comp, UIMouseEventParameter p)
    {
        // Skips events already consumed elsewhere and marks this one used, so a single click moves
        // the selection only once.
        if (!p.used)
        {
            SelectNext();
            p.Use();
        }
    }

    public void OnSelectPrevious(UIComponent comp, UIMouseEventParameter p)
    {
        if (!p.used)
        {
            SelectPrevious();
            p.Use();
        }
    }

    void SelectPrevious()
    {
        if (selectedIndex > 0)
        {
            selectedIndex = selectedIndex - 1;
        }
    }

    void SelectNext()
    {
        if (selectedIndex < m_Container.childCount - 1)
        {
            selectedIndex = selectedIndex + 1;
        }
    }


    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            if (p.keycode == KeyCode.RightArrow)
            {
                SelectNext();
                p.Use();
            }
            else if (p.keycode == KeyCode.LeftArrow)
            {
                SelectPrevious();
                p.Use();
            }
            else if (p.keycode == KeyCode.Return)
            {
                // Return is consumed even when Create is disabled, for example when no theme is
                // listed.
                if (m_Create.isEnabled)
                {
                    OnCreate();
                }
                p.Use();
            }
            else if (p.keycode == KeyCode.Escape)
            {
                OnClosed();
                p.Use();
            }
        }
    }

    protected override void Refresh()
    {
        using (AutoProfile.Start("NewMapPanel.Refresh()"))
        {
            // Old thumbnails and listing entries are removed first; otherwise the new ones would
            // be appended after them and container indices would no longer match listing indices.
            UITemplateManager.ClearInstances(kSnapShot);
            ClearListing();

            var themeDLCOwned = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);

            foreach (var a in PackageManager.FilterAssets(UserAssetType.SystemMapMetaData))
            {
                if (a != null && a.isEnabled)
                {
                    // Assets that are null or disabled are skipped before this point, so only
                    // enabled themes appear.
                    var meta = a.Instantiate<SystemMapMetaData>();

                    // Skip this theme if the theme requires a DLC that the current user doens't own
                    if (meta.environment == "Winter" && !themeDLCOwned)
                    {
                        continue;
                    }

                    var label = meta.environment;
                    // Falls back to the raw environment name when no localized THEME_NAME entry
                    // exists for it.
                    if (Locale.Exists("THEME_NAME", label))
                    {
                        label = Locale.Get("THEME_NAME", label);
                    }

                    AddToListing(label, a, meta);
                    
                    var go = UITemplateManager.GetAsGameObject(kSnapShot);
                    // Sprites are attached in the same order as AddToListing calls, and the click
                    // handler uses the sprite's zOrder as the listing index, which relies on these
                    // two orders matching.
                    var btn = m_Container.AttachUIComponent(go) as UITextureSprite;
                    btn.eventClick += delegate(UIComponent c, UIMouseEventParameter p) 
                    {
                        selectedIndex = p.source.zOrder;
                    };

                    btn.size = m_MinSize;
                    if (meta.imageRef != null)
                    {
                        btn.texture = meta.imageRef.Instantiate<Texture>();
                        btn.texture.wrapMode = TextureWrapMode.Clamp;
                    }
                }
            }

            // With no themes, the label shows the no-theme text and Create is disabled.
            // ForceSelectedIndex(0) then finds no child and leaves both arrow buttons disabled.
            if (GetListingCount() == 0)
            {
                m_ThemeName.text = Locale.Get("NEWMAP_NOTHEME");
                m_Create.isEnabled = false;
            }
            else
            {
                m_Create.isEnabled = true;
            }
                
            // Both arrows start disabled; ForceSelectedIndex re-enables each one according to the
            // first item's position when at least one theme exists.
            m_Previous.isEnabled = false;
            m_Next.isEnabled = false;

            ForceSelectedIndex(0);
        }
    }

    public void OnCreate()
    {
        // The main toolbar is reset only when a current tool is set on the tool manager.
        if (Singleton<ToolManager>.exists && Singleton<ToolManager>.instance.m_properties != null && Singleton<ToolManager>.instance.m_properties.CurrentTool != null)
        {
            var mainToolstrip = UIView.Find<UITabstrip>("MainToolstrip");
            if (mainToolstrip != null)
            {
                var toolbar = mainToolstrip.GetComponent<ThemeEditorMainToolbar>();
                if (toolbar != null)
                {
                    toolbar.ResetToDefaults();
                }
            }
        }

        var metaData = new SimulationMetaData();
        // Each new theme gets a fresh GUID and an invalid workshop id, so it is not linked to any
        // published item.
        metaData.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
        metaData.m_WorkshopPublishedFileId = ColossalFramework.PlatformServices.PublishedFileId.invalid;
        metaData.m_newMapAppVersion = 180610064u;
        metaData.m_updateMode = SimulationManager.UpdateMode.NewTheme;

        // When this builtin asset exists, it is loaded and only the selected theme's environment
        // is copied into the metadata.
        var asset = PackageManager.FindAssetByName("System.BuiltinTerrainMap-1aa5g6dfs748sf_Data");
        if (asset != null)
        {
            var selectedMeta = GetListingMetaData(selectedIndex);
            metaData.m_environment = selectedMeta.environment;
            Singleton<LoadingManager>.instance.LoadLevel(asset, "ThemeEditor", "InThemeEditor", metaData, false);
        }
        else
        {
            // Without the builtin asset, the selected theme's own package asset is loaded and
            // m_environment is left unset.
            Singleton<LoadingManager>.instance.LoadLevel(GetListingData(selectedIndex), "ThemeEditor", "InThemeEditor", metaData, false);
        }

        // Hides this panel, looked up by its class name, after the level load has been requested.
        UIView.library.Hide(GetType().Name, 1);
    }
}
