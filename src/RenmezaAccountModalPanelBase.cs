/*
 * Shared base for the account modal panels. Each one starts hidden, moved under the root UI view
 * and centered. Start then sets a logo caption on platforms other than Steam and calls the
 * overridable Initialize, which focuses the panel if it is already visible.
 */
using ColossalFramework.UI;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;
using UnityEngine;

public class ParadoxAccountModalPanelBase : UICustomControl
{
    private UISprite captionSprite;

    protected virtual void Awake()
    {
        component.Hide();

        // Parent adjustment
        component.transform.parent = UIView.GetAView().transform;
        component.CenterToParent();
    }

    void Start()
    {
        if (PlatformService.platformType != PlatformType.Steam)
        {
            captionSprite = Find<UISprite>("CaptionSprite");
            if (captionSprite != null)
            {
                captionSprite.spriteName = "pdxLogo";
                captionSprite.width = 32;
            }
        }

        Initialize();
    }

    protected virtual void Initialize()
    {
        if (component.isVisible)
        {
            component.Focus();
        }
    }

    protected virtual void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            // By default both Enter and Escape close the panel; ParadoxAccountCreate overrides
            // this so that Enter submits the form.
            if (p.keycode == KeyCode.Return || p.keycode == KeyCode.Escape)
            {
                OnClosed();
                p.Use();
            }
        }
    }

    protected virtual void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            comp.Focus();
        }
    }

    public virtual void OnClosed()
    {
        // Hides the panel by its runtime type name, so each subclass closes its own panel.
        UIView.library.Hide(this.GetType().Name, -1);
    }
}
