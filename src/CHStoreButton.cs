/*
 * Holds inspector-set texture atlases, each with a button sprite name and a background sprite
 * name, grouped as TGP, QQ and Origin; Awake is empty, so nothing here reads them.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class CHStoreButton : UICustomControl
{
    [Header("TGP")]
    public UITextureAtlas m_AtlasTGPCH;

    /// <summary>
    /// The UISprite attribute names the atlas field this sprite name is picked from.
    /// </summary>
    [UISprite("m_AtlasTGPCH")]
    public string m_ButtonTGPCH;

    [UISprite("m_AtlasTGPCH")]
    public string m_BackgroundTGPCH;

    [Header("QQ")] 
    public UITextureAtlas m_AtlasQQCH;

    [UISprite("m_AtlasQQCH")]
    public string m_ButtonQQCH;

    [UISprite("m_AtlasQQCH")]
    public string m_BackgroundQQCH;

    [Header("Origin")]
    public UITextureAtlas m_AtlasOrigin;

    [UISprite("m_AtlasOrigin")]
    public string m_ButtonOrigin;

    [UISprite("m_AtlasOrigin")]
    public string m_BackgroundOrigin;

    void Awake()
    {
    }
}
