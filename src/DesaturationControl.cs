/*
 * Writes m_DesaturationAmount, a value from 0 to 1, into the _DesaturateAmount shader property of
 * the sibling UITextureSprite's material at start and every frame. Without such a sprite, the
 * behaviour disables itself.
 */
using ColossalFramework.UI;
using UnityEngine;

public class DesaturationControl : MonoBehaviour {

    [Range(0, 1f)]
    public float m_DesaturationAmount = 0;
    private int _DesaturateAmount = 0;
    UITextureSprite m_Target;
    

    void Awake()
    {
        m_Target = GetComponent<UITextureSprite>();
        if(m_Target == null)
        {
            enabled = false;
        }
        _DesaturateAmount = Shader.PropertyToID("_DesaturateAmount");

    }
    void Start()
    {
        m_Target.renderMaterial.SetFloat(_DesaturateAmount, m_DesaturationAmount);
    }
    void Update()
    {
        m_Target.renderMaterial.SetFloat(_DesaturateAmount, m_DesaturationAmount);
    }
}
