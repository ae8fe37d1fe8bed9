/*
 * Fills a scrolling list with workshop entries as query results arrive and slowly auto-scrolls it.
 * Awake disables the panel when the static dontInitialize flag is set; otherwise it starts a
 * workshop query. OnQueryCompleted builds one templated entry per successful result, with a
 * shortened title, tags, a rating, a preview image and a click that opens the item in the platform
 * overlay. Update spins the loading sprite and starts a scroll by one entry's height every
 * m_AutoScrollInterval seconds. The mods button shows enabled and total mod counts and is
 * refreshed on plugin and locale changes.
 */
using UnityEngine;
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using ColossalFramework.PlatformServices;
using ColossalFramework.Packaging;

public class WorkshopAdPanel : UICustomControl
{
    public bool m_AutoScroll = true;

    /// <summary>
    /// Seconds of real time between automatic scroll steps.
    /// </summary>
    public int m_AutoScrollInterval = 20;

    /// <summary>
    /// Real time of the last auto-scroll start, or of Awake; read by Update.
    /// </summary>
    private float m_LastTime;

    private readonly static string kWorkshopAdTemplate = "WorkshopAdTemplate";

    private UIScrollablePanel m_ScrollContainer;

    public UIButton m_ModsButton;

    public EasingType m_EasingType = EasingType.QuarticEaseInOut;
    /// <summary>
    /// When set before Awake, the panel shows its disabled label, sends no query and turns off its
    /// own updates.
    /// </summary>
    internal static bool dontInitialize;

    private UILabel m_DisabledLabel;

    private UITextureSprite m_RefreshingSprite;

    private void Awake()
    {
        m_RefreshingSprite = Find<UITextureSprite>("LoadingWorkshopItems");

        m_RefreshingSprite.Show();

        m_DisabledLabel = Find<UILabel>("DisabledLabel");

        SetModsString();

        if (dontInitialize)
        {
            m_RefreshingSprite.isVisible = false;
            m_DisabledLabel.isVisible = true;
            component.isEnabled = false;
            enabled = false;
        }
        else
        {
            m_DisabledLabel.isVisible = false;
            PlatformService.workshop.QueryItems();
            m_LastTime = Time.realtimeSinceStartup;
            // m_ScrollContainer is looked up only here, so the disabled branch leaves it null.
            m_ScrollContainer = Find<UIScrollablePanel>("Container");
        }
    }

    /// <summary>
    /// Fills the button with enabled and total mod counts through the localized MOD_ENABLED_STATUS
    /// format.
    /// </summary>
    private void SetModsString()
    {
        m_ModsButton.text = LocaleFormatter.FormatGeneric("MOD_ENABLED_STATUS", new object[]{
            PluginManager.instance.enabledModCount,
            PluginManager.instance.modCount
        });
    }

    private void OnPluginsChanged()
    {
        SetModsString();
    }

    private void OnLocaleChanged()
    {
        SetModsString();
    }

    /// <summary>
    /// OnDisable undoes each of these subscriptions, so the shared workshop, plugin and locale
    /// events drop these handlers while the panel is off.
    /// </summary>
    private void OnEnable()
    {
        PlatformService.workshop.eventUGCQueryCompleted += OnQueryCompleted;

        PluginManager.instance.eventPluginsChanged += OnPluginsChanged;

        PluginManager.instance.eventPluginsStateChanged += OnPluginsChanged;

        LocaleManager.eventLocaleChanged += OnLocaleChanged;
    }

    private void OnDisable()
    {
        PlatformService.workshop.eventUGCQueryCompleted -= OnQueryCompleted;

        PluginManager.instance.eventPluginsChanged -= OnPluginsChanged;

        PluginManager.instance.eventPluginsStateChanged -= OnPluginsChanged;

        LocaleManager.eventLocaleChanged -= OnLocaleChanged;
    }

    /// <summary>
    /// Coroutine used when a result has no image; it spins the placeholder at 245 degrees per
    /// second, once per frame, until the download finishes.
    /// </summary>
    static IEnumerator FetchPreviewFromURL(string url, UITextureSprite sprite, UITextureSprite loading)
    {
        WWW www = new WWW(url);
        while (!www.isDone)
        {
            loading.transform.Rotate(Vector3.back, 245 * Time.deltaTime);
            yield return 0;
        }

        var number = 1;
        var count = 1;
        var mipmap = false;
        var linear = false;

        // A 1x1 texture is enough, since LoadImageIntoTexture resizes it to fit the downloaded
        // image.
        Texture2D texture = new Texture2D(number, count, TextureFormat.RGBA32, mipmap, linear);
        www.LoadImageIntoTexture(texture);

        sprite.texture = texture;
        loading.Hide();
    }

    void OnQueryCompleted(UGCDetails result, bool ioError)
    {
        // The global spinner hides on the first result, whether it succeeded or not.
        m_RefreshingSprite.Hide();

        try
        {
            if (result.result == Result.OK)
            {
                var component = m_ScrollContainer.AttachUIComponent(UITemplateManager.GetAsGameObject(kWorkshopAdTemplate));

                var title = result.title;
        
                var titleLabel = component.Find<UILabel>("Title");
                using (var renderer = titleLabel.ObtainRenderer())
                {
                    // Each character width is divided by this factor before the running sum is
                    // compared with the label width.
                    var invScaleFactor = titleLabel.GetUIView().PixelsToUnits();
                    var widths = renderer.GetCharacterWidths(title);
                    var sum = 0f;
                    for (var i = 0; i < widths.Length; i++)
                    {
                        sum += widths[i] / invScaleFactor;
                        if (sum > titleLabel.width)
                        {
                            // Keeps the characters up to three before the overflowing one and adds
                            // an ellipsis; overflow at i = 20 leaves 17 characters plus "...".
                            title = title.Substring(0, i - 3) + "...";
                            break;
                        }
                    }
                }
                // Tags go on a second line inside a colour tag.
                titleLabel.text = title + Environment.NewLine + "<color #50869a>" + result.tags + "</color>";
     
                var imageSprite = component.Find<UITextureSprite>("Image");
                var loadingImageSprite = component.Find<UITextureSprite>("LoadingImage");
                // A supplied image is used directly with clamp wrap; otherwise the entry shows a
                // spinner and downloads from imageURL.
                if (result.image != null)
                {
                    loadingImageSprite.Hide();
                    result.image.wrapMode = TextureWrapMode.Clamp;
                    imageSprite.texture = result.image;
                }
                else
                {
                    loadingImageSprite.Show();
                    StartCoroutine(FetchPreviewFromURL(result.imageURL, imageSprite, loadingImageSprite));
                }

                var rating = component.Find<UIProgressBar>("Rating");
                // A negative score hides the rating bar.
                rating.isVisible = result.score >= 0;
                rating.value = result.score;

                var button = component.Find<UIButton>("ClickableArea");
                // The handler captures this result, so each entry opens its own item; nothing
                // happens while the overlay is disabled.
                button.eventClick += delegate(UIComponent c, UIMouseEventParameter p)
                {
                    if (PlatformService.IsOverlayEnabled())
                    {
                        PlatformService.ActivateGameOverlayToWorkshopItem(result.publishedFileId);
                    }
                };
            }
            else
            {
                CODebugBase<LogChannel>.Warn(LogChannel.Core, "Workshop item: " + result.publishedFileId + " error: " + result.result);
            }
        }
        catch (Exception e)
        {
            // Errors while building an entry are logged instead of escaping into the workshop
            // event.
            CODebugBase<LogChannel>.Error(LogChannel.Core, e.ToString());
        }
    }

    /// <summary>
    /// Does nothing when the platform overlay is unavailable.
    /// </summary>
    public void OpenWorkshopInSteam()
    {
        if (PlatformService.IsOverlayEnabled())
        {
            PlatformService.ActivateGameOverlay(GameOverlayDialog.Browser);
        }
    }

    private void Update()
    {
        if (m_RefreshingSprite.isVisible)
        {
            m_RefreshingSprite.transform.Rotate(Vector3.back, 245 * Time.deltaTime);
        }

        // autoscroll
        if (m_AutoScroll && Time.realtimeSinceStartup - m_LastTime > m_AutoScrollInterval )
        {
            // The scroll distance is one template's height, so each step moves about one entry.
            var component = UITemplateManager.Peek(kWorkshopAdTemplate);

            // m_LastTime resets only when a new 2-second scroll starts; while one is running, the
            // check repeats next frame. realtimeSinceStartup means pauses or time scale don't
            // delay it.
            if ( !ValueAnimator.IsAnimating( "WorkshopScroll" ) )
            {

                ValueAnimator.Animate( "WorkshopScroll", ( value =>
                {
                    if ( m_ScrollContainer != null )
                        m_ScrollContainer.scrollPosition = new Vector2( m_ScrollContainer.scrollPosition.x, value );
                } ), new AnimatedFloat( m_ScrollContainer.scrollPosition.y, m_ScrollContainer.scrollPosition.y + component.height, 2.0f, m_EasingType ) );

                m_LastTime = Time.realtimeSinceStartup;
            }

        }
    }
}
