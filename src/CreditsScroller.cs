/*
 * Builds a list of credit lines from localized text blocks for each owned add-on and the base
 * game, then turns them into labels, sprites and gaps on a scrollable panel, reading one entry per
 * frame as the panel scrolls. Lines of the form "[tag]content" pick a TagInfo from m_Tags, and
 * every other line uses m_DefaultTag. m_CurrentYPosition adds up the content height laid out so
 * far, and each new item is placed at that height minus the current scroll offset. Items that
 * scroll past the top are destroyed. LateUpdate does nothing until StartScrolling runs, and
 * StopScrolling fades the panel out and hands control back to m_MainMenu. DLCIconUtils separately
 * maps add-on flags to sprite names.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class CreditsScroller : UICustomControl
{
    /// <summary>
    /// Chooses which of AddText, AddImage or AddSpace ParseLine calls for a tag.
    /// </summary>
    public enum TagType : int
    {
        Text = 0,
        Image = 1,
        Space = 2
    }

    /// <summary>
    /// Style and layout settings for one tag name. m_Tags holds the named ones, and m_DefaultTag
    /// serves untagged lines, unknown tags and empty content.
    /// </summary>
    [System.Serializable]
    public class TagInfo
    {
        /// <summary>
        /// Compared with the text between the brackets of an entry.
        /// </summary>
        public string tagName;
        public TagType m_TagType;
        public UIFont m_Font;
        public int m_FontSize;
        public UIHorizontalAlignment m_TextAlign = UIHorizontalAlignment.Center;
        public Color32 m_TextColor = Color.white;
        public bool m_UseGradient;
        public Color32 m_BottomColor;
        public bool m_UseShadows;
        public Color32 m_ShadowsColor;
        public Vector2 m_ShadowsOffset;
        /// <summary>
        /// When m_FixedHeight is set, m_Height replaces the measured item height as the vertical
        /// advance. For Space tags, a m_Height of zero or less means 1.1 panel heights.
        /// </summary>
        public int m_Height = 20;
        public bool m_FixedHeight;
        public UITextureAtlas m_Atlas;
    }

    public MainMenu m_MainMenu;
    public Color32 m_BackgroundColor;

    /// <summary>
    /// Units per second added to the panel's vertical scroll position. The arrow keys change it at
    /// runtime, and StartScrolling restores it from m_OriginalScrollSpeed.
    /// </summary>
    public float m_ScrollSpeed = 25f;
    public float m_MenuFadeoutTime = 0.5f;
    /// <summary>
    /// Seconds for the opacity fades run by StartScrolling and StopScrolling.
    /// </summary>
    public float m_CreditsFadeinTime = 0.5f;
    public float m_MenuFadeinTime = 0.5f;
    public float m_CreditsFadeoutTime = 0.5f;

    /// <summary>
    /// Advance for spaces whose tag has no fixed height, whatever that tag's m_Height is.
    /// </summary>
    public int m_DefaultSpaceHeight = 20;
    /// <summary>
    /// Copy of the configured speed taken in Start. It is the value StartScrolling restores and the
    /// step size for arrow-key speed changes.
    /// </summary>
    float m_OriginalScrollSpeed;
    /// <summary>
    /// Gates LateUpdate. It stays true until the fade-out in StopScrolling completes, so the text
    /// keeps moving while it fades.
    /// </summary>
    bool m_Scrolling;

    /// <summary>
    /// Newest and oldest live items. LateUpdate reads more entries while m_LastItem's top is inside
    /// the panel, and removes m_FirstItem once it is fully above the top.
    /// </summary>
    UIComponent m_LastItem;
    UIComponent m_FirstItem;

    UIScrollablePanel m_Panel;

    /// <summary>
    /// Index of the next entry in m_ScrollEntries to lay out.
    /// </summary>
    int m_EndLineRead;
    List<string> m_ScrollEntries = new List<string>();
    public TagInfo m_DefaultTag;
    public TagInfo[] m_Tags;

    /// <summary>
    /// Total content height laid out since StartReadTexts, in unscrolled coordinates.
    /// </summary>
    float m_CurrentYPosition;
    /// <summary>
    /// Reading gives the panel-relative position for the next item. With 500 units laid out and the
    /// panel scrolled by 320, a new item goes at 180. Writing sets the raw total without the
    /// offset.
    /// </summary>
    float currentYPosition
    {
        get
        {
            return m_CurrentYPosition - m_Panel.scrollPosition.y;
        }
        set
        {
            m_CurrentYPosition = value;
        }
    }

    /// <summary>
    /// Appends each line of one localized block to m_ScrollEntries, including empty lines, which
    /// later become spaces.
    /// </summary>
    void LoadScrollText(string credits)
    {
        using (StringReader sr = new StringReader(credits))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                m_ScrollEntries.Add(line);
            }
        }
    }

    /// <summary>
    /// Rebuilds m_ScrollEntries in this order: for each owned add-on, a "[screenspace]" entry
    /// followed by its block; then one more "[screenspace]" and the base credits; then, if a
    /// stadium add-on is owned, a "[largespace]" entry and the stadium block. The bracketed
    /// separators go through ParseLine and m_Tags like any other tag.
    /// </summary>
    void LoadScrollText()
    {
        m_ScrollEntries.Clear();

        //Industry
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC))
        {
            m_ScrollEntries.Add("[screenspace]");
            LoadScrollText(Locale.Get("GAME_CREDITSIN"));
        }

        // Parks
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
        {
            m_ScrollEntries.Add("[screenspace]");
            LoadScrollText(Locale.Get("GAME_CREDITSPL"));
        }

        // Green Cities
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC))
        {
            m_ScrollEntries.Add("[screenspace]");
            LoadScrollText(Locale.Get("GAME_CREDITSGB"));
        }

        // Mass Transit
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC))
        {
            m_ScrollEntries.Add("[screenspace]");
            LoadScrollText(Locale.Get("GAME_CREDITSMT"));
        }

        // Disasters
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
        {
            m_ScrollEntries.Add("[screenspace]");
            LoadScrollText(Locale.Get("GAME_CREDITSND"));
        }

        // Snowfall
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC))
        {
            m_ScrollEntries.Add("[screenspace]");
            LoadScrollText(Locale.Get("GAME_CREDITSWW"));
        } 
       
        // After Dark
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC))
        {
            m_ScrollEntries.Add("[screenspace]");
            LoadScrollText(Locale.Get("GAME_CREDITSAD"));
        }

        m_ScrollEntries.Add("[screenspace]");

        // Resets the read cursor so the next layout starts from the first entry.
        m_EndLineRead = 0;

        LoadScrollText(Locale.Get("GAME_CREDITS"));
        if (SteamHelper.IsSomeStadiumDLCOwned())
        {
            m_ScrollEntries.Add("[largespace]");
            LoadScrollText(Locale.Get("GAME_STADIUMS"));
        }
    }
    /// <summary>
    /// Resets the layout state. StartScrolling calls this after zeroing the scroll position, so
    /// content height 0 maps to the panel's top edge.
    /// </summary>
    void StartReadTexts()
    {
        currentYPosition = 0f;
        m_EndLineRead = 0;
        m_FirstItem = null;
        m_LastItem = null;
    }

    /// <summary>
    /// Turns one entry into one layout step. "[title]Team" splits into tag "title" and content
    /// "Team". A known tag dispatches on its TagType. An unknown tag or an untagged line uses
    /// m_DefaultTag, where empty content or an empty line becomes a space. Returns false only for
    /// null.
    /// </summary>
    bool ParseLine(string line)
    {
        if (line != null)
        {
            if (line.StartsWith("["))
            {
                int index = line.IndexOf("]");
                string tagName = line.Substring(1, index - 1);
                string content = line.Substring(index + 1);
                var tagInfo = GetTagInfo(tagName);
                if (tagInfo != null)
                {
                    if (tagInfo.m_TagType == TagType.Text)
                    {
                        AddText(tagInfo, content);
                    }
                    else if (tagInfo.m_TagType == TagType.Image)
                    {
                        AddImage(tagInfo, content);
                    }
                    else if (tagInfo.m_TagType == TagType.Space)
                    {
                        AddSpace(tagInfo);
                    }
                }
                else
                {
                    if (content == string.Empty)
                    {
                        AddSpace(m_DefaultTag);
                    }
                    else
                    {
                        AddText(m_DefaultTag, content);
                    }
                }
            }
            else
            {
                // No tags
                if (line == string.Empty)
                {
                    AddSpace(m_DefaultTag);
                }
                else
                {
                    AddText(m_DefaultTag, line);
                }
            }

            return true;

        }
        return false;
    }

    /// <summary>
    /// Parses up to lineCount entries from the cursor and returns the result of the last parse that
    /// ran. It returns false if the cursor was already past the end. LateUpdate calls it with the
    /// default of one entry per frame.
    /// </summary>
    bool ReadTexts(int lineCount = 1)
    {
        bool lineRead = false;
        for (int i = 0; i < lineCount; i++)
        {
            if (m_EndLineRead < m_ScrollEntries.Count)
            {
                lineRead = ParseLine(m_ScrollEntries[m_EndLineRead]);
                m_EndLineRead++;
            }
        }
        return lineRead;
    }

    /// <summary>
    /// Removes the oldest child and promotes the child found at m_FirstItem's zOrder plus one. When
    /// no such child exists, nothing is removed, so the last laid-out item stays for LateUpdate's
    /// end check.
    /// </summary>
    void ClearTexts()
    {
        // Find the next component

        int zOrder = m_FirstItem.zOrder + 1;
        if (zOrder < component.components.Count)
        {
            var temp = component.components[zOrder];

            var item = m_FirstItem;
            component.RemoveUIComponent(item);
            Destroy(item.gameObject);

            m_FirstItem = temp;
            m_FirstItem.zOrder = 0;
        }
    }

    /// <summary>
    /// Destroys every child immediately rather than at the end of the frame, so the panel is empty
    /// when this returns. StopScrolling calls it after the fade-out.
    /// </summary>
    public void ClearCredits()
    {
        while (component.components.Count > 0)
        {
            var item = component.components[0];
            component.RemoveUIComponent(item);
            DestroyImmediate(item.gameObject);
        }
    }

    /// <summary>
    /// Expects the component to be a UIScrollablePanel. m_Panel is then used by LateUpdate,
    /// StartScrolling and currentYPosition.
    /// </summary>
    void Start()
    {
        m_Panel = component as UIScrollablePanel;
        m_Scrolling = false;
        m_FirstItem = null;
        m_LastItem = null;
        // Saved before any key press can change the speed, so StartScrolling can restore it.
        m_OriginalScrollSpeed = m_ScrollSpeed;

        LoadScrollText();
    }

    /// <summary>
    /// The handlers are attached only while the component is enabled, and OnDisable removes the
    /// same two handlers.
    /// </summary>
    void OnEnable()
    {
        UIFontManager.callbackRequestCharacterInfo += RequestCharacterInfo;
        LocaleManager.eventLocaleChanged += OnLocaleChanged;
    }


    void OnDisable()
    {
        UIFontManager.callbackRequestCharacterInfo -= RequestCharacterInfo;
        LocaleManager.eventLocaleChanged -= OnLocaleChanged;
    }

    /// <summary>
    /// Rebuilds the entries in the new language. Items already laid out keep their old text.
    /// </summary>
    void OnLocaleChanged()
    {
        LoadScrollText();
    }

    /// <summary>
    /// Runs when the font manager asks for character requests. It walks the panel's children and
    /// requests the glyphs of each label's text at the size that label is drawn.
    /// </summary>
    void RequestCharacterInfo()
    {
        for (int i = 0; i < component.components.Count; i++)
        {
            var label = component.components[i] as UILabel;
            if (label != null)
            {
                UIDynamicFont dynFont = label.font as UIDynamicFont;
                // Requested size is textScale * font.size, rounded up. For example, textScale 1.5
                // with size 16 gives ceil(24) = 24.
                dynFont.AddCharacterRequest(label.text, Mathf.CeilToInt(label.textScale * label.font.size), FontStyle.Normal);
            }
        }


    }

    void LateUpdate()
    {
        if (m_Scrolling)
        {
            // Lay out one more entry while the newest item's top is still inside the panel, or
            // before any item exists.
            if (m_LastItem == null || m_LastItem.relativePosition.y < m_Panel.size.y)
            {
                ReadTexts();
            }
            if (m_FirstItem != null)
            {
                // Destroy the oldest item once its bottom edge has scrolled above the panel's top.
                if (m_FirstItem.relativePosition.y + m_FirstItem.size.y < 0f)
                {
                    ClearTexts();
                }
            }

            // Advances by speed times frame time. At 25 units per second and 0.02 s per frame, the
            // panel moves 0.5.
            m_Panel.scrollPosition = new Vector2(0f, m_Panel.scrollPosition.y + m_ScrollSpeed * Time.deltaTime);
            // Ends the credits once the newest item is fully above the top, or while no item has
            // been laid out.
            if (m_LastItem == null || m_LastItem.relativePosition.y + m_LastItem.size.y < 0f)
            {
                StopScrolling();
            }
        }
    }

    /// <summary>
    /// Makes the panel modal while visible so it receives input. On hiding, it pops the modal only
    /// if this panel is the current modal, leaving any other component's modal state alone.
    /// </summary>
    void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            UIView.PushModal(component);
            component.Focus();
        }
        else if (UIView.GetModalComponent() == component)
        {
            UIView.PopModal();
        }
    }



    /// <summary>
    /// Order matters. The scroll position is zeroed before StartReadTexts so layout starts at the
    /// panel top. Then one entry is laid out and the panel fades in from transparent.
    /// </summary>
    public void StartScrolling()
    {
        m_ScrollSpeed = m_OriginalScrollSpeed;
        m_Scrolling = true;
        m_Panel.scrollPosition = Vector2.zero;
        StartReadTexts();
        ReadTexts();

        ValueAnimator.Animate("CreditsFadein", delegate (float val)
        {
            component.opacity = val;
        }, new AnimatedFloat(0f, 1f, m_CreditsFadeinTime));
    }

    /// <summary>
    /// Fades the panel out. Only when the fade finishes does it pop the modal, clear m_Scrolling,
    /// notify m_MainMenu and destroy the items.
    /// </summary>
    public void StopScrolling()
    {
        ValueAnimator.Animate("CreditsFadeout", delegate (float val)
        {
            component.opacity = val;
        }, new AnimatedFloat(1f, 0f, m_CreditsFadeoutTime), delegate ()
        {
            UIView.PopModal();
            m_Scrolling = false;
            m_MainMenu.CreditsEnded();
            ClearCredits();
        });
    }

    /// <summary>
    /// Any click not already handled ends the credits.
    /// </summary>
    public void OnMouseDown(UIComponent component, UIMouseEventParameter p)
    {
        if (!p.used)
        {
            StopScrolling();
        }
    }

    /// <summary>
    /// Up and Down change the speed by m_OriginalScrollSpeed over 0.3 s. Both use one animation
    /// name, so a new change waits for the running one. With an original speed of 25, Up takes 75
    /// to 50 and never goes below 0. Down is allowed while the speed is below 400, so 375 goes to
    /// 400. Escape, Return and Space end the credits.
    /// </summary>
    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            if (p.keycode == KeyCode.UpArrow)
            {
                if (!ValueAnimator.IsAnimating("CreditsScrollFaster") && m_ScrollSpeed > 0)
                {
                    ValueAnimator.Animate("CreditsScrollFaster", delegate (float val)
                    {
                        m_ScrollSpeed = val;
                    }, new AnimatedFloat(m_ScrollSpeed, Mathf.Max(m_ScrollSpeed - m_OriginalScrollSpeed, 0f), 0.3f));
                }
            }
            else if (p.keycode == KeyCode.DownArrow)
            {
                if (!ValueAnimator.IsAnimating("CreditsScrollFaster") && m_ScrollSpeed < 400)
                {
                    ValueAnimator.Animate("CreditsScrollFaster", delegate (float val)
                    {
                        m_ScrollSpeed = val;
                    }, new AnimatedFloat(m_ScrollSpeed, m_ScrollSpeed + m_OriginalScrollSpeed, 0.3f));
                }
            }
            else if (p.keycode == KeyCode.Escape || p.keycode == KeyCode.Return || p.keycode == KeyCode.Space)
            {
                StopScrolling();
            }
        }
    }


    /// <summary>
    /// Linear search by exact, case-sensitive name. The first match wins, and null means the tag is
    /// unknown.
    /// </summary>
    TagInfo GetTagInfo(string tagName)
    {
        for (int i = 0; i < m_Tags.Length; i++)
        {
            if (m_Tags[i].tagName == tagName)
            {
                return m_Tags[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Adds a sprite named by content from the tag's atlas, centred horizontally: a 300-wide sprite
    /// in an 800-wide panel sits at x 250. The layout then advances by the tag's fixed height if
    /// set, otherwise by the sprite height.
    /// </summary>
    UIComponent AddImage(TagInfo tagInfo, string content)
    {
        var sprite = component.AddUIComponent<UISprite>();
        sprite.pivot = UIPivotPoint.MiddleCenter;
        sprite.anchor = UIAnchorStyle.Top | UIAnchorStyle.CenterHorizontal;
        if (tagInfo != null)
        {
            sprite.atlas = tagInfo.m_Atlas;
        }
        sprite.spriteName = content;
        // The atlas entry supplies the natural size. Its width is capped at the panel width while
        // its height is kept. If the name isn't found, the sprite keeps its default size.
        var spriteInfo = sprite.atlas[sprite.spriteName];
        if (spriteInfo != null)
        {
            var size = spriteInfo.pixelSize;
            // Clamp the size
            size.x = Mathf.Min(size.x, component.width);
            sprite.size = size;
        }

        sprite.relativePosition = new Vector3((sprite.parent.size.x - sprite.size.x) * 0.5f, currentYPosition);

        m_CurrentYPosition += tagInfo != null && tagInfo.m_FixedHeight ? tagInfo.m_Height : sprite.height;

        m_LastItem = sprite;
        if (m_FirstItem == null)
        {
            m_FirstItem = m_LastItem;
        }

        return sprite;
    }
    /// <summary>
    /// Adds a label as wide as the panel, with word wrap and automatic height, so long text wraps
    /// and the label grows taller. The advance follows the same fixed-height rule as AddImage.
    /// </summary>
    UIComponent AddText(TagInfo tagInfo, string content)
    {
        var label = component.AddUIComponent<UILabel>();
        label.pivot = UIPivotPoint.MiddleCenter;
        if (tagInfo != null)
        {
            label.font = tagInfo.m_Font;
            UIFontManager.Invalidate(label.font);
            // Converts the tag's requested size into a scale of the font's base size: m_FontSize
            // 24 with a font of size 16 gives 1.5.
            label.textScale = (float)tagInfo.m_FontSize / label.font.size;
            label.textColor = tagInfo.m_TextColor;
            label.textAlignment = tagInfo.m_TextAlign;
            label.useGradient = tagInfo.m_UseGradient;
            label.bottomColor = tagInfo.m_BottomColor;
            label.useDropShadow = tagInfo.m_UseShadows;
            label.dropShadowColor = tagInfo.m_ShadowsColor;
            label.dropShadowOffset = tagInfo.m_ShadowsOffset;

            // Optional atlas field
            if (tagInfo.m_Atlas != null)
            {
                label.atlas = tagInfo.m_Atlas;
            }
        }
        else
        {
            label.textAlignment = UIHorizontalAlignment.Center;
        }
        label.autoSize = false;
        label.width = component.width;
        label.wordWrap = true;
        label.autoHeight = true;
        label.anchor = UIAnchorStyle.Top | UIAnchorStyle.Left | UIAnchorStyle.Right;
        label.text = content;

        // With the label as wide as its parent, this centring gives x 0.
        label.relativePosition = new Vector3((label.parent.size.x - label.size.x) * 0.5f, currentYPosition);

        m_CurrentYPosition += tagInfo != null && tagInfo.m_FixedHeight ? tagInfo.m_Height : label.height;

        m_LastItem = label;
        if (m_FirstItem == null)
        {
            m_FirstItem = m_LastItem;
        }

        return label;
    }
    /// <summary>
    /// Fixed-height tags add m_Height, or 1.1 panel heights when m_Height is zero or less; for a
    /// 600-high panel that is 660, a full screen of empty scroll. Other tags add
    /// m_DefaultSpaceHeight.
    /// </summary>
    void AddSpace(TagInfo tagInfo)
    {
        if (tagInfo.m_FixedHeight)
        {
            m_CurrentYPosition += tagInfo.m_Height > 0 ? tagInfo.m_Height : component.size.y * 1.1f;
        }
        else
        {
            m_CurrentYPosition += m_DefaultSpaceHeight;
        }
    }
}

/// <summary>
/// Maps add-on identifiers and bitmask flags to sprite names for icons and buy buttons.
/// </summary>
public static class DLCIconUtils
{
    /// <summary>
    /// Returns the icon sprite name for one add-on. The base game, NotAllowed and any unlisted
    /// value give an empty string.
    /// </summary>
    public static string DLCToIcon(SteamHelper.DLC dlc)
    {
        if (dlc == SteamHelper.DLC.BaseGameDLC || dlc == SteamHelper.DLC.NotAllowed)
        {
            return string.Empty;
        }
        else
            if (dlc == SteamHelper.DLC.DeluxeDLC)
        {
            return "DeluxeIcon";
        }
        else
            if (dlc == SteamHelper.DLC.AfterDarkDLC)
        {
            return "ADIcon";
        }
        else
            if (dlc == SteamHelper.DLC.SnowFallDLC)
        {
            return "WWIcon";
        }
        else
            if (dlc == SteamHelper.DLC.NaturalDisastersDLC)
        {
            return "NaturalDisastersIcon";
        }
        else
            if (dlc == SteamHelper.DLC.InMotionDLC)
        {
            return "MassTransitIcon";
        }
        else
            if (dlc == SteamHelper.DLC.GreenCitiesDLC)
        {
            return "GreenCitiesIcon";
        }
        else
            if (dlc == SteamHelper.DLC.ParksDLC)
        {
            return "ParkLifeIcon";
        }
        else
            if (dlc == SteamHelper.DLC.IndustryDLC)
        {
            return "IndustriesIcon";
        }
        else
            if (dlc == SteamHelper.DLC.Football)
        {
            return "MDIcon";
        }
        else
            if (dlc == SteamHelper.DLC.Football2345)
        {
            return "StadiumsDLCIcon";
        }
        else
            if (dlc == SteamHelper.DLC.RadioStation1)
        {
            return "RadioIconRelaxationStation";
        }
        else
            if (dlc == SteamHelper.DLC.RadioStation2)
        {
            return "RadioIconRockCity";
        }
        else
            if (dlc == SteamHelper.DLC.MusicFestival)
        {
            return "ConcertsIcon";
        }
        else
            if (dlc == SteamHelper.DLC.ModderPack1)
        {
            return "ArtDecoIcon";
        }
        else
            if (dlc == SteamHelper.DLC.ModderPack2)
        {
            return "HighTechIcon";
        }
        else
            if (dlc == SteamHelper.DLC.ModderPack3)
        {
            return "Modderpack3Icon";
        }
        else
            if (dlc == SteamHelper.DLC.OrientalBuildings)
        {
            return "ChineseBuildingsIcon";
        }
        else
            if (dlc == SteamHelper.DLC.Christmas)
        {
            return "RadioIconCarolsCandles_Candy";
        }
        else
           if (dlc == SteamHelper.DLC.RadioStation3)
        {
            return "RadioIconAllThatJazz";
        }
        else
          if (dlc == SteamHelper.DLC.RadioStation4)
        {
            return "RadioIconCountryRoad";
        }
        else
          if (dlc == SteamHelper.DLC.RadioStation5)
        {
            return "RadioIconSyntheticDawn";
        }
        return string.Empty;
    }
    /// <summary>
    /// Same cases as DLCToIcon, but returns buy-button sprite names.
    /// </summary>
    public static string DLCToBuyIcon(SteamHelper.DLC dlc)
    {
        if (dlc == SteamHelper.DLC.BaseGameDLC || dlc == SteamHelper.DLC.NotAllowed)
        {
            return string.Empty;
        }
        else
            if (dlc == SteamHelper.DLC.DeluxeDLC)
        {
            return "DeluxeBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.AfterDarkDLC)
        {
            return "ADBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.SnowFallDLC)
        {
            return "WWBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.NaturalDisastersDLC)
        {
            return "NaturalDisastersBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.InMotionDLC)
        {
            return "MassTransitBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.GreenCitiesDLC)
        {
            return "GreenCitiesBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.ParksDLC)
        {
            return "ParkLifeBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.IndustryDLC)
        {
            return "IndustriesBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.Football)
        {
            return "MDBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.Football2345)
        {
            return "StadiumsDLCBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.RadioStation1)
        {
            return "RadioIconRelaxationStation";
        }
        else
            if (dlc == SteamHelper.DLC.RadioStation2)
        {
            return "RockCityRadioBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.MusicFestival)
        {
            return "ConcertsBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.ModderPack1)
        {
            return "ArtDecoBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.ModderPack2)
        {
            return "HighTechBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.ModderPack3)
        {
            return "Modderpack3PackBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.OrientalBuildings)
        {
            return "ChineseBuildingsBuyButton";
        }
        else
            if (dlc == SteamHelper.DLC.Christmas)
        {
            return "CarolsCandles_CandyRadioBuyButton";
        }
        else
           if (dlc == SteamHelper.DLC.RadioStation3)
        {
            return "AllThatJazzRadioBuyButton";
        }
        else
          if (dlc == SteamHelper.DLC.RadioStation4)
        {
            return "CountryRoadRadioBuyButton";
        }
        else
          if (dlc == SteamHelper.DLC.RadioStation5)
        {
            return "SyntheticDawnRadioBuyButton";
        }
        return string.Empty;
    }

    /// <summary>
    /// Maps each flag set in the mask, in DLCs order, to its icon name and stops after maxCount
    /// names. A negative maxCount means no limit, and 0 gives an empty list. Every add-on that DLCs
    /// can yield has a non-empty name here.
    /// </summary>
    public static List<string> GetIcons(SteamHelper.DLC_BitMask dlcMask, int maxCount = -1)
    {
        var iconList = new List<string>();
        foreach(var fill in dlcMask.DLCs())
        {
            if (maxCount < 0 || iconList.Count < maxCount)
            {
                iconList.Add(DLCToIcon(fill));
            }
            else
            {
                break;
            }
        }
        return iconList;
    }
    /// <summary>
    /// Same as GetIcons, but with buy-button names.
    /// </summary>
    public static List<string> GetBuyIcons(SteamHelper.DLC_BitMask dlcMask, int maxCount = -1)
    {
        var iconList = new List<string>();
        foreach (var fill in dlcMask.DLCs())
        {
            if (maxCount < 0 || iconList.Count < maxCount)
            {
                iconList.Add(DLCToBuyIcon(fill));
            }
            else
            {
                break;
            }
        }
        return iconList;
    }
    /// <summary>
    /// Counts the set flags that DLCs recognises, capped at terminateAt when it is not negative:
    /// five flags with terminateAt 3 give 3.
    /// </summary>
    public static int CountIcons(SteamHelper.DLC_BitMask mask, int terminateAt = -1)
    {
        int count = 0;
        foreach (var dlc in mask.DLCs())
        {
            if (terminateAt < 0 || count < terminateAt)
            {
                count++;
            }
            else
            {
                break;
            }
        }
        return count;
    }



    /// <summary>
    /// Extension method that lazily yields the add-ons whose flags are set, in this fixed order.
    /// Bits not tested here are ignored.
    /// </summary>
    public static IEnumerable<SteamHelper.DLC> DLCs(this SteamHelper.DLC_BitMask mask)
    {
        if ((mask & SteamHelper.DLC_BitMask.DeluxeDLC) != 0)
        {
            yield return SteamHelper.DLC.DeluxeDLC;
        }
        if ((mask & SteamHelper.DLC_BitMask.AfterDarkDLC) != 0)
        {
            yield return SteamHelper.DLC.AfterDarkDLC;
        }
        if ((mask & SteamHelper.DLC_BitMask.SnowFallDLC) != 0)
        {
            yield return SteamHelper.DLC.SnowFallDLC;
        }
        if ((mask & SteamHelper.DLC_BitMask.NaturalDisastersDLC) != 0)
        {
            yield return SteamHelper.DLC.NaturalDisastersDLC;
        }
        if ((mask & SteamHelper.DLC_BitMask.InMotionDLC) != 0)
        {
            yield return SteamHelper.DLC.InMotionDLC;
        }
        if ((mask & SteamHelper.DLC_BitMask.GreenCitiesDLC) != 0)
        {
            yield return SteamHelper.DLC.GreenCitiesDLC;
        }
        if ((mask & SteamHelper.DLC_BitMask.ParksDLC) != 0)
        {
            yield return SteamHelper.DLC.ParksDLC;
        }
        if ((mask & SteamHelper.DLC_BitMask.IndustryDLC) != 0)
        {
            yield return SteamHelper.DLC.IndustryDLC;
        }
        if ((mask & SteamHelper.DLC_BitMask.Football) != 0)
        {
            yield return SteamHelper.DLC.Football;
        }
        if ((mask & SteamHelper.DLC_BitMask.Football2345) != 0)
        {
            yield return SteamHelper.DLC.Football2345;
        }
        if ((mask & SteamHelper.DLC_BitMask.RadioStation1) != 0)
        {
            yield return SteamHelper.DLC.RadioStation1;
        }
        if ((mask & SteamHelper.DLC_BitMask.RadioStation2) != 0)
        {
            yield return SteamHelper.DLC.RadioStation2;
        }
        if ((mask & SteamHelper.DLC_BitMask.MusicFestival) != 0)
        {
            yield return SteamHelper.DLC.MusicFestival;
        }
        if ((mask & SteamHelper.DLC_BitMask.ModderPack1) != 0)
        {
            yield return SteamHelper.DLC.ModderPack1;
        }
        if ((mask & SteamHelper.DLC_BitMask.ModderPack2) != 0)
        {
            yield return SteamHelper.DLC.ModderPack2;
        }
        if ((mask & SteamHelper.DLC_BitMask.ModderPack3) != 0)
        {
            yield return SteamHelper.DLC.ModderPack3;
        }
        if ((mask & SteamHelper.DLC_BitMask.OrientalBuildings) != 0)
        {
            yield return SteamHelper.DLC.OrientalBuildings;
        }
        if ((mask & SteamHelper.DLC_BitMask.Christmas) != 0)
        {
            yield return SteamHelper.DLC.Christmas;
        }
        if ((mask & SteamHelper.DLC_BitMask.RadioStation3) != 0)
        {
            yield return SteamHelper.DLC.RadioStation3;
        }
        if ((mask & SteamHelper.DLC_BitMask.RadioStation4) != 0)
        {
            yield return SteamHelper.DLC.RadioStation4;
        }
        if ((mask & SteamHelper.DLC_BitMask.RadioStation5) != 0)
        {
            yield return SteamHelper.DLC.RadioStation5;
        }
    }
        
}
