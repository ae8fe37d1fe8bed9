/*
 * Shows the built-in map themes as a horizontal strip of snapshot thumbnails and starts the asset
 * editor on the chosen one. Refresh rebuilds the listing from enabled SystemMapMetaData assets and
 * attaches one sprite per entry in the same order, so a listing index, a container child index and
 * a sprite's zOrder all name the same theme. Selection moves either through the selectedIndex
 * setter, which animates, or through ForceSelectedIndex, which is instant. Both grow the selected
 * sprite to m_MaxSize, shrink the previous one, update the name label and the Prev/Next buttons,
 * and scroll the selection to the middle. OnCreate reads the selection and m_Owner's traffic
 * option to load the level.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using UnityEngine;

public class NewAssetBuiltinThemePanel : LoadSavePanelBase<SystemMapMetaData>
{
    /// <summary>
    /// Template whose name is used in Refresh both to clear old thumbnail instances and to create
    /// one new instance per theme.
    /// </summary>
    public UITextureSprite m_BuiltinSnapshotTemplate;
    /// <summary>
    /// Owning dialog, read only in OnCreate for the invert-traffic choice.
    /// </summary>
    public NewAssetPanel m_Owner;

    /// <summary>
    /// Third argument of every AnimatedFloat here, shared by the resize and the scroll animations.
    /// </summary>
    public float m_InterpSpeed = 0.18f;

    /// <summary>
    /// Unselected thumbnails use m_MinSize and the selected one m_MaxSize; animations lerp between
    /// the two, and CalculatePosition assumes every item before the index is at minimum width.
    /// </summary>
    public Vector2 m_MinSize = new Vector2(157, 114);
    public Vector2 m_MaxSize = new Vector2(368, 267);

    /// <summary>
    /// Copied into the SimulationMetaData built by OnCreate; SetMode overwrites this default.
    /// </summary>
    SimulationManager.UpdateMode m_Mode = SimulationManager.UpdateMode.NewAsset;

    UIButton m_Create;
    UILabel m_ThemeName;
    UIScrollablePanel m_Container;
    UIButton m_Previous;
    UIButton m_Next;
    /// <summary>
    /// Index into both the listing and m_Container's children; it starts at 0.
    /// </summary>
    int m_SelectedIndex;
    /// <summary>
    /// Wheel deltas are summed here until the total reaches 1 in either direction.
    /// </summary>
    float m_AccumulatedMouseWheelDelta;

    public void SetMode(SimulationManager.UpdateMode mode)
    {
        m_Mode = mode;
    }
    
    public int selectedIndex
    {
        get { return m_SelectedIndex; }
        set
        {
            // Assigning the current index does nothing, so clicking the selected thumbnail does
            // not restart its animations.
            if (m_SelectedIndex != value)
            {
                // Bounds check, because a Refresh can leave fewer children than the stored index
                // points at.
                var comp = m_SelectedIndex >= 0 && m_SelectedIndex < m_Container.childCount ? m_Container.components[m_SelectedIndex] : null;
                // Shrinks the old thumbnail by running the lerp factor from 1 to 0, that is, from
                // max to min size, under a key built from its index.
                if (comp != null)
                    ValueAnimator.Animate(
                        "NewAsset" + m_SelectedIndex,
                        val =>
                        {
                            if (comp != null)
                                comp.size = Vector2.Lerp(m_MinSize, m_MaxSize, val);
                        },
                        new AnimatedFloat(1f, 0f, m_InterpSpeed)
                    );
                // The target must be an existing child; for an out-of-range value the selection,
                // label and buttons keep their old state.
                var comp2 = value >= 0 && value < m_Container.childCount ? m_Container.components[value] : null;
                if (comp2 != null)
                {
                    m_SelectedIndex = value;
                    m_ThemeName.text = GetListingItem(m_SelectedIndex);
                    m_Previous.isEnabled = m_SelectedIndex > 0;
                    // With 4 children, index 3 disables Next and index 0 disables Previous.
                    m_Next.isEnabled = m_SelectedIndex < m_Container.childCount - 1;
                    // Grows the new thumbnail from min to max under the key for its own index.
                    ValueAnimator.Animate(
                        "NewAsset" + m_SelectedIndex,
                        val =>
                        {
                            if (comp2 != null)
                                comp2.size = Vector2.Lerp(m_MinSize, m_MaxSize, val);
                        },
                        new AnimatedFloat(0f, 1f, m_InterpSpeed)
                    );
                    // Scrolls from the current x to the selected item's center minus half the
                    // container width, which leaves the selection centered.
                    ValueAnimator.Animate(
                        "Select",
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

    /// <summary>
    /// Applies the same end state as the setter with no animation, and it runs even when index
    /// equals the current selection; Refresh uses it because the sprites were just recreated at min
    /// size.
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
    /// Center x of item index, with earlier items at min width plus padding. Example: padding 10
    /// and index 2 give (157+10)*2 + (368+10)*0.5 = 334 + 189 = 523; a container 800 wide then
    /// scrolls to 523 - 400 = 123.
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
        // The wheel steps the selection rather than scrolling freely.
        m_Container.eventMouseWheel += OnContainerMouseWheel;
        m_Previous = Find<UIButton>("Prev");
        m_Previous.eventClick += OnSelectPrevious;
        // Double clicks are routed to the same step handlers as single clicks.
        m_Previous.eventDoubleClick += OnSelectPrevious;
        m_Next = Find<UIButton>("Next");
        m_Next.eventClick += OnSelectNext;
        m_Next.eventDoubleClick += OnSelectNext;
        // Refresh runs last because it writes to the label, buttons and container looked up above.
        Refresh();
    }

    public void OnContainerMouseWheel(UIComponent c, UIMouseEventParameter p)
    {
        // Example: deltas of -0.4 and then -0.7 total -1.1, which selects the next item and resets
        // the sum to 0; a single +1 selects the previous item.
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

    void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
    {
        component.CenterToParent();
    }

    void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        // The listing is rebuilt on every show, so asset enable changes take effect; on hide,
        // focus goes back to the tools menu.
        if (visible)
        {
            Refresh();
            component.CenterToParent();
            component.Focus();
        }
        else
        {
            ToolsMenu.SetFocus();
        }
    }

    public void OnSelectNext(UIComponent comp, UIMouseEventParameter p)
    {
        // Skips events already used, and marks this one used so no later handler acts on it.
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
        // Guard keeps the setter from being asked for an index before the first item.
        if (selectedIndex > 0)
            selectedIndex = selectedIndex - 1;
    }

    void SelectNext()
    {
        // Guard against stepping past the last child.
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
                // Return is consumed even when Create is disabled, for example when no theme is
                // listed.
                if (m_Create.isEnabled)
                    OnCreate();
                p.Use();
            }
            else if (p.keycode == KeyCode.Escape)
            {
                OnClosed(); // Close this popup
                p.Use();
            }
        }
    }

    protected override void Refresh()
    {
        using (AutoProfile.Start("NewAssetPanel.Refresh()"))
        {
            // Old sprites are cleared together with the listing, so the sprite count and the
            // listing count stay equal.
            UITemplateManager.ClearInstances(m_BuiltinSnapshotTemplate.name);

            ClearListing();

            // DLC ownership is checked once per refresh and is used to drop Winter themes.
            bool snowFall = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);

            foreach (var asset in PackageManager.FilterAssets(UserAssetType.SystemMapMetaData))
            {
                if (asset != null && asset.isEnabled)
                {
                    SystemMapMetaData data = asset.Instantiate<SystemMapMetaData>();

                    // If we don't own the Snowfall DLC hide the Winter maps
                    if (data.environment == "Winter" && !snowFall)
                        continue; // Ignore this item

                    // Resolve the environment name
                    string name = data.environment;
                    // Without a locale entry, the raw environment string is shown.
                    if (Locale.Exists("THEME_NAME", name))
                        name = Locale.Get("THEME_NAME", name);

                    // Added to the listing before its sprite is attached, which keeps the listing
                    // order and the child order identical.
                    AddToListing(name, asset, data);

                    var go = UITemplateManager.GetAsGameObject(m_BuiltinSnapshotTemplate.name);
                    var texture = m_Container.AttachUIComponent(go) as UITextureSprite;

                    texture.eventClick += (UIComponent c, UIMouseEventParameter p) =>
                    {
                        // The sprite's zOrder is taken as the listing index, which holds only
                        // while the container has exactly one child per listed theme, attached in
                        // listing order.
                        selectedIndex = p.source.zOrder;
                    };

                    // Every thumbnail starts at min size; ForceSelectedIndex(0) enlarges the first
                    // one afterwards.
                    texture.size = m_MinSize;

                    // Without an imageRef, the sprite keeps whatever texture the template instance
                    // carries.
                    if (data.imageRef != null)
                    {
                        texture.texture = data.imageRef.Instantiate<Texture>();
                        texture.texture.wrapMode = TextureWrapMode.Repeat;
                    }
                }
            }

            // With an empty list, a placeholder name is shown and creating is disabled.
            if (GetListingCount() == 0)
            {
                m_ThemeName.text = Locale.Get("NEWMAP_NOTHEME");
                m_Create.isEnabled = false;
            }
            else
            {
                m_Create.isEnabled = true;
            }

            // Both buttons are disabled first, so they stay disabled when ForceSelectedIndex(0)
            // finds no child; otherwise it sets them from index 0.
            m_Previous.isEnabled = false;
            m_Next.isEnabled = false;
            ForceSelectedIndex(0);
        }
    }

    public void OnCreate()
    {
        // Each creation gets a fresh GUID and no workshop file id.
        SimulationMetaData data = new SimulationMetaData();
        data.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
        data.m_WorkshopPublishedFileId = PublishedFileId.invalid;
        data.m_updateMode = m_Mode;
        data.m_invertTraffic = m_Owner.InvertTraffic ? SimulationMetaData.MetaBool.True : SimulationMetaData.MetaBool.False;

        // The listing data of the current selection becomes the level loaded into the asset
        // editor.
        LoadingManager.instance.LoadLevel(GetListingData(selectedIndex), "AssetEditor", "InAssetEditor", data, true);
        // Close our self
        UIView.library.Hide(GetType().Name, 1);
    }
}
