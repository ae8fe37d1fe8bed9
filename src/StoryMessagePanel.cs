/*
 * Shows scenario milestone results one at a time in a modal panel: fines, rewards, story text, and
 * win or loss outcomes with their reasons. Milestones arrive through AddMilestoneToBuffer into a
 * first-in-first-out queue. CheckBuffer drains that queue only while the panel is hidden, fills
 * the sub-panels from the milestone's effects, then shows the panel. Hide calls CheckBuffer again,
 * so the next queued milestone appears once the player closes the current one. Win and loss
 * outcomes switch the button row, a win also starts fireworks, and restarting locates the current
 * scenario's asset and loads a fresh game from it.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Plugins;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using UnityEngine;

public class StoryMessagePanel : ToolsModifierControl
{
    /// <summary>
    /// Selects the button row shown under the message: OK for plain messages, Lost for the restart
    /// row, Won for the won row plus the congratulations art.
    /// </summary>
    private enum ButtonPanelType
    {
        OK,
        Lost,
        Won
    }

    /// <summary>
    /// Materials of every renderer under m_fireworks, cached in Awake so their render queue can be
    /// set together.
    /// </summary>
    private Material[] m_fireworkMaterials;
    public ParticleSystem m_fireworks;
    public int m_renderQueueOffset = 1;

    private UITextureSprite m_congrats;
    /// <summary>
    /// Queue of milestones waiting to be shown; entry 0 is always the next one.
    /// </summary>
    private List<TriggerMilestone> m_milestoneBuffer;

    private UILabel m_title;
    private UIPanel m_messagePanel;
    private UIPanel m_winPanel;
    private UIPanel m_losePanel;
    private UIPanel m_finePanel;
    private UIPanel m_rewardPanel;
    private UIPanel m_reasonPanel;
    private UIPanel m_OKPanel;
    private UIPanel m_restartPanel;
    private UIPanel m_wonPanel;

    private UIScrollbar m_scrollbar;
    private UIScrollbar m_scrollbarOfReason;

    /// <summary>
    /// Looks up child components by name, so the panel's layout must contain each named child.
    /// </summary>
    private void Awake()
    {
        this.m_milestoneBuffer = new List<TriggerMilestone>();
        this.m_messagePanel = base.Find<UIPanel>("PanelMessage");
        this.m_winPanel = base.Find<UIPanel>("PanelWin");
        this.m_losePanel = base.Find<UIPanel>("PanelLose");
        this.m_finePanel = base.Find<UIPanel>("PanelFine");
        this.m_rewardPanel = base.Find<UIPanel>("PanelReward");
        this.m_reasonPanel = base.Find<UIPanel>("PanelReason");
        this.m_OKPanel = base.Find<UIPanel>("PanelOK");
        this.m_restartPanel = base.Find<UIPanel>("PanelRestart");
        this.m_wonPanel = base.Find<UIPanel>("PanelWon");

        this.m_scrollbar = base.Find<UIScrollbar>("Scrollbar");
        this.m_scrollbarOfReason = base.Find<UIScrollbar>("ScrollbarOfReason");
        this.m_title = base.Find<UILabel>("Caption");
        this.m_congrats = base.Find<UITextureSprite>("Congrats");

        // m_fireworks is a public field and must already be assigned when Awake runs.
        Renderer[] renderers = this.m_fireworks.GetComponentsInChildren<Renderer>();
        this.m_fireworkMaterials = new Material[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
        {
            this.m_fireworkMaterials[i] = renderers[i].material;
        }

        // Subscribes to level loads so the panel starts hidden in each new level; OnDestroy
        // removes the same handler.
        LoadingManager.instance.m_levelLoaded += new LoadingManager.LevelLoadedHandler(this.OnLevelLoaded);
    }

    /// <summary>
    /// Applies rdrq to every cached firework material so all firework parts draw in the same
    /// render-queue slot.
    /// </summary>
    private void SetFireWorksRenderQueue(int rdrq)
    {
        for (int i = 0; i < this.m_fireworkMaterials.Length; i++)
        {
            this.m_fireworkMaterials[i].renderQueue = rdrq;
        }
    }

    private void OnDestroy()
    {
        LoadingManager.instance.m_levelLoaded -= new LoadingManager.LevelLoadedHandler(this.OnLevelLoaded);
    }

    private void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
    {
        this.component.isVisible = false;
    }

    /// <summary>
    /// Escape and Return both end in Hide. p.Use() marks the event as handled so other handlers
    /// skip it, and events that are already used are ignored.
    /// </summary>
    private void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            if (p.keycode == KeyCode.Escape)
            {
                this.OnCloseButton();
                p.Use();
            }
            else if (p.keycode == KeyCode.Return)
            {
                this.OnOkayButton();
                p.Use();
            }
        }
    }

    /// <summary>
    /// Resets only the content sub-panels; the button rows and the congratulations sprite are set
    /// per milestone at the end of CheckBuffer instead.
    /// </summary>
    private void HideAllComponents()
    {
        this.m_messagePanel.isVisible = false;
        this.m_winPanel.isVisible = false;
        this.m_losePanel.isVisible = false;
        this.m_finePanel.isVisible = false;
        this.m_rewardPanel.isVisible = false;
        this.m_reasonPanel.isVisible = false;
    }

    /// <summary>
    /// A queued milestone appears immediately only if the panel is hidden; otherwise it waits until
    /// Hide calls CheckBuffer.
    /// </summary>
    public void AddMilestoneToBuffer(TriggerMilestone milestone)
    {
        this.m_milestoneBuffer.Add(milestone);
        this.CheckBuffer();
    }

    /// <summary>
    /// Loops while the panel is hidden, the queue is non-empty and nothing has been shown yet, so a
    /// milestone with none of the five effect types is dropped without display. num ranks the title
    /// so the strongest effect wins: fee or reward 1, story message 2, win or loss 3. For a
    /// milestone with a fee and then a win, the fee sets the money-lost title and the win then
    /// overwrites it with the won title.
    /// </summary>
    private void CheckBuffer()
    {
        bool startRefreshing = false;
        ButtonPanelType desiredPanel = ButtonPanelType.OK;
        while (!base.component.isVisible && this.m_milestoneBuffer.Count > 0 && !startRefreshing)
        {
            this.HideAllComponents();
            TriggerMilestone triggerMilestone = this.m_milestoneBuffer[0];
            // Removing the milestone before processing means each one is shown at most once.
            m_milestoneBuffer.RemoveAt(0);
            int num = 0;

            if (triggerMilestone.m_effects != null)
            {
                foreach (TriggerEffect effect in triggerMilestone.m_effects)
                {
                    MessageEffect messageEffect = effect as MessageEffect;
                    FeeEffect feeEffect = effect as FeeEffect;
                    RewardEffect rewardEffect = effect as RewardEffect;
                    WinEffect winEffect = effect as WinEffect;
                    LoseEffect loseEffect = effect as LoseEffect;

                    if (messageEffect != null)
                    {
                        this.m_messagePanel.isVisible = true;

                        string scenario = SimulationManager.instance.m_metaData.m_ScenarioAsset;
                        string name = null;
                        // Prefers a localized text keyed by the scenario asset, a slash and the
                        // trigger name; with no scenario, no trigger name or no such entry, it
                        // falls back to the milestone's raw message.
                        if (!String.IsNullOrEmpty(scenario) && triggerMilestone.m_triggerName != null)
                        {
                            name = StringUtils.SafeFormat("{0}/{1}", scenario, triggerMilestone.m_triggerName);
                        }
                        if (name != null && Locale.Exists("SCENARIO_MESSAGE_TEXT", name))
                        {
                            this.m_messagePanel.Find<UILabel>("MessageText").text = Locale.Get("SCENARIO_MESSAGE_TEXT", name);
                        }
                        else
                        {
                            this.m_messagePanel.Find<UILabel>("MessageText").text = messageEffect.m_message;
                        }
                        
                        startRefreshing = true;
                        if (num < 2)
                        {
                            this.m_title.text = Locale.Get("STORYMESSAGE_TITLE");
                            num = 2;
                        }
                    }
                    else if (feeEffect != null)
                    {
                        this.m_finePanel.isVisible = true;
                        // The amount is inserted into the localized template as plain ToString
                        // text, with no currency formatting.
                        this.m_finePanel.Find<UILabel>("Label").text = StringUtils.SafeFormat(Locale.Get("DEFAULTMONEYLOSTMESSAGE"), feeEffect.m_moneyAmount.ToString());
                        startRefreshing = true;
                        if (num < 1)
                        {
                            this.m_title.text = Locale.Get("DEFAULTMONEYLOSTTITLE");
                            num = 1;
                        }
                    }
                    else if (rewardEffect != null)
                    {
                        this.m_rewardPanel.isVisible = true;
                        this.m_rewardPanel.Find<UILabel>("Label").text = StringUtils.SafeFormat(Locale.Get("DEFAULTMONEYGAINEDMESSAGE"), rewardEffect.m_moneyAmount.ToString());
                        startRefreshing = true;
                        if (num < 1)
                        {
                            this.m_title.text = Locale.Get("DEFAULTMONEYGAINEDTITLE");
                            num = 1;
                        }
                    }
                    else if (winEffect != null)
                    {
                        this.m_winPanel.isVisible = true;
                        desiredPanel = ButtonPanelType.Won;

                        string scenarioAsset = SimulationManager.instance.m_metaData.m_ScenarioAsset;
                        // Uses the scenario-specific localized win text when it exists, otherwise
                        // the generic won message formatted with the scenario name.
                        if (!String.IsNullOrEmpty(scenarioAsset) && Locale.Exists("SCENARIO_WIN_TEXT", scenarioAsset))
                        {
                            this.m_winPanel.Find<UILabel>("Label").text = Locale.Get("SCENARIO_WIN_TEXT", scenarioAsset);
                        }
                        else
                        {
                            this.m_winPanel.Find<UILabel>("Label").text = StringUtils.SafeFormat(Locale.Get("DEFAULTSCENARIOWONMESSAGE"), SimulationManager.instance.m_metaData.m_ScenarioName);
                        }
                        
                        startRefreshing = true;
                        if (num < 3)
                        {
                            this.m_title.text = Locale.Get("DEFAULTSCENARIOWONTITLE");
                            num = 3;
                        }
                        // The reason panel lists the milestone's conditions, telling the player
                        // what caused the win or loss.
                        m_reasonPanel.isVisible = true;
                        m_reasonPanel.Find<UILabel>("MessageText").text = GetWinningOrLosingReason(triggerMilestone);
                    }
                    else if (loseEffect != null)
                    {
                        this.m_losePanel.isVisible = true;
                        desiredPanel = ButtonPanelType.Lost;
                        startRefreshing = true;
                        if (num < 3)
                        {
                            this.m_title.text = Locale.Get("DEFAULTSCENARIOLOSTTITLE");
                            num = 3;
                        }
                        this.m_losePanel.Find<UILabel>("Label").text = Locale.Get("DEFAULTSCENARIOLOSTMESSAGE");
                        m_reasonPanel.isVisible = true;
                        m_reasonPanel.Find<UILabel>("MessageText").text = GetWinningOrLosingReason(triggerMilestone);
                    }
                }
            }
            // Exactly one button row is visible. It is chosen by the last win or loss effect seen,
            // and stays OK if there was neither.
            m_OKPanel.isVisible = desiredPanel == ButtonPanelType.OK;
            m_restartPanel.isVisible = desiredPanel == ButtonPanelType.Lost;
            m_wonPanel.isVisible = desiredPanel == ButtonPanelType.Won;
            m_congrats.isVisible = desiredPanel == ButtonPanelType.Won;
            if (desiredPanel == ButtonPanelType.Won)
            {
                m_fireworks.Play();
            }

            // Only a milestone that produced visible content shows the panel, which also ends the
            // loop; otherwise the next queued milestone is tried.
            if (startRefreshing)
            {
                this.Show();
            }
        }
    }

    /// <summary>
    /// Joins the condition descriptions with ", " and no trailing separator. Three conditions A, B
    /// and C give "A, B, C"; none gives an empty string.
    /// </summary>
    private string GetWinningOrLosingReason(TriggerMilestone tm)
    {
        List<string> list = new List<string>();
        this.AddReasons(tm, list);
        string str = string.Empty;
        int num = 0;
        foreach (string msg in list)
        {
            str += msg;
            if (num < list.Count - 1)
            {
                str += ", ";
            }
            num++;
        }
        return str;
    }

    /// <summary>
    /// Adds one entry per condition of the milestone, in order, using its localized progress
    /// description.
    /// </summary>
    private void AddReasons(TriggerMilestone tm, List<string> reasons)
    {
        foreach (MilestoneInfo info in tm.m_conditions)
        {
            MilestoneInfo.ProgressInfo localizedProgress = info.GetLocalizedProgress();
            reasons.Add(localizedProgress.m_description);
        }
    }

    /// <summary>
    /// Scroll positions are reset so each message opens at the top; the panel is then resized to
    /// its visible children and centered.
    /// </summary>
    private void Show()
    {
        m_scrollbar.value = 0f;
        m_scrollbarOfReason.value = 0f;

        this.component.isVisible = true;
        this.component.FitChildrenVertically();
        this.component.CenterToParent();
    }

    /// <summary>
    /// Stops the fireworks, hides the panel, then immediately tries the next queued milestone,
    /// which can reopen the panel at once.
    /// </summary>
    private void Hide()
    {
        m_fireworks.Stop();
        this.component.isVisible = false;
        this.CheckBuffer();
    }

    public void OnCloseButton()
    {
        this.Hide();
    }

    public void OnOkayButton()
    {
        this.Hide();
    }

    /// <summary>
    /// Opens the load panel without hiding this one.
    /// </summary>
    public void OnLoadButton()
    {
        UIView.library.Show("LoadPanel");
    }

    /// <summary>
    /// Hides first, which may pull in the next milestone, then unloads the level.
    /// </summary>
    public void OnExitToMainMenu()
    {
        this.Hide();
        LoadingManager.instance.UnloadLevel();
    }

    /// <summary>
    /// Reports the ended playthrough with its elapsed game time when PopsManager exists. It then
    /// searches enabled scenario assets for the one whose package-dot-name key equals the current
    /// m_ScenarioAsset and starts that scenario anew. Winter scenarios are skipped without the
    /// SnowFall DLC, and unpublished ones are always skipped. An asset that throws while being
    /// instantiated is logged and the search continues. If nothing matches, an error is logged and
    /// no level loads.
    /// </summary>
    public void OnRestartButton()
    {
        if (PopsManager.exists)
        {
            PopsManager.instance.Send(PopsTelemetryEventFormatting.Playthrough(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, SimulationManager.instance.m_metaData.m_updateMode, SimulationManager.instance.m_metaData.m_MapName, SimulationManager.instance.m_metaData.m_currentDateTime - SimulationManager.instance.m_metaData.m_startingDateTime, false));
        }

        this.CloseEverything();

        bool dlcOwned = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
        SimulationMetaData m_metaData = SimulationManager.instance.m_metaData;
        foreach (Package.Asset asset in PackageManager.FilterAssets(UserAssetType.ScenarioMetaData))
        {
            if (asset != null && asset.isEnabled)
            {
                try
                {
                    ScenarioMetaData scenarioMetaData = asset.Instantiate<ScenarioMetaData>();

                    if (scenarioMetaData.environment == "winter" && !dlcOwned)
                        continue;

                    if (!scenarioMetaData.isPublished)
                        continue;
                    
                    Package.Asset assetRef = scenarioMetaData.assetRef;
                    // Uses the same key format that StartNewGameRoutine writes into
                    // m_ScenarioAsset, so a scenario restarted from here can be found again on the
                    // next restart.
                    string scenarioAsset = StringUtils.SafeFormat("{0}.{1}", assetRef.package.packageName, assetRef.name);
                    if (m_metaData.m_ScenarioAsset == scenarioAsset)
                    {
                        this.Hide();
                        this.StartNewGameRoutine(scenarioMetaData);
                        return;
                    }
                }
                catch (Exception e)
                {
                    CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + e.ToString());
                }
            }
        }
        CODebugBase<LogChannel>.Error(LogChannel.None, "Could not find scenario asset for restarting scenario.");
    }

    /// <summary>
    /// Builds fresh metadata that keeps the city name and invert-traffic setting from the current
    /// game. It gets a new game identifier, start and current dates of now, achievements enabled
    /// and NewGameFromScenario mode, then loads the scenario asset with the "Game" and "InGame"
    /// arguments.
    /// </summary>
    private void StartNewGameRoutine(ScenarioMetaData scenarioMetaData)
    {
        Package.Asset assetRef = scenarioMetaData.assetRef;

        SimulationMetaData old_metaData = SimulationManager.instance.m_metaData;
        SimulationMetaData m_metaData = new SimulationMetaData
        {
            m_CityName = old_metaData.m_CityName,
            m_gameInstanceIdentifier = Guid.NewGuid().ToString(),
            m_invertTraffic = old_metaData.m_invertTraffic,
            m_disableAchievements = SimulationMetaData.MetaBool.False,
            m_startingDateTime = DateTime.Now,
            m_currentDateTime = DateTime.Now,
            m_newGameAppVersion = 180610064,
            m_updateMode = SimulationManager.UpdateMode.NewGameFromScenario,
            m_ScenarioAsset = StringUtils.SafeFormat("{0}.{1}", assetRef.package.packageName, assetRef.name),
            m_ScenarioName = scenarioMetaData.scenarioName,
            m_MapName = scenarioMetaData.scenarioName,
        };
        // The map theme is looked up by name among map-theme assets; if none is found, the new
        // metadata has no theme.
        if ((scenarioMetaData != null) && (scenarioMetaData.mapThemeRef != null))
        {
            Package.Asset asset2 = PackageManager.FindAssetByName(scenarioMetaData.mapThemeRef, UserAssetType.MapThemeMetaData);
            if (asset2 != null)
            {
                m_metaData.m_MapThemeMetaData = asset2.Instantiate<MapThemeMetaData>();
                m_metaData.m_MapThemeMetaData.SetSelfRef(asset2);
            }
        }
        Singleton<LoadingManager>.instance.LoadLevel(assetRef, "Game", "InGame", m_metaData, false);
    }
}
