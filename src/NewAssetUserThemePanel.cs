/*
 * Lists published user map themes as a horizontal strip of thumbnails and starts the asset editor
 * on a built-in terrain map with the chosen theme applied. It mirrors the built-in panel: Refresh
 * rebuilds the listing and one sprite per entry in the same order, and the selectedIndex setter or
 * ForceSelectedIndex grows, labels and centers the selection. Themes that fail to load are logged
 * and skipped. OnCreate looks up the built-in SystemMapMetaData matching the theme's environment
 * and loads it with the theme attached to the simulation metadata.
 */
using System;
using ColossalFramework;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using UnityEngine;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;

public class NewAssetUserThemePanel : LoadSavePanelBase<MapThemeMetaData>
{
    /// <summary>
    /// Template whose name is used to clear old thumbnails and to create new ones in Refresh.
    /// </summary>
    public UITextureSprite m_BuiltinSnapshotTemplate;
    /// <summary>
    /// Thumbnail used for themes that have no imageRef.
    /// </summary>
    public Texture m_DefaultTexture;
    /// <summary>
    /// Owning dialog, read in OnCreate for the invert-traffic choice.
    /// </summary>
    public NewAssetPanel m_Owner;

    public float m_InterpSpeed = 0.18f;

    public Vector2 m_MinSize = new Vector2(157, 114);
    public Vector2 m_MaxSize = new Vector2(368, 267);

    /// <summary>
    /// Copied into the simulation metadata by OnCreate; SetMode overwrites it.
    /// </summary>
    SimulationManager.UpdateMode m_Mode = SimulationManager.UpdateMode.NewAsset;

    UIButton m_Create;
    UILabel m_ThemeName;
    UIScrollablePanel m_Container;
    UIButton m_Previous;
    UIButton m_Next;
    /// <summary>
    /// Index into both the listing and m_Container's children.
    /// </summary>
    int m_SelectedIndex;
    /// <summary>
    /// Wheel deltas are summed here until the total reaches 1 in either direction.
    /// </summary>
    float m_AccumulatedMouseWheelDelta;

    public int selectedIndex
    {
        get { return m_SelectedIndex; }
        set
        {
            // Reassigning the same index does nothing, so no animation restarts.
            if (m_SelectedIndex != value)
            {
                // Bounds check, because a Refresh can leave fewer children than the stored index.
                var comp = m_SelectedIndex >= 0 && m_SelectedIndex < m_Container.childCount ? m_Container.components[m_SelectedIndex] : null;
                // Shrinks the old thumbnail from max to min under a "NewMapUser" key, separate
                // from the built-in panel's "NewAsset" keys.
                if (comp != null)
                    ValueAnimator.Animate(
                        "NewMapUser" + m_SelectedIndex,
                        val =>
                        {
                            if (comp != null)
                                comp.size = Vector2.Lerp(m_MinSize, m_MaxSize, val);
                        },
                        new AnimatedFloat(1f, 0f, m_InterpSpeed)
                    );
                // An out-of-range target leaves the selection, label and buttons unchanged.
                var comp2 = value >= 0 && value < m_Container.childCount ? m_Container.components[value] : null;
                if (comp2 != null)
                {
                    m_SelectedIndex = value;
                    m_ThemeName.text = GetListingItem(m_SelectedIndex);
                    m_Previous.isEnabled = m_SelectedIndex > 0;
                    m_Next.isEnabled = m_SelectedIndex < m_Container.childCount - 1;
                    // Grows the new thumbnail from min to max.
                    ValueAnimator.Animate(
                        "NewMapUser" + m_SelectedIndex,
                        val =>
                        {
                            if (comp2 != null)
                                comp2.size = Vector2.Lerp(m_MinSize, m_MaxSize, val);
                        },
                        new AnimatedFloat(0f, 1f, m_InterpSpeed)
                    );
                    // Scrolls so the selection ends centered; "SelectUser" keeps this animation
                    // apart from the built-in panel's "Select".
                    ValueAnimator.Animate(
                        "SelectUser",
                        val =>
                        {
                            m_Container.scrollPosition = new Vector2(val, 0f);
                        },
                        new AnimatedFloat(
                            m_Container.scrollPosition.x,
                            CalculatePosition(m_SelectedIndex) - m_Container.size.x * 0.5f,
                            m_InterpSpeed
                        )
                    );
                }
            }
        }
    }

    public void SetMode(SimulationManager.UpdateMode mode)
    {
        m_Mode = mode;
    }

    /// <summary>
    /// Same end state as the setter but instant, and applied even for the current index; Refresh
    /// uses it after recreating the sprites.
    /// </summary>
    public void ForceSelectedIndex(int index)
    {
        if (m_SelectedIndex != index)
        {
            var comp = m_SelectedIndex >= 0 && m_SelectedIndex < m_Container.childCount ? m_Container.components[m_SelectedIndex] : null;
            if (comp != null)
                comp.size = m_MinSize;
        }

        var comp2 = index >= 0 && index < m_Container.childCount ? m_Container.components[index] : null;
        if (comp2 != null)
        {
            m_SelectedIndex = index;
            m_ThemeName.text = GetListingItem(m_SelectedIndex);
            m_Previous.isEnabled = m_SelectedIndex > 0;
            m_Next.isEnabled = m_SelectedIndex < m_Container.childCount - 1;
            comp2.size = m_MaxSize;
            m_Container.scrollPosition = new Vector2(CalculatePosition(m_SelectedIndex) - m_Container.size.x * 0.5f, 0f);
        }
    }

    /// <summary>
    /// Example: padding 0 and index 3 give 157*3 + 368*0.5 = 471 + 184 = 655, the center of the
    /// fourth item when only it is enlarged.
    /// </summary>
    float CalculatePosition(int index)
    {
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
        m_Previous.eventDoubleClick += OnSelectPrevious;
        m_Next = Find<UIButton>("Next");
        m_Next.eventClick += OnSelectNext;
        m_Next.eventDoubleClick += OnSelectNext;
        // Runs after the lookups, which Refresh depends on.
        Refresh();
    }

    public void OnContainerMouseWheel(UIComponent c, UIMouseEventParameter p)
    {
        // Example: +0.4 then +0.7 sum to 1.1, which selects the previous item and resets the sum
        // to 0.
        m_AccumulatedMouseWheelDelta += p.wheelDelta;
        if (m_AccumulatedMouseWheelDelta <= -1f)
        {
            SelectNext();
            m_AccumulatedMouseWheelDelta = 0f;
        }
        else if (m_AccumulatedMouseWheelDelta >= 1)
        {
            SelectPrevious();
            m_AccumulatedMouseWheelDelta = 0f;
        }
    }

    void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        // Rebuilds and focuses only on show; hiding does nothing here.
        if (visible)
        {
            Refresh();
            component.Focus();
        }
    }

    public void OnSelectNext(UIComponent comp, UIMouseEventParameter p)
    {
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
            selectedIndex = selectedIndex - 1;
    }

    void SelectNext()
    {
        if (selectedIndex < m_Container.childCount - 1)
            selectedIndex = selectedIndex + 1;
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
                // Return is consumed even when Create is disabled.
                if (m_Create.isEnabled)
                    OnCreate();
                p.Use();
            }
        }
    }

    protected override void Refresh()
    {
        using (AutoProfile.Start("NewAssetUserThemePanel.Refresh()"))
        {
            // Old sprites are cleared along with the listing so their counts match.
            UITemplateManager.ClearInstances(m_BuiltinSnapshotTemplate.name);

            ClearListing();

            // Ownership is read once and used to drop Winter themes.
            bool snowFall = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);

            foreach (var asset in PackageManager.FilterAssets(UserAssetType.MapThemeMetaData))
            {
                if (asset != null && asset.isEnabled)
                {
                    // instantiate current asset into data.
                    // If the asset fails to load, log it and skip it
                    try
                    {
                        // Instantiation sits inside the try, so any exception up to the texture
                        // load skips this theme.
                        var data = asset.Instantiate<MapThemeMetaData>();

                        data.SetSelfRef(asset);

                        // If we don't own the Snowfall DLC hide the Winter maps
                        if (data.environment == "Winter" && !snowFall)
                            continue; // Ignore this item

                        // Only published themes are listed
                        if (!data.isPublished)
                            continue; // Ignore this item

                        // The display name is the theme name plus a formatted author suffix when
                        // the package has an author.
                        string name = data.name;

                        if (!string.IsNullOrEmpty(asset.package.packageAuthor))
                        {
                            name += " (" + LocaleFormatter.FormatGeneric("PACKAGEAUTHOR", ResolveName(asset.package.packageAuthor)) + ")";
                        }

                        // Added before its sprite, keeping listing order equal to child order.
                        AddToListing(name, asset, data);

                        var go = UITemplateManager.GetAsGameObject(m_BuiltinSnapshotTemplate.name);
                        var texture = m_Container.AttachUIComponent(go) as UITextureSprite;

                        texture.eventClick += (UIComponent c, UIMouseEventParameter p) =>
                        {
                            // zOrder doubles as the listing index, relying on one child per listed
                            // theme in listing order.
                            selectedIndex = p.source.zOrder;
                        };

                        // Starts small; ForceSelectedIndex(0) enlarges the first thumbnail.
                        texture.size = m_MinSize;

                        if (data.imageRef != null)
                        {
                            texture.texture = data.imageRef.Instantiate<Texture>();
                            texture.texture.wrapMode = TextureWrapMode.Repeat;
                        }
                        else
                        {
                            // Themes without an image get m_DefaultTexture instead.
                            texture.texture = m_DefaultTexture;
                        }
                    }
                    catch (Exception e)
                    {
                        // Logs the asset name and exception on the serialization channel, then
                        // moves on to the next asset.
                        CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + e);
                        continue; // Ignore this item
                    }
                }
            }

            // An empty list shows a placeholder and disables creating.
            if (GetListingCount() == 0)
            {
                m_ThemeName.text = Locale.Get("NEWMAP_NOTHEME");
                m_Create.isEnabled = false;
            }
            else
            {
                m_Create.isEnabled = true;
            }

            // Disabled first so they stay off when ForceSelectedIndex(0) finds no child.
            m_Previous.isEnabled = false;
            m_Next.isEnabled = false;
            ForceSelectedIndex(0);
        }
    }

    public void OnCreate()
    {
        // The selected theme supplies both the simulation metadata and the environment used below.
        MapThemeMetaData data = GetListingMetaData(selectedIndex);

        SimulationMetaData sim = new SimulationMetaData();
        sim.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
        sim.m_WorkshopPublishedFileId = PublishedFileId.invalid;
        sim.m_updateMode = m_Mode;
        // The theme travels with the simulation metadata into the loaded level.
        sim.m_MapThemeMetaData = data;
        sim.m_invertTraffic = m_Owner.InvertTraffic ? SimulationMetaData.MetaBool.True : SimulationMetaData.MetaBool.False;

        // We need the builtin SystemMapMetaData
        Package.Asset system = PackageManager.FindAssetByName("System.BuiltinTerrainMap-" + data.environment);
        // The built-in terrain asset is found by a name built from the environment; for example,
        // "Winter" looks up "System.BuiltinTerrainMap-Winter".
        SystemMapMetaData smd = system.Instantiate<SystemMapMetaData>();

        // Loads the built-in map's assetRef, with the theme carried in sim.
        LoadingManager.instance.LoadLevel(smd.assetRef, "AssetEditor", "InAssetEditor", sim, false);
        // Close our self
        UIView.library.Hide(typeof(NewAssetPanel).Name, 1);
    }
}
