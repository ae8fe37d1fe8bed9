/*
 * Drives the in-game radio widget: a collapsed button, an expanded panel with a station drop-down,
 * a mute toggle and a scrolling title line. On level load it takes a snapshot of the loaded
 * station prefabs and the active station. A pick from the list goes through SelectStation, which
 * may show a one-time warning, and then DoSelectStation updates the buttons and asks AudioManager,
 * through a simulation action, to switch channels. The scrolling text runs as a loop guarded by
 * m_isVisible and m_isScrolling: StartScrollingIfNeeded, a 0.8 s delay, an animation, a 2.5 s
 * pause, then back again. StopScrolling and HideRadio break that loop.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class RadioPanel : ToolsModifierControl {

	private UIScrollablePanel m_scrollablePanel;
	private UILabel m_scrollText;
	private UIButton m_radioButton;
	private UIButton m_radioListButton;
	private UIPanel m_radioList;
	private UIPanel m_radioPanel;
	
	private bool m_isVisible;
	private bool m_isScrolling;
	
	private RadioChannelInfo[] m_stations;
	private RadioChannelInfo m_selectedStation;
	
	private UIMultiStateButton m_muteButton;

	private UITemplateList<UIButton> m_stationButtons;
	/// <summary>
	/// Maps each drop-down button position to its index in m_stations; it is one slot shorter than
	/// m_stations because the selected station is left out of the list.
	/// </summary>
	private int[] m_stationIndices;

	/// <summary>
	/// Scroll speed in UI width units per second; StartScrolling divides the overflow width by it
	/// to get the animation duration.
	/// </summary>
	public float m_scrollSpeed = 20f;

	private void Awake() {
		m_radioButton = Find<UIButton>("RadioButton");
		m_radioPanel = Find<UIPanel>("RadioPlayingPanel");
		m_scrollablePanel = Find<UIScrollablePanel>("TextScroller");
		m_scrollText = Find<UILabel>("RadioText");
		m_radioListButton = Find<UIButton>("RadioDropDownButton");
		m_radioListButton.eventClicked += OnListOpenButtonClick;
		m_radioList = Find<UIPanel>("StationsList");
		m_stationButtons = new UITemplateList<UIButton>(m_radioList, "RadioStationButtonTemplate");
		m_radioList.isVisible = false;
		m_muteButton = Find<UIMultiStateButton>("MuteButton");
		// Index 1 shows muted and index 0 unmuted, matching how OnMuteButtonIndexChanged maps the
		// index back to AudioManager.
		m_muteButton.activeStateIndex = Singleton<AudioManager>.instance.MuteRadio ? 1 : 0;
		m_muteButton.eventActiveStateIndexChanged += OnMuteButtonIndexChanged;
		// Starts collapsed, which also stops any scrolling and clears m_isVisible.
		HideRadio();
		Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
		Singleton<AudioManager>.instance.m_radioContentChanged += OnRadioContentChanged;
	}

	void OnDestroy() {
		// Reports the station in use before the panel goes away, the same call DoSelectStation
		// makes before it switches stations.
		if (Singleton<PopsManager>.exists) {
			Singleton<PopsManager>.instance.RadioChannel(m_selectedStation);
		}
		Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
		Singleton<AudioManager>.instance.m_radioContentChanged -= OnRadioContentChanged;
	}

	private void OnLevelLoaded(SimulationManager.UpdateMode updateMode) {
		int length = PrefabCollection<RadioChannelInfo>.LoadedCount();
		m_stations = new RadioChannelInfo[length];
		for (ushort i = 0; i < length; i++) {
			m_stations[i] = PrefabCollection<RadioChannelInfo>.GetLoaded(i);
		}
		// Sized for every station except the selected one, which is how RefreshStationList fills
		// it.
		m_stationIndices = new int[m_stations.Length - 1];
		RadioChannelInfo activeStation = Singleton<AudioManager>.instance.GetActiveRadioChannelInfo();
		m_selectedStation = activeStation;
		AssignStationToButton(m_radioListButton, activeStation);
		AssignStationToButton(m_radioButton, activeStation);
		// Stopping first cancels any scroll left from an earlier level. StartScrollingIfNeeded
		// does nothing while m_isScrolling is set, so this lets it restart from zero.
		StopScrolling();
		StartScrollingIfNeeded();
	}
	
	private void OnRadioContentChanged() {
		StartScrollingIfNeeded();
	}

	private void OnMuteButtonIndexChanged(UIComponent comp, int index) {
		if (index == 0) {
			Unmute();
		} else {
			Mute();
		}
	}
	
	private void Mute() {
		Singleton<AudioManager>.instance.MuteRadio = true;
	}
	
	private void Unmute() {
		Singleton<AudioManager>.instance.MuteRadio = false;
	}

	private void SelectStation(RadioChannelInfo station) {
		SavedBool hasSeenGoldFMWarning = new SavedBool(Settings.hasSeenStreamingWarningGoldFM, Settings.gameSettingsFile, false);
		// The warning shows only for the station named GoldFM, and only until the saved flag is
		// set.
		bool show = station.name == "GoldFM" && !hasSeenGoldFMWarning;
		if (show) {
			string fmNameText = System.Environment.NewLine + "- " + Locale.Get("RADIO_CHANNEL_TITLE", "GoldFM");
			MessageBoxPanel.ShowModal("STREAMINGWARNING", (comp, result) => {
				// Only result 0 stores the flag and switches stations; any other answer keeps the
				// current station, and the warning will show again next time.
				if (result == 0) {
					hasSeenGoldFMWarning.value = true;
					DoSelectStation(station);
				}
			}, false, fmNameText);
		} else {
			DoSelectStation(station);
		}
	}
	
	private void DoSelectStation(RadioChannelInfo station) {
		// The outgoing station is reported before m_selectedStation is overwritten.
		if (Singleton<PopsManager>.exists) {
			Singleton<PopsManager>.instance.RadioChannel(m_selectedStation);
		}
		m_selectedStation = station;
		AssignStationToButton(m_radioListButton, station);
		AssignStationToButton(m_radioButton, station);
		// The channel switch runs as a simulation action. The scroll reset is then handed to
		// ThreadHelper.dispatcher, so it runs after the new channel is active and from the
		// dispatcher's thread rather than the simulation thread.
		Singleton<SimulationManager>.instance.AddAction(() => {
			Singleton<AudioManager>.instance.SetActiveRadioChannelInfo(station);
			ColossalFramework.Threading.ThreadHelper.dispatcher.Dispatch(() => {
				StopScrolling();
				StartScrollingIfNeeded();
			});
		});
	}
	
	private void OnListOpenButtonClick(UIComponent comp, UIMouseEventParameter param) {
		if (m_radioList.isVisible) {
			CloseList();
		} else {
			OpenList();
		}
		// Marks the click as consumed so it does not reach components beneath.
		param.Use();
	}

	private void OnListButtonClicked(UIComponent comp, UIMouseEventParameter param) {
		// The button's zOrder is its position in the list, and m_stationIndices maps that position
		// back to a station. Example: with stations A, B, C and B selected, the buttons are A and
		// C and m_stationIndices is {0, 2}, so clicking the second button selects m_stations[2],
		// which is C.
		SelectStation(m_stations[m_stationIndices[comp.zOrder]]);
		CloseList();
	}

	private void OpenList() {
		// The list is rebuilt on every open so the currently selected station is the one left out.
		RefreshStationList();
		m_radioList.isVisible = true;
	}
	
	private void CloseList() {
		m_radioList.isVisible = false;
	}

	private void RefreshStationList() {
		// Expects the selected station to be among m_stations, which leaves one fewer button than
		// there are stations.
		UIButton[] buttons = m_stationButtons.SetItemCount(m_stations.Length - 1);
		int buttonIndex = 0;
		for (int i = 0; i < m_stations.Length; i++) {
			if (m_stations[i] != m_selectedStation) {
				AssignStationToButton(buttons[buttonIndex], m_stations[i]);
				// Removing before adding keeps exactly one handler on a reused template button.
				buttons[buttonIndex].eventClicked -= OnListButtonClicked;
				buttons[buttonIndex].eventClicked += OnListButtonClicked;
				m_stationIndices[buttonIndex] = i;
				buttonIndex++;
			}
		}
	}
	
	private void AssignStationToButton(UIButton button, RadioChannelInfo station) {
		// A missing thumbnail is logged, but the sprites are still assigned.
		if (station.m_Thumbnail == null) {
			Debug.LogError("Station " + station.GetLocalizedTitle() + " has no thumbnail assigned.");
		}
		button.normalFgSprite = station.m_Thumbnail;
		// State sprites come from adding a suffix to the thumbnail name; thumbnail "X" gives
		// "XHovered", "XPressed" and "XDisabled".
		button.hoveredFgSprite = station.m_Thumbnail + "Hovered";
		button.pressedFgSprite = station.m_Thumbnail + "Pressed";
		button.focusedFgSprite = station.m_Thumbnail;
		button.disabledFgSprite = station.m_Thumbnail + "Disabled";
		button.tooltip = station.GetLocalizedTitle();
	}

	public void ShowRadio() {
		m_radioButton.isVisible = false;
		m_radioPanel.isVisible = true;
		m_isVisible = true;
		m_radioListButton.Focus();
		StartScrollingIfNeeded();
	}

	private void StartScrollingIfNeeded() {
		// Does nothing while hidden or mid-scroll, so repeated content-change events do not
		// restart a running scroll.
		if (m_isVisible && !m_isScrolling) {
			RefreshScrollingText();
			m_scrollablePanel.scrollPosition = Vector2.zero;
			// Scrolls only when the text is wider than its viewport.
			if (m_scrollText.width > m_scrollablePanel.width) {
				WaitAndStartScrolling();
			}
		}
	}
	
	private void WaitAndStartScrolling() {
		Invoke("StartScrolling", 0.8f);
	}
	
	void StartScrolling() {
		m_isScrolling = true;
		// Scrolls just far enough to bring the end of the text into view. Example: text 300 wide
		// in a 200-wide panel gives 100, animated over 100 / 20 = 5 seconds at the default speed.
		float targetScroll = m_scrollText.width - m_scrollablePanel.width;
		ValueAnimator.Animate("RadioPanelScrolling", delegate(float val) {
			m_scrollablePanel.scrollPosition = new Vector2(val, 0f);
		}, new AnimatedFloat(0, targetScroll, targetScroll / m_scrollSpeed), OnCompletedScrolling);
	}
	
	private void OnCompletedScrolling() {
		m_isScrolling = false;
		// Clearing m_isScrolling first lets the delayed call pass its guard, reset to zero and
		// scroll again.
		Invoke("StartScrollingIfNeeded", 2.5f);
	}
	
	private void StopScrolling() {
		m_isScrolling = false;
		ValueAnimator.Cancel("RadioPanelScrolling");
		m_scrollablePanel.scrollPosition = Vector2.zero;
	}

	private void RefreshScrollingText() {
		ushort radioChannel = Singleton<AudioManager>.instance.GetActiveRadioChannel();
		// Channel 0 means no active channel, so the text is left as it was.
		if (radioChannel != 0) {
			ushort curContent = Singleton<AudioManager>.instance.m_radioChannels.m_buffer[radioChannel].m_currentContent;
			if (curContent != 0) {
				RadioContentInfo curContentInfo = Singleton<AudioManager>.instance.m_radioContents.m_buffer[curContent].Info;
				string str;
				// Show track name if music content, otherwise channel name
				if (curContentInfo.m_contentType == RadioContentInfo.ContentType.Music) {
					str = curContentInfo.GetLocalizedTitle();
				} else {
					str = m_selectedStation.GetLocalizedTitle();
				}
	
				if (m_scrollText.text != str) {
					m_scrollText.text = str;
				}
			} else if (radioChannel == 1) {
				m_scrollText.text = m_selectedStation.GetLocalizedTitle();
			}
		}
	}

	public void HideRadio() {
		// Closes the list and stops scrolling so nothing keeps running behind the collapsed
		// button.
		if (m_radioList.isVisible) {
			CloseList();
		}
		StopScrolling();
		m_radioButton.isVisible = true;
		m_radioPanel.isVisible = false;
		m_isVisible = false;
	}
}
