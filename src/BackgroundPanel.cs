/*
 * Builds a pool of background textures from the base set plus one set for each owned DLC, starts
 * on a random image and moves to the next one on a fixed timer. Two sprites are used: the texture
 * goes into whichever sprite the fade will reveal, and the second sprite's opacity is animated
 * between 0 and 1. Awake must run first because it fills the pool and looks up both sprites that
 * Update and SetImage use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class BackgroundPanel : UICustomControl
{
    public Texture2D[] m_NormalImages;
    public Texture2D[] m_AfterDarkImages;
    public Texture2D[] m_WinterWonderlandImages;
    public Texture2D[] m_NaturalDisastersImages;
    public Texture2D[] m_MassTransit;
    public Texture2D[] m_GreenCities;
    public Texture2D[] m_ParkLife;
    public Texture2D[] m_Industries;

    /// <summary>
    /// Index into m_Images of the image currently chosen; Update advances it modulo the pool size.
    /// </summary>
    private int m_CurrentImage;
    /// <summary>
    /// Counts down by frame time; it is reset to m_ImageIntervals on each switch.
    /// </summary>
    private float m_ImageTimeLeft; // seconds
    public float m_ImageIntervals = 30.0f; // seconds

    /// <summary>
    /// Filled once in Awake: the normal images first, then each owned DLC set in the order the
    /// checks run.
    /// </summary>
    List<Texture2D> m_Images = new List<Texture2D>();

    UITextureSprite m_Background0;
    UITextureSprite m_Background1;

    void Awake()
    {
        m_Images.AddRange(m_NormalImages);

        if(SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC))
            m_Images.AddRange(m_AfterDarkImages);

        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC))
            m_Images.AddRange(m_WinterWonderlandImages);

        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
            m_Images.AddRange(m_NaturalDisastersImages);

        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC))
            m_Images.AddRange(m_MassTransit);

        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC))
            m_Images.AddRange(m_GreenCities);

        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
            m_Images.AddRange(m_ParkLife);

        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC))
            m_Images.AddRange(m_Industries);

        // The int overload of Random.Range excludes the upper bound, so with 12 images the start
        // index is 0 to 11.
        m_CurrentImage = UnityEngine.Random.Range(0, m_Images.Count);

        m_Background0 = component as UITextureSprite;
        m_Background1 = Find<UITextureSprite>("BackgroundSprite2");
        // The second sprite starts fully transparent, so only the first shows; SetImage only acts
        // when this opacity is exactly 0 or 1.
        m_Background1.opacity = 0.0f;

        m_Background0.texture = m_Images[m_CurrentImage];

        m_ImageTimeLeft = m_ImageIntervals;
    }

    void Update()
    {
        m_ImageTimeLeft -= Time.deltaTime;

        // The timer is reset to the full interval rather than adding it, so any overshoot is
        // dropped; with 5 images at index 4, (4 + 1) % 5 wraps to 0.
        if (m_ImageTimeLeft < 0.0f)
        {
            m_ImageTimeLeft = m_ImageIntervals;
            
            m_CurrentImage = (m_CurrentImage + 1) % m_Images.Count;

            SetImage(m_CurrentImage);
        }
    }

    /// <summary>
    /// If the "BackgroundImage" fade is still running, or the opacity sits between 0 and 1, nothing
    /// changes, though Update has already moved m_CurrentImage on. At opacity 0 the new texture
    /// goes into the second sprite, which fades in over 1.33 s. At opacity 1 the new texture goes
    /// into the first sprite and the second fades out.
    /// </summary>
    public void SetImage(int id)
    {
        if (!ValueAnimator.IsAnimating("BackgroundImage"))
        {
            if (m_Background1.opacity == 0.0f)
            {
                m_Background1.texture = m_Images[m_CurrentImage];
                ValueAnimator.Animate("BackgroundImage", delegate(float val) { m_Background1.opacity = val; }, new AnimatedFloat(0f, 1f, 1.33f));
            }
            else if (m_Background1.opacity == 1.0f)
            {
                m_Background0.texture = m_Images[m_CurrentImage];
                ValueAnimator.Animate("BackgroundImage", delegate(float val) { m_Background1.opacity = val; }, new AnimatedFloat(1f, 0f, 1.33f));
            }
        }
    }
}
