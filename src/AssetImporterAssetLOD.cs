/*
 * Wizard panel with Continue and Back buttons: Awake wires both and starts Continue disabled,
 * Reset disables it again, and Back returns the owner wizard to the previous step.
 */
using UnityEngine;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.Threading;


public class AssetImporterAssetLOD : AssetImporterPanelBase
{
    private UIButton m_ContinueButton;
    private UIButton m_BackButton;

    public void Reset()
    {
        this.m_ContinueButton.isEnabled = false;
    }

    private void Awake()
    {
        this.m_ContinueButton = this.Find<UIButton>("Continue");
        this.m_ContinueButton.eventClick += new MouseEventHandler(this.OnContinue);
        this.m_ContinueButton.isEnabled = false;

        this.m_BackButton = this.Find<UIButton>("Back");
        this.m_BackButton.eventClick += new MouseEventHandler(this.OnBack);
    }

    private void OnContinue(UIComponent comp, UIMouseEventParameter p)
    {
    }

    /// <summary>
    /// Moves the owner wizard back one step with no local cleanup.
    /// </summary>
    private void OnBack(UIComponent comp, UIMouseEventParameter p)
    {
        this.owner.GoBack();
    }
}
