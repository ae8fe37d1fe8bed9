/*
 * Grows a button to 1.2 times the size read in Awake when the mouse enters, and shrinks it back
 * when the mouse leaves, each over m_InterpTime.
 */
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework;

public class ScaleButtonOnMouseHover : UICustomControl
{
    private UIButton m_Component;
    private Vector2 m_Size;

    private float m_InterpTime = 0.3f;
    private EasingType m_EasingType = (EasingType)27;

    private void Awake()
    {
        m_Component = this.GetComponent<UIButton>();
        m_Size = m_Component.size;
    }

    public void OnMouseEnter(UIComponent component, UIMouseEventParameter p)
    {
        // Both directions use the same key built from the instance ID. The leave animation always
        // starts from 1.2 and the enter animation from 1.
        ValueAnimator.Animate(this.GetInstanceID().ToString(), val => m_Component.size = m_Size * val, new AnimatedFloat(1f, 1.2f, m_InterpTime, m_EasingType));
    }

    public void OnMouseLeave(UIComponent component, UIMouseEventParameter p)
    {
        ValueAnimator.Animate(this.GetInstanceID().ToString(), val => m_Component.size = m_Size * val, new AnimatedFloat(1.2f, 1f, m_InterpTime, m_EasingType));
    }
}
