/*
 * At start, shows the what's-new dialog if its saved version is older, then opens the legal
 * disclaimer modal, or starts telemetry when none is needed.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class WhatsNewPanelShower : MonoBehaviour
{

    void Start()
    {
        var panel = UIView.library.Get<WhatsNewPanelPanel>("WhatsNewPanelPanel");
        if (panel.ShouldShow())
        {
            panel.Show();
        }
       
        if (LegalDisclaimerPanel.ShouldShow())
        {
            UIView.library.ShowModal<LegalDisclaimerPanel>("LegalDisclaimerPanel");
        } else {
           Singleton<PopsManager>.instance.BeginTelemetry();
        }
    }

}
