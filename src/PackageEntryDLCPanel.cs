/*
 * Shows one button per missing DLC for a content entry, reusing the panel's child buttons and
 * creating more from a shared template when needed. Refresh walks the DLCs in the missing mask, up
 * to the configured maximum, and RefreshButton styles each one either as a buy link or as a greyed
 * icon for an owned DLC. Leftover children are hidden. Clicking a buy button reads the DLC stored
 * on that button and opens the platform store overlay for it.
 */
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using System;
using UnityEngine;

public class PackageEntryDLCPanel : UICustomControl
{
    [SerializeField]
    UIButton m_ButtonTemplate;

    [SerializeField]
    int m_MaxButtonCount;

    /// <summary>
    /// Static, so the template name cached in Awake is shared by every panel instance; Awake must
    /// run before Refresh creates any buttons.
    /// </summary>
    static string sButtonTemplateName;

    private void Awake()
    {
        sButtonTemplateName = m_ButtonTemplate.name;
    }

    public void Refresh(SteamHelper.DLC_BitMask missing, String entryName, PublishedFileId id)
    {
        int buttonIndex = 0;
        // The child count is taken before the loop, so buttons attached inside it are not hidden
        // by the trailing loop.
        int numButtons = this.component.components.Count;
        foreach (SteamHelper.DLC dlc in DLCIconUtils.DLCs(missing))
        {
            if (buttonIndex >= m_MaxButtonCount)
            {
                break;
            }
            if (buttonIndex < numButtons)
            {
                RefreshButton((UIButton)this.component.components[buttonIndex], dlc);
            }
            else
            {
                GameObject buttonGo = UITemplateManager.GetAsGameObject(sButtonTemplateName);
                this.component.AttachUIComponent(buttonGo);
                RefreshButton(buttonGo.GetComponent<UIButton>(), dlc);
            }
            buttonIndex++;
        }
        // Hides the children beyond those just used; RefreshButton makes a reused one visible
        // again on a later call.
        for (int i = buttonIndex; i < numButtons; ++i)
        {
            this.component.components[i].Hide();
        }
    }

    private void RefreshButton(UIButton button, SteamHelper.DLC dlc)
    {
        // Removing the handler before adding it stops a reused button from getting the click
        // handler twice.
        button.eventClick -= OnDLCClick;
        button.eventClick += OnDLCClick;

        bool dlcIsOwned = SteamHelper.IsDLCOwned(dlc);

        if (!dlcIsOwned)
        {
            String iconName = DLCIconUtils.DLCToBuyIcon(dlc);
            button.objectUserData = dlc;
            button.normalBgSprite = iconName;
            button.hoveredBgSprite = iconName + "Hovered";
            button.pressedBgSprite = iconName + "Pressed";
            button.tooltip = Locale.Get("CONTENT_BUY", dlc.ToString());
            button.isVisible = true;
            button.isEnabled = true;
        }
        else
        {
            String iconName = DLCIconUtils.DLCToIcon(dlc);
            button.disabledBgSprite = iconName;
            button.tooltip = String.Empty;
            button.isVisible = true;
            button.isEnabled = false;
        }
    }

    private void OnDLCClick(UIComponent comp, UIMouseEventParameter e)
    {
        e.Use();
        SteamHelper.DLC dlc = (SteamHelper.DLC)comp.objectUserData;

        if (PlatformService.IsOverlayEnabled())
        {
            PlatformService.ActivateGameOverlayToStore((uint)dlc, OverlayToStoreFlag.None);
        }
    }
}
