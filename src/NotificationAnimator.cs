/*
 * Pulses a sprite by shrinking it to m_targetScale of its width and growing it back, each leg
 * taking m_animationTime, while the owning component is visible. StartAnim and StartAnim2 pass
 * control to each other as completion callbacks. m_isAnimating stops a second chain from starting
 * when visibility returns.
 */
using System;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class NotificationAnimator : UICustomControl
{
    public UISprite m_sprite;
    public float m_animationTime = 1f;
    public float m_targetScale = 0.7f;
    private float m_baseSize;
    private bool m_isAnimating;
    
    private void Awake()
    {
        // The base size is read from the sprite width once; e.g. width 40 with scale 0.7 pulses
        // between 40×40 and 28×28.
        this.m_baseSize = this.m_sprite.size.x;
        this.component.eventVisibilityChanged += new PropertyChangedEventHandler<bool>(this.OnVisChanged);
        this.m_isAnimating = true;
        this.StartAnim();
    }

    private void OnVisChanged(UIComponent component, bool visible)
    {
        // Restarts only when the previous chain has stopped, which happens when a leg is due while
        // the component is hidden.
        if (visible && !this.m_isAnimating)
        {
            this.m_isAnimating = true;
            this.StartAnim();
        }
    }

    private void StartAnim()
    {
        if (this.component.isVisible)
        {
            ValueAnimator.Animate(
                delegate (float val)
                {
                    // Size updates are skipped once m_sprite is null.
                    if (this.m_sprite != null)
                        this.m_sprite.size = new Vector2(val, val);
                },
                new AnimatedFloat(this.m_baseSize, this.m_baseSize * this.m_targetScale, this.m_animationTime),
                new System.Action(this.StartAnim2));
        }
        else
            this.m_isAnimating = false;
    }

    private void StartAnim2()
    {
        if (this.component.isVisible)
        {
            ValueAnimator.Animate(
                delegate (float val)
                {
                    if (this.m_sprite != null)
                        this.m_sprite.size = new Vector2(val, val);
                },
                new AnimatedFloat(this.m_baseSize * this.m_targetScale, this.m_baseSize, this.m_animationTime),
                new System.Action(this.StartAnim));
        }
        else
            this.m_isAnimating = false;
    }
}
