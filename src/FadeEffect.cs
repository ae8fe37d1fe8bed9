/*
 * Full-screen image effect that blits through the base class material with _Amount set to the
 * current fade amount.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;

[ExecuteInEditMode]
public class FadeEffect : ImageEffectBase
{
    private float m_Amount;

    public float amount
    {
        get
        {
            return m_Amount;
        }
        set
        {
            m_Amount = value;
            // An amount of 0 or less disables the component, so OnRenderImage stops running until
            // a positive amount is set.
            enabled = m_Amount > 0f;
        }
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        material.SetFloat("_Amount", m_Amount);
        Graphics.Blit(source, destination, material);
    }
}
