/*
 * Gathers disaster aftermath reports and shows them in a panel, with a list for switching between
 * them. CheckForUnreportedDisasters queues a scan on the simulation thread. The scan sums the
 * damage counters of every disaster still flagged UnReported into one Report, clears those flags,
 * and dispatches the insertion of the report at the head of the list back to the main thread.
 * Refresh rebuilds the list titles from m_reports and shows the selected report's localized text,
 * while RemoveOldReports drops reports whose in-game expiry has passed. Reports are cleared
 * whenever a level loads.
 */
using System.Collections.Generic;
using UnityEngine;
using ICities;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.Threading;

public class DisasterReportPanel : UICustomControl {

  private UILabel m_messageText;
  private UIButton m_okayButton;
  private UIListBox m_listBox;

  /// <summary>
  /// Newest report first, and the list box items are rebuilt from this list in the same order, so
  /// list indexes match report indexes.
  /// </summary>
  private List<Report> m_reports;

  private const int MAX_DISASTER_REPORT_AGE = 49;    // Disaster reports expire after this many in-game days
  /// <summary>
  /// While disasters are approaching, a report is built only once at least this many unreported
  /// disasters have built up.
  /// </summary>
  private const int MAX_UNREPORTED_DISASTERS_COUNT = 10;

  /// <summary>
  /// Damage totals summed over every disaster covered by one report, plus the game time after which
  /// RemoveOldReports drops it.
  /// </summary>
  private class Report {
    public System.DateTime m_expiryDate;
    public string m_title;
    public GeneratedString m_disasterNames;
    public uint totalCitizensLost = 0;
    public uint totalBuildingsDestroyed = 0;
    public uint totalRoadMetersDestroyed = 0;
    public uint totalTrainTrackMetersDestroyed = 0;
    public uint totalPowerLineMetersDestroyed = 0;
    public uint totalBuildingFires = 0;
    public uint totalForestFires = 0;
    public uint totalBuildingsUpgraded = 0;

    /// <summary>
    /// Produces a heading that names the disasters, then either a single no-damage line when all
    /// counters are zero, or a casualties line followed by one line for each other nonzero counter.
    /// The casualties line is always present and reads as no casualties when the count is zero.
    /// </summary>
    public string GetLocalizedReport() {
      string res = StringUtils.SafeFormat(Locale.Get("DISASTERREPORT_AFTERMATH"), m_disasterNames.ToString()) + System.Environment.NewLine + System.Environment.NewLine;
      if ((totalCitizensLost + totalBuildingsDestroyed + totalRoadMetersDestroyed + totalTrainTrackMetersDestroyed + totalPowerLineMetersDestroyed + totalBuildingFires + totalForestFires + totalBuildingsUpgraded) == 0) {
        res += Locale.Get("DISASTERREPORT_NODAMAGE");
      } else {
        if (totalCitizensLost == 0) {
          res += Locale.Get("DISASTERREPORT_NOCASUALTIES") + System.Environment.NewLine + System.Environment.NewLine;
        } else {
          res += Locale.Get("DISASTERINFOWINDOW2") + ": " + totalCitizensLost + System.Environment.NewLine + System.Environment.NewLine;
        }
        if (totalBuildingsDestroyed > 0) {
          res += Locale.Get("DISASTERINFOWINDOW1") + ": " + totalBuildingsDestroyed + System.Environment.NewLine + System.Environment.NewLine;
        }
        if (totalRoadMetersDestroyed > 0) {
          res += Locale.Get("DISASTERINFOWINDOW3") + ": " + totalRoadMetersDestroyed + Locale.Get("DISASTERREPORT_UNIT_METERS") + System.Environment.NewLine + System.Environment.NewLine;
        }
        if (totalTrainTrackMetersDestroyed > 0) {
          res += Locale.Get("DISASTERREPORT_TRACKSDESTROYED") + ": " + totalTrainTrackMetersDestroyed + Locale.Get("DISASTERREPORT_UNIT_METERS") + System.Environment.NewLine + System.Environment.NewLine;
        }
        if (totalPowerLineMetersDestroyed > 0) {
          res += Locale.Get("DISASTERREPORT_POWERLINESDESTROYED") + ": " + totalPowerLineMetersDestroyed + Locale.Get("DISASTERREPORT_UNIT_METERS") + System.Environment.NewLine + System.Environment.NewLine;
        }
        if (totalBuildingFires > 0) {
          res += Locale.Get("DISASTERREPORT_BUILDINGFIRES") + ": " + totalBuildingFires + System.Environment.NewLine + System.Environment.NewLine;
        }
        if (totalForestFires > 0) {
          res += Locale.Get("DISASTERREPORT_FORESTFIRES") + ": " + totalForestFires + System.Environment.NewLine + System.Environment.NewLine;
        }
        if (totalBuildingsUpgraded > 0) {
          res += Locale.Get("DISASTERREPORT_BUILDINGSUPGRADED") + ": " + totalBuildingsUpgraded + System.Environment.NewLine + System.Environment.NewLine;
        }
      }
      return res;
    }
  }

  public bool reportsAvailable {
    get {
      return m_reports.Count > 0;
    }
  }

  /// <summary>
  /// Found on first use and cached, so the scene search in FindObjectOfType runs only while the
  /// field is still null.
  /// </summary>
  private WarningPhasePanel warningPhasePanel {
    get {
      if (m_warningPhasePanel == null) {
        m_warningPhasePanel = FindObjectOfType<WarningPhasePanel>();
      }
      return m_warningPhasePanel;
    }
  }
  private WarningPhasePanel m_warningPhasePanel;

  private void Awake() {

    m_messageText = Find<UILabel>("MessageText");
    m_okayButton = Find<UIButton>("OK");

    m_listBox = Find<UIListBox>("ReportListBox");       // Panel can show multiple reports, so needs a list of buttons for switching between them
    m_listBox.eventItemClicked += OnListBoxIndexChanged;

    m_reports = new List<Report>();    // Reports start off empty. Entries get added as disasters appear, and removed when they are old enough.

    // Returning here also skips hooking the level-loaded handler, so no reports are cleared on
    // load for these users.
    if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC)) {
      component.isVisible = false;      // Don't bother if user doesn't own the dlc required to have disasters!
      return;
    }

    LoadingManager.instance.m_levelLoaded += this.OnLevelLoaded;
  }

  private void OnDestroy() {
    LoadingManager.instance.m_levelLoaded -= this.OnLevelLoaded;
  }

  private void OnEnable() {
    LocaleManager.eventLocaleChanged += OnLocaleChanged;
  }

  private void OnDisable() {
    LocaleManager.eventLocaleChanged -= OnLocaleChanged;
  }

  /// <summary>
  /// GetLocalizedReport fetches its strings from Locale each time it is called, so refreshing after
  /// a language change rebuilds the shown text in the new language.
  /// </summary>
  private void OnLocaleChanged() {
    Refresh();
  }

  private void OnLevelLoaded(SimulationManager.UpdateMode updateMode) {
    component.isVisible = false;      // Turn off if we were, in case previous level was open

    m_reports.Clear();                      // Delete all reports, because we're in a new city
    Refresh();
  }

  public void OnDismissReportButton() {

    // With several reports, the selected one is removed and the selection moves back one place,
    // clamped at 0. Example: three reports with index 2 selected leave two, and index 1 is shown;
    // with index 0 selected, index 0, the former second report, is shown.
    int selectedIndex = m_listBox.selectedIndex;

    if (m_reports.Count > 1) {
      m_reports.RemoveAt(selectedIndex);

      // Decrement displayed index by one
      selectedIndex--;

      if (selectedIndex < 0) {
        selectedIndex = 0;
      }
      m_listBox.selectedIndex = selectedIndex;
      // Called directly so the message text follows the new selection; m_reports is already
      // shortened, so the index is valid.
      OnListBoxIndexChanged(null, selectedIndex);
      Refresh();
    } else {      // Only one report present, so delete it and close the panel
      m_reports.Clear();      // Dismiss report button can only be visible if we have one, so we should remove it
      Hide();
      // Lets the warning panel update its reports button now that no report is left.
      warningPhasePanel.RefreshReportsButtonVisibility();
    }
  }

  public void CheckForUnreportedDisasters(bool disastersAreApproaching) {

    // Run check in the simulation thread, in case other mods are adding disasters in there (we don't need to move our actual code here into the simulation thread, because 99% of it is string and list operations)
    Singleton<SimulationManager>.instance.AddAction(() => CheckForUnreportedDisastersSimulationThread(disastersAreApproaching));
  }

  private void CheckForUnreportedDisastersSimulationThread(bool disastersAreApproaching) {

    List<ushort> indexesOfUnreportedDisasters = new List<ushort>();

    DisasterManager disMan = DisasterManager.instance;

    ushort disasterIndex;
    // Slot 0 is never scanned; the loop stops at the buffer's m_size.
    for (disasterIndex = 1; disasterIndex < disMan.m_disasters.m_size; disasterIndex++) {
      if ((disMan.m_disasters.m_buffer[disasterIndex].m_flags & DisasterData.Flags.UnReported) != DisasterData.Flags.None) {
        var info = disMan.m_disasters.m_buffer[disasterIndex].Info;
        // A disaster with no Info is not added, so it keeps its UnReported flag and is checked
        // again on a later scan.
        if (info != null) {
          if (info.m_baseInfo != null) {
            info = info.m_baseInfo;
          }
          indexesOfUnreportedDisasters.Add(disasterIndex);
        }
      }
    }

    // Example: with disasters approaching and 4 unreported, no report is built and the flags stay
    // set, so those disasters are counted again next time. With none approaching, a single
    // unreported disaster is enough.
    if (indexesOfUnreportedDisasters.Count == 0 || (disastersAreApproaching && indexesOfUnreportedDisasters.Count < MAX_UNREPORTED_DISASTERS_COUNT)) {
      return;
    }

    Report newReport = new Report();

    // The expiry is the current game time plus MAX_DISASTER_REPORT_AGE days. RemoveOldReports
    // compares against it.
    newReport.m_expiryDate = SimulationManager.instance.m_currentGameTime + new System.TimeSpan(MAX_DISASTER_REPORT_AGE, 0, 0, 0);

    newReport.m_title = CurrentDateString();

    GeneratedString disastersNameGS = null;
    // A single disaster keeps its own name; several are joined with ", " between them, for example
    // "A, B, C".
    if (indexesOfUnreportedDisasters.Count == 1) {
      disastersNameGS = GetDisasterName(indexesOfUnreportedDisasters[0]);
    } else {
      List<GeneratedString> gsDisasterNames = new List<GeneratedString>();
      for (int i = 0; i < indexesOfUnreportedDisasters.Count; i++) {
        gsDisasterNames.Add(GetDisasterName(indexesOfUnreportedDisasters[i]));
      }
      disastersNameGS = new GeneratedString.Join(new GeneratedString.String(", "), gsDisasterNames.ToArray());
    }

    newReport.m_disasterNames = disastersNameGS;

    int i2;
    for (i2 = 0; i2 < indexesOfUnreportedDisasters.Count; i2++) {
      disasterIndex = indexesOfUnreportedDisasters[i2];
      newReport.totalCitizensLost += (uint)disMan.m_disasters.m_buffer[disasterIndex].m_casualtiesCount;
      newReport.totalBuildingsDestroyed += (uint)disMan.m_disasters.m_buffer[disasterIndex].m_collapsedCount;
      newReport.totalRoadMetersDestroyed += (uint)disMan.m_disasters.m_buffer[disasterIndex].m_destroyedRoadLength;
      newReport.totalTrainTrackMetersDestroyed += (uint)disMan.m_disasters.m_buffer[disasterIndex].m_destroyedTrackLength;
      newReport.totalPowerLineMetersDestroyed += (uint)disMan.m_disasters.m_buffer[disasterIndex].m_destroyedPowerLength;
      newReport.totalBuildingFires += (uint)disMan.m_disasters.m_buffer[disasterIndex].m_buildingFireCount;
      newReport.totalForestFires += (uint)disMan.m_disasters.m_buffer[disasterIndex].m_treeFireCount;
      newReport.totalBuildingsUpgraded += (uint)disMan.m_disasters.m_buffer[disasterIndex].m_upgradedCount;

      // Clearing the flag is what keeps the same disaster out of the next scan's report.
      disMan.m_disasters.m_buffer[disasterIndex].m_flags &= ~DisasterData.Flags.UnReported;
    }

    ThreadHelper.dispatcher.Dispatch(() => {      // Run UI stuff back on main thread. Not sure it is necessary, but not sure it isn't either
            // Inserting at index 0 shifts the existing reports down one place.
            m_reports.Insert(0, newReport);        // Put it at top of the list
            Refresh();
    });
  }

  private string CurrentDateString() {

    System.DateTime date = SimulationManager.instance.m_currentGameTime;
    // Day and month are padded to two digits and the year is not, so day 5 of month 3 gives 05/03/
    // followed by the year.
    string dateString = date.Day.ToString("D2") + "/" + date.Month.ToString("D2") + "/" + date.Year.ToString();

    return dateString;
  }

  /// <summary>
  /// Kept as a GeneratedString, which GetLocalizedReport turns into text with ToString each time
  /// the report is shown.
  /// </summary>
  private GeneratedString GetDisasterName(ushort disasterID) {

    string disasterPrefabName = GetPrefabName(DisasterManager.instance.m_disasters.m_buffer[disasterID].Info);

    if (disasterPrefabName == "Chirpynado") {       // Chirpynado is hard coded in as a Chirpy DLC easter egg, so needs special case
      return new GeneratedString.Locale("DISASTERNAME_CHIRPYNADO");
    }

    string prefabName = Locale.Get("DISASTER_TITLE", disasterPrefabName);
    string actualName = DisasterManager.instance.GetDisasterName(disasterID);

    // When the disaster's own name equals the localized prefab title, the title alone is used;
    // otherwise the result is the title, a space, then the specific name.
    if (prefabName == actualName) {
      return new GeneratedString.Locale("DISASTER_TITLE", disasterPrefabName);
    } else {
      return new GeneratedString.Join(new GeneratedString.String(" "), new GeneratedString.Locale("DISASTER_TITLE", disasterPrefabName), new GeneratedString.String(actualName));
    }
  }

  private string GetPrefabName(DisasterInfo info) {
    string noname = "Could not get prefab name.";

    // An index of -1 means there is no prefab entry, so the fixed fallback message is returned.
    if (info.m_prefabDataIndex != -1) {
      return PrefabCollection<DisasterInfo>.PrefabName((uint)info.m_prefabDataIndex);
    }

    return noname;
  }

  public bool RemoveOldReports() {

    List<int> reportsToRemove = new List<int>();

    System.DateTime gameTime = Singleton<SimulationManager>.instance.m_currentGameTime;

    for (int i = 0; i < m_reports.Count; i++) {
      if (m_reports[i].m_expiryDate < gameTime) {
        reportsToRemove.Add(i);
      }
    }

    // Remove from the back, so earlier removals don't shift the remaining indices
    for (int i = reportsToRemove.Count - 1; i >= 0; i--) {
      DeleteReport(reportsToRemove[i]);
    }

    // Runs only when something was removed. The panel is refreshed if reports remain and it is
    // showing, hidden if it was emptied while open, and the warning panel's reports button is
    // updated in every case.
    if (reportsToRemove.Count > 0) {
      if (m_reports.Count > 0 && component.isVisible) {
        Refresh();
      }

      if (m_reports.Count == 0 && component.isVisible) {
        Hide();
      }

      warningPhasePanel.RefreshReportsButtonVisibility();
    }

    return (reportsToRemove.Count > 0);
  }

  private void DeleteReport(int reportIndex) {
    m_reports.RemoveAt(reportIndex);
  }

  /// <summary>
  /// Escape or Enter closes the panel, and the key event is marked used so no later handler acts on
  /// it.
  /// </summary>
  private void OnKeyDown(UIComponent comp, UIKeyEventParameter p) {
    if (p.used == false) {
      if ((p.keycode == KeyCode.Escape) || (p.keycode == KeyCode.Return))     // It makes more sense to treat Enter as closing window and returning to normal play, since there isn't really an alternative option
      {
        OnCloseButton();
        p.Use();
      }
    }
  }

  private void Refresh() {
    // Titles are rebuilt from m_reports on every call, so the list always matches report order.
    var labels = new string[m_reports.Count];
    for (int i = 0; i < m_reports.Count; i++) {
      labels[i] = m_reports[i].m_title;
    }
    m_listBox.items = labels;

    // With no reports, the message text is left as it was.
    if (m_reports.Count > 0) {
      // A negative index means nothing is selected, so the first report is selected before its
      // text is read.
      if (m_listBox.selectedIndex < 0) {
        m_listBox.selectedIndex = 0;
      }
      m_messageText.text = m_reports[m_listBox.selectedIndex].GetLocalizedReport();
    }

    // The reports button is refreshed only while the warning panel is open.
    if (warningPhasePanel.isOpen) {
      warningPhasePanel.RefreshReportsButtonVisibility();
    }
  }

  private void OnListBoxIndexChanged(UIComponent comp, int index) {
    m_messageText.text = m_reports[index].GetLocalizedReport();
  }

  public void Show() {
    // Always opens on index 0, the newest report.
    m_listBox.selectedIndex = 0;
    Refresh();

    component.isVisible = true;
    component.CenterToParent();

    // Fades opacity from 0 to 1 over 0.2 seconds, then gives the OK button focus.
    ValueAnimator.Animate("DisasterReportPanelFadeIn", delegate (float val) {
      component.opacity = val;
    }, new AnimatedFloat(0f, 1f, 0.2f), delegate {
      (m_okayButton as UIComponent).Focus();
    });
  }

  private void Hide() {
    // The panel turns invisible only when the 0.2 second fade finishes, so isVisible stays true
    // while the fade runs.
    ValueAnimator.Animate("DisasterReportPanelFadeOut", delegate (float val) {
      component.opacity = val;
    }, new AnimatedFloat(1f, 0f, 0.2f), delegate {
      component.isVisible = false;
    });
  }

  public void OnCloseButton() {
    Hide();
  }
}
