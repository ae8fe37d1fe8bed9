/*
 * Drives a disaster warning strip that is rebuilt when the disaster manager reports a change in
 * detected disasters or a level loads. It shows one button per distinct disaster AI type and one
 * ticker entry per detected disaster. Each button switches the hazard info view to the sub-mode
 * stored at the button's zOrder, and Update drops focus once that view is left. Opening animates
 * the panel width and starts a ticker loop of scroll, pause and rescroll, plus a five-second check
 * for old reports. Closing shrinks the panel and cancels the pending invokes, and one button
 * toggles evacuation of all shelters.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using ICities;
using UnityEngine;

public class WarningPhasePanel: ToolsModifierControl
{
	private UIPanel m_incomingDisastersPanel;
	private UIPanel m_reportsButtonPanel;
	private UIPanel m_infoViewsPanel;
	private UITemplateList<UIButton> m_incomingDisastersList;
	private UIScrollablePanel m_newsTickerScrollablePanel;
	private UILabel m_newsTickerText;
	public UITextureAtlas m_atlas;
	[UISprite("m_atlas")]
	public string m_evacuateButtonSprite;
	[UISprite("m_atlas")]
	public string m_releaseButtonSprite;
	[UISprite("m_atlas")]
	public string m_incomingDisasterButtonBackground;
	public Color m_evacButtonColor;
	public Color m_releaseButtonColor;
	/// <summary>
	/// Indexed by button zOrder, which Refresh sets to the button's position in
	/// m_approachingDisasters; rebuilt on every Refresh.
	/// </summary>
	private InfoManager.SubInfoMode[] m_subInfoModes;
	/// <summary>
	/// Starts true so the Hide call on level load actually runs; Show returns early while this is
	/// true.
	/// </summary>
	private bool m_isOpen = true;
	private List<DisasterData> m_approachingDisasters;
	/// <summary>
	/// Button count from the previous Refresh; the panel opens by itself only when the new count is
	/// larger, e.g. 1 to 2 types opens it, 2 to 1 does not.
	/// </summary>
	private int m_cachedApproachingDisastersCount;
	public float m_scrollSpeed = 20f;
	/// <summary>
	/// AI types with at least one detected disaster flagged Located; only buttons of these types
	/// are enabled.
	/// </summary>
	private HashSet<Type> m_locatedDisasterTypes;
	private UIButton m_evacButton;
	private bool m_isEvacuating;
	private UIPanel m_mainPanel;
	private DisasterReportPanel m_disasterReportPanel;

	public bool isOpen
	{
		get
		{
			return m_isOpen;
		}
	}

	/// <summary>
	/// Resolved from the UI library on first use and cached afterwards.
	/// </summary>
	private DisasterReportPanel disasterReportPanel
	{
		get
		{
			if(m_disasterReportPanel == null)
			{
				m_disasterReportPanel = UIView.library.Get<DisasterReportPanel>("DisasterReportPanel");
			}
			return m_disasterReportPanel;
		}
	}
	private void Awake()
	{
		m_newsTickerText = base.Find<UILabel>("TickerText");
		m_newsTickerScrollablePanel = base.Find<UIScrollablePanel>("TextScroller");
		m_incomingDisastersPanel = base.Find<UIPanel>("IncomingDisastersPanel");
		m_incomingDisastersList = new UITemplateList<UIButton>(m_incomingDisastersPanel, "IncomingDisasterButton");
		m_reportsButtonPanel = base.Find<UIPanel>("ReportsButtonPanel");
		m_infoViewsPanel = base.Find<UIPanel>("TickerAndInfoViews");
		m_evacButton = base.Find<UIButton>("EvacButton");
		m_evacButton.eventClick += OnBigRedButton;
		m_approachingDisasters = new List<DisasterData>();
		m_locatedDisasterTypes = new HashSet<Type>();
		m_mainPanel = base.Find<UIPanel>("PanelOpenClose");
		// Without the DLC the strip is hidden and never subscribes to level loads.
		if(!SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
		{
			base.component.isVisible = false;
		}
		else
		{
			LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
		}
	}
	/// <summary>
	/// The disaster manager handler is removed in OnDisable, so only the repeating invokes and the
	/// level-load handler are cleared here.
	/// </summary>
	private void OnDestroy()
	{
		base.CancelInvoke();
		LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
	}
	/// <summary>
	/// Compares the runtime AI type of each disaster's own Info, so two disasters sharing an AI
	/// class yield a single button.
	/// </summary>
	private bool IsDisasterTypeAdded(DisasterData disasterData)
	{
		foreach(DisasterData current in m_approachingDisasters)
		{
			if(current.Info.m_disasterAI.GetType() == disasterData.Info.m_disasterAI.GetType())
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Hide(0) collapses the width with a zero-length animation; zeroing the cached count makes the
	/// following Refresh open the panel again if any disaster is detected.
	/// </summary>
	private void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
	{
		Hide(0f);
		m_cachedApproachingDisastersCount = 0;
		Refresh();
	}
	/// <summary>
	/// Runs every five seconds while open and refreshes only when reports were actually removed.
	/// </summary>
	private void CheckForOldReports()
	{
		if(disasterReportPanel.RemoveOldReports() && m_isOpen)
		{
			Refresh();
		}
	}
	/// <summary>
	/// Rebuilds everything from the disaster buffer: the distinct approaching list, the Located
	/// types, the ticker text, the buttons and their sub-modes, the evacuation button and the panel
	/// width.
	/// </summary>
	private void Refresh()
	{
		m_approachingDisasters.Clear();
		m_locatedDisasterTypes.Clear();
		disasterReportPanel.RemoveOldReports();
		string text = string.Empty;
		DisasterManager instance = Singleton<DisasterManager>.instance;
		// Index 0 is skipped; the walk starts at slot 1.
		for(ushort num = 1; num < instance.m_disasters.m_size; num += 1)
		{
			if((instance.m_disasters.m_buffer[num].m_flags & DisasterData.Flags.Detected) != DisasterData.Flags.None)
			{
				DisasterInfo disasterInfo = instance.m_disasters.m_buffer[(int)num].Info;
				if(disasterInfo != null)
				{
					// When a base info exists it supplies the name keys, the icon and the AI type
					// used for the Located set.
					if(disasterInfo.m_baseInfo != null)
					{
						disasterInfo = disasterInfo.m_baseInfo;
					}
					if(!IsDisasterTypeAdded(instance.m_disasters.m_buffer[(int)num]))
					{
						m_approachingDisasters.Add(instance.m_disasters.m_buffer[(int)num]);
					}
					if((instance.m_disasters.m_buffer[(int)num].m_flags & DisasterData.Flags.Located) != DisasterData.Flags.None)
					{
						m_locatedDisasterTypes.Add(disasterInfo.m_disasterAI.GetType());
					}
					// Intensity is shown divided by ten with one decimal, e.g. 55 becomes "5.5".
					string text2 = (instance.m_disasters.m_buffer[(int)num].m_intensity / 10f).ToString("F1");
					string text3 = string.Empty;
					// Disasters in the warning phase get an incoming message with intensity, plus
					// the custom name when that flag is set; all others get the active message.
					if((instance.m_disasters.m_buffer[(int)num].m_flags & DisasterData.Flags.Warning) != DisasterData.Flags.None)
					{
						if((instance.m_disasters.m_buffer[(int)num].m_flags & DisasterData.Flags.CustomName) != DisasterData.Flags.None)
						{
							text3 = StringUtils.SafeFormat(Locale.Get("WARNINGPANEL_INCOMINGDISASTER_CUSTOMNAME", disasterInfo.gameObject.name), new object[]
							{
								instance.GetDisasterName(num),
								text2
							});
						}
						else
						{
							text3 = StringUtils.SafeFormat(Locale.Get("WARNINGPANEL_INCOMINGDISASTER", disasterInfo.gameObject.name), text2);
						}
					}
					else
					{
						text3 = Locale.Get("DISASTERACTIVE", disasterInfo.gameObject.name);
					}
					// Entries are joined with " - ", giving e.g. "A - B - C".
					if(text != string.Empty)
					{
						text += " - ";
					}
					text += text3;
				}
			}
		}
		disasterReportPanel.CheckForUnreportedDisasters(m_approachingDisasters.Count > 0);
		// Buttons map to m_approachingDisasters by position; i advances in step with j.
		UIButton[] array = m_incomingDisastersList.SetItemCount(m_approachingDisasters.Count);
		m_subInfoModes = new InfoManager.SubInfoMode[m_approachingDisasters.Count];
		int i = 0;
		InfoManager.SubInfoMode value = InfoManager.SubInfoMode.Default;
		UIButton[] array2 = array;
		for(int j = 0; j < array2.Length; j++)
		{
			UIButton uIButton = array2[j];
			DisasterInfo disasterInfo = m_approachingDisasters[i].Info;
			if(disasterInfo.m_baseInfo != null)
			{
				disasterInfo = disasterInfo.m_baseInfo;
			}
			uIButton.normalFgSprite = disasterInfo.m_Icon;
			uIButton.hoveredFgSprite = disasterInfo.m_Icon+"Hovered";
			uIButton.pressedFgSprite = disasterInfo.m_Icon+"Pressed";
			uIButton.focusedFgSprite = disasterInfo.m_Icon+"Focused";
			uIButton.disabledFgSprite = disasterInfo.m_Icon;
			// Both this lookup and the set use the AI type taken after the base info substitution,
			// so they match.
			if(m_locatedDisasterTypes.Contains(disasterInfo.m_disasterAI.GetType()))
			{
				uIButton.isEnabled = true;
				uIButton.tooltip = StringUtils.SafeFormat(Locale.Get("WARNINGPANEL_INCOMING"), disasterInfo.GetLocalizedTitle());
				uIButton.normalBgSprite = m_incomingDisasterButtonBackground;
				uIButton.hoveredBgSprite = m_incomingDisasterButtonBackground+"Hovered";
				uIButton.pressedBgSprite = m_incomingDisasterButtonBackground+"Pressed";
				uIButton.focusedBgSprite = m_incomingDisasterButtonBackground+"Focused";
			}
			else
			{
				uIButton.isEnabled = false;
				uIButton.tooltip = Locale.Get("WARNINGPANEL_NODETECTIONSERVICE");
				uIButton.normalBgSprite = string.Empty;
				uIButton.hoveredBgSprite = string.Empty;
				uIButton.pressedBgSprite = string.Empty;
				uIButton.focusedBgSprite = string.Empty;
				uIButton.disabledBgSprite = string.Empty;
			}
			// zOrder becomes the index that the click, Update and advisor code use into
			// m_subInfoModes and m_approachingDisasters.
			uIButton.zOrder = i;
			uIButton.eventClicked += OnInfoViewButtonClicked;
			// If the AI reports no hazard sub-mode, Default is stored and an error is logged.
			if(disasterInfo.m_disasterAI.GetHazardSubMode(out value))
			{
				m_subInfoModes[i] = value;
			}
			else
			{
				m_subInfoModes[i] = InfoManager.SubInfoMode.Default;
				Debug.LogError("Could not get hazard sub mode");
			}
			i++;
		}
		m_newsTickerText.text = text;
		// Centering would also move the panel vertically, so the old y is restored and only x
		// changes.
		float y = m_incomingDisastersPanel.relativePosition.y;
		m_incomingDisastersPanel.CenterToParent();
		m_incomingDisastersPanel.relativePosition = new Vector2(m_incomingDisastersPanel.relativePosition.x, y);
		RefreshReportsButtonVisibility();
		m_infoViewsPanel.isVisible = (m_approachingDisasters.Count > 0);
		// With no shelters the evacuation button is disabled and its evacuating state is left as
		// it was; otherwise the state follows whether any shelter lacks the Downgrading flag.
		if(CountShelters() > 0)
		{
			m_evacButton.isEnabled = true;
			SetEvacuatingState((CountEvacuatingShelters() > 0) ? true : false);
		}
		else
		{
			m_evacButton.isEnabled = false;
			m_evacButton.tooltipLocaleID = "WARNINGPANEL_NOSHELTERS_TOOLTIP";
		}
		RefreshPanelWidth();
		// Show(false) avoids calling back into Refresh, and it does nothing if the panel is
		// already open.
		if(m_cachedApproachingDisastersCount < m_approachingDisasters.Count)
		{
			Show(false);
		}
		m_cachedApproachingDisastersCount = m_approachingDisasters.Count;
	}
	public void RefreshReportsButtonVisibility()
	{
		m_reportsButtonPanel.isVisible = disasterReportPanel.reportsAvailable;
		RefreshPanelWidth();
	}
	/// <summary>
	/// Makes the panel visible for a moment and switches auto layout on then off to force one
	/// layout pass. It then fits the panel to its children, reads the width and restores the
	/// previous visibility. Show uses this width as its animation target.
	/// </summary>
	private float RefreshPanelWidth()
	{
		bool isVisible = m_mainPanel.isVisible;
		m_mainPanel.isVisible = true;
		m_mainPanel.autoLayout = true;
		m_mainPanel.autoLayout = false;
		m_mainPanel.FitChildrenHorizontally();
		float width = m_mainPanel.width;
		m_mainPanel.isVisible = isVisible;
		return width;
	}
	/// <summary>
	/// Drops focus from any disaster button whose sub-mode is no longer the active hazard view, so
	/// the highlight follows the current map mode.
	/// </summary>
	private void Update()
	{
		if(base.component.isVisible && Singleton<InfoManager>.exists)
		{
			foreach (UIComponent uIComponent in m_incomingDisastersPanel.components)
			{
				UIButton uIButton = uIComponent as UIButton;
				if(uIButton != null && (InfoManager.instance.CurrentMode != InfoManager.InfoMode.DisasterHazard || InfoManager.instance.CurrentSubMode != m_subInfoModes[uIButton.zOrder]) && uIButton.state == UIButton.ButtonState.Focused)
				{
					uIButton.state = UIButton.ButtonState.Normal;
				}
			}
		}
	}
	/// <summary>
	/// Clicking a button whose view is not active switches to it and updates the advisor; clicking
	/// the active one turns the info view off, unfocuses the button and clears the advisor.
	/// </summary>
	private void OnInfoViewButtonClicked(UIComponent comp, UIMouseEventParameter eventParam)
	{
		CloseToolbar();
		if(ToolsModifierControl.GetCurrentTool<TransportTool>() != null)
		{
			ToolsModifierControl.SetTool<DefaultTool>();
		}
		if(Singleton<InfoManager>.instance.CurrentMode != InfoManager.InfoMode.DisasterHazard || Singleton<InfoManager>.instance.CurrentSubMode != m_subInfoModes[comp.zOrder])
		{
			Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.DisasterHazard, m_subInfoModes[comp.zOrder]);
			UpdateAdvisor(comp.zOrder);
		}
		else
		{
			Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
			comp.Unfocus();
			UpdateAdvisor(-1);
		}
	}
	/// <summary>
	/// An out-of-range index, including -1, clears the advisor. The first time, while the saved
	/// flag is still at its default of true, the advisor is shown and the flag is stored as false;
	/// later calls only refresh its content.
	/// </summary>
	private void UpdateAdvisor(int index)
	{
		if(m_approachingDisasters != null && index >= 0 && index < m_approachingDisasters.Count)
		{
			DisasterInfo info = m_approachingDisasters[index].Info;
			string text = "InfoViewDisasterHazard";
			string spriteName = info.m_Icon;
			string spriteName2 = TutorialAdvisorPanel.GetSpriteName(text);
			SavedBool savedBool = new SavedBool(text, Settings.userGameState, true);
			if(savedBool)
			{
				ToolsModifierControl.advisorPanel.Show(text, spriteName, spriteName2, 0f, false, true);
				savedBool.value = false;
			}
			else
			{
				ToolsModifierControl.advisorPanel.Refresh(text, spriteName, spriteName2);
			}
		}
		else
		{
			ToolsModifierControl.advisorPanel.Refresh(null);
		}
	}
	/// <summary>
	/// Starts the old-report check, optionally refreshes, then grows the width from zero to the
	/// fitted width over 0.7 s and starts the ticker loop when done.
	/// </summary>
	private void Show(bool refresh = true)
	{
		if(m_isOpen)
		{
			return;
		}
		m_isOpen = true;
		base.InvokeRepeating("CheckForOldReports", 5f, 5f);
		if(refresh)
		{
			Refresh();
		}
		float b = RefreshPanelWidth();
		ValueAnimator.Animate("WarningPanelScaleX", delegate(float val)
		{
			Vector2 size = m_mainPanel.size;
			size.x = val;
			m_mainPanel.size = size;
		}, new AnimatedFloat(0f, b, 0.7f, EasingType.CubicEaseOut), new Action(WaitAndStartScrolling));
	}
	/// <summary>
	/// Shrinks from the current width to zero; CancelInvoke at the end stops the report check and
	/// any pending scroll step. It uses the same animation name as Show.
	/// </summary>
	private void Hide(float time = 0.7f)
	{
		if(!m_isOpen)
		{
			return;
		}
		m_isOpen = false;
		ValueAnimator.Animate("WarningPanelScaleX", delegate(float val)
		{
			Vector2 size = m_mainPanel.size;
			size.x = val;
			m_mainPanel.size = size;
		}, new AnimatedFloat(m_mainPanel.width, 0f, time, EasingType.CubicEaseOut), new Action(base.CancelInvoke));
	}
	private void OnEnable()
	{
		Singleton<DisasterManager>.instance.m_detectedDisastersUpdated += OnDetectedDisastersUpdated;
	}
	private void OnDisable()
	{
		Singleton<DisasterManager>.instance.m_detectedDisastersUpdated -= OnDetectedDisastersUpdated;
	}
	private void OnDetectedDisastersUpdated()
	{
		Refresh();
	}
	/// <summary>
	/// The ticker loop resets to the start, waits 0.8 s, scrolls, waits 2.5 s and repeats; every
	/// step stops once the panel is closed.
	/// </summary>
	private void WaitAndStartScrolling()
	{
		if(!m_isOpen)
		{
			return;
		}
		m_newsTickerScrollablePanel.scrollPosition = Vector2.zero;
		Invoke("StartScrolling", 0.8f);
	}
	private void StartScrolling()
	{
		if(!m_isOpen)
		{
			return;
		}
		// Distance is text width minus viewport width and duration is distance over m_scrollSpeed;
		// e.g. 600 - 400 = 200 px at 20 px/s takes 10 s.
		float num = m_newsTickerText.width - m_newsTickerScrollablePanel.width;
		ValueAnimator.Animate("WarningPanelScrolling", delegate(float val)
		{
			m_newsTickerScrollablePanel.scrollPosition = new Vector2(val, 0f);
		}, new AnimatedFloat(0f, num, num / m_scrollSpeed), new Action(OnCompletedScrolling));
	}
	private void OnCompletedScrolling()
	{
		if(!m_isOpen)
		{
			return;
		}
		Invoke("WaitAndStartScrolling", 2.5f);
	}
	/// <summary>
	/// Swaps tooltip and sprites between the release and evacuate variants and stores the state
	/// that OnBigRedButton reads.
	/// </summary>
	private void SetEvacuatingState(bool isEvacuating)
	{
		if(isEvacuating)
		{
			m_evacButton.tooltipLocaleID = "WARNINGPANEL_RELEASEALL_TOOLTIP";
			m_evacButton.normalBgSprite = m_releaseButtonSprite;
			m_evacButton.hoveredBgSprite = m_releaseButtonSprite+"Hovered";
			m_evacButton.pressedBgSprite = m_releaseButtonSprite+"Pressed";
		}
		else
		{
			m_evacButton.tooltipLocaleID = "WARNINGPANEL_EVACUATEALL_TOOLTIP";
			m_evacButton.normalBgSprite = m_evacuateButtonSprite;
			m_evacButton.hoveredBgSprite = m_evacuateButtonSprite+"Hovered";
			m_evacButton.pressedBgSprite = m_evacuateButtonSprite+"Pressed";
		}
		m_isEvacuating = isEvacuating;
	}
	/// <summary>
	/// EvacuateAll(false) starts evacuation and EvacuateAll(true) releases; after a release Refresh
	/// recomputes the button from the actual shelter flags.
	/// </summary>
	public void OnBigRedButton(UIComponent component, UIMouseEventParameter eventParam)
	{
		if(!m_isEvacuating)
		{
			Singleton<DisasterManager>.instance.EvacuateAll(false);
			SetEvacuatingState(true);
		}
		else
		{
			Singleton<DisasterManager>.instance.EvacuateAll(true);
			SetEvacuatingState(false);
			Refresh();
		}
		m_evacButton.Unfocus();
	}
	public void OnReportsButton()
	{
		DisasterReportPanel disasterReportPanel = UIView.library.Get<DisasterReportPanel>("DisasterReportPanel");
		disasterReportPanel.Show();
	}
	/// <summary>
	/// Counts disaster-service buildings whose AI is a ShelterAI, skipping zero ids and null infos.
	/// </summary>
	private int CountShelters()
	{
		int num = 0;
		BuildingManager instance = Singleton<BuildingManager>.instance;
		FastList<ushort> serviceBuildings = instance.GetServiceBuildings(ItemClass.Service.Disaster);
		if(serviceBuildings != null)
		{
			for(int i = 0; i < serviceBuildings.m_size; i++)
			{
				ushort num2 = serviceBuildings.m_buffer[i];
				if(num2 != 0)
				{
					BuildingInfo info = instance.m_buildings.m_buffer[(int)num2].Info;
					if(info != null)
					{
						ShelterAI shelterAI = info.m_buildingAI as ShelterAI;
						if(shelterAI != null)
						{
							num++;
						}
					}
				}
			}
		}
		return num;
	}
	/// <summary>
	/// Same walk as CountShelters, but only shelters without the Downgrading flag count; Refresh
	/// treats a non-zero result as evacuating.
	/// </summary>
	private int CountEvacuatingShelters()
	{
		int num = 0;
		BuildingManager instance = Singleton<BuildingManager>.instance;
		FastList<ushort> serviceBuildings = instance.GetServiceBuildings(ItemClass.Service.Disaster);
		if(serviceBuildings != null)
		{
			for(int i = 0; i < serviceBuildings.m_size; i++)
			{
				ushort num2 = serviceBuildings.m_buffer[i];
				if(num2 != 0)
				{
					BuildingInfo info = instance.m_buildings.m_buffer[(int)num2].Info;
					if(info != null)
					{
						ShelterAI shelterAI = info.m_buildingAI as ShelterAI;
						if(shelterAI != null && (instance.m_buildings.m_buffer[(int)num2].m_flags & Building.Flags.Downgrading) == Building.Flags.None)
						{
							num++;
						}
					}
				}
			}
		}
		return num;
	}
	/// <summary>
	/// Opening refreshes first so the content is current before the width animation starts.
	/// </summary>
	public void OnOpenCloseButton()
	{
		if(m_isOpen)
		{
			Hide(0.7f);
		}
		else
		{
			Show(true);
		}
	}
}
