/*
 * Drives the world info panel for a rocket launch event building. OnSetTarget loads the event's
 * name, color and on/off state into the controls. UpdateBindings refreshes visitors, production
 * progress, the launch button and four past-launch rows. User edits to name, color and launch are
 * not applied directly; they reach the event through SimulationManager.AddAction.
 * m_currentEventID, read from the building's m_eventIndex, is the key that every handler uses, so
 * OnSetTarget or UpdateBindings must have set it first.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System;
using UnityEngine;

public class ChirpXPanel : EventBuildingWorldInfoPanel
{
	private UICheckBox m_OnOff;

	private UIColorField m_colorField;

	private UISprite m_rocketColorIcon;

	private UILabel m_visitorCount;

	private UITextField m_rocketName;

	private UIProgressBar m_progressbar;

	private UIButton m_launchButton;

	private UIPanel m_pastPanel;

	/// <summary>
	/// Name returned by problemIconTemplate.
	/// </summary>
	private static string kProblemIconTemplate = "ProblemIconTemplateChirpX";

	/// <summary>
	/// Event slot of the building's current event. Both OnSetTarget and UpdateBindings refresh it,
	/// and the name, color and launch handlers read it.
	/// </summary>
	private ushort m_currentEventID;

	/// <summary>
	/// Backing value for rocketColor; writing through the property also pushes the color to the
	/// icon and the event.
	/// </summary>
	private Color m_rocketColor;

	protected override void OnSetTarget()
	{
		base.OnSetTarget();
		bool flag = Singleton<BuildingManager>.exists && Singleton<EventManager>.exists && this.m_InstanceID.Type == InstanceType.Building;
		if (flag)
		{
			// Building 0 means no building, so nothing is loaded.
			bool flag2 = this.m_InstanceID.Building == 0;
			if (!flag2)
			{
				ushort building = this.m_InstanceID.Building;
				BuildingManager instance = Singleton<BuildingManager>.instance;
				BuildingInfo info = instance.m_buildings.m_buffer[(int)building].Info;
				this.m_currentEventID = instance.m_buildings.m_buffer[(int)this.m_InstanceID.Building].m_eventIndex;
				EventInfo info2 = Singleton<EventManager>.instance.m_events.m_buffer[(int)this.m_currentEventID].Info;
				RocketLaunchAI rocketLaunchAI = info2.m_eventAI as RocketLaunchAI;
				this.m_rocketName.text = Singleton<EventManager>.instance.GetEventName(this.m_currentEventID);
				// Because this goes through the rocketColor setter, it also queues SetColor with
				// the event's current color once loading is complete.
				this.rocketColor = rocketLaunchAI.GetBuildingColor(this.m_currentEventID, ref Singleton<EventManager>.instance.m_events.m_buffer[(int)this.m_currentEventID]);
				// The handler is detached while isChecked is set, so loading the state does not
				// fire OnOnOffCheckChanged and write the same value back to isCityServiceEnabled.
				this.m_OnOff.eventCheckChanged -= new PropertyChangedEventHandler<bool>(this.OnOnOffCheckChanged);
				this.m_OnOff.isChecked = this.isCityServiceEnabled;
				this.m_OnOff.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnOnOffCheckChanged);
			}
		}
	}

	protected override void UpdateBindings()
	{
		base.UpdateBindings();
		bool flag = Singleton<BuildingManager>.exists && this.m_InstanceID.Type == InstanceType.Building;
		if (flag)
		{
			bool flag2 = this.m_InstanceID.Building == 0;
			if (!flag2)
			{
				ushort building = this.m_InstanceID.Building;
				BuildingManager instance = Singleton<BuildingManager>.instance;
				BuildingInfo info = instance.m_buildings.m_buffer[(int)building].Info;
				this.m_currentEventID = instance.m_buildings.m_buffer[(int)this.m_InstanceID.Building].m_eventIndex;
				EventInfo info2 = Singleton<EventManager>.instance.m_events.m_buffer[(int)this.m_currentEventID].Info;
				RocketLaunchAI rocketLaunchAI = info2.m_eventAI as RocketLaunchAI;
				// eventData holds the current event. eventData2 starts equal to it and is moved
				// along the chain of later events in the loop below.
				EventData eventData = Singleton<EventManager>.instance.m_events.m_buffer[(int)this.m_currentEventID];
				EventData eventData2 = eventData;
				int num;
				int num2;
				int num3;
				rocketLaunchAI.CountVisitors(this.m_currentEventID, ref Singleton<EventManager>.instance.m_events.m_buffer[(int)this.m_currentEventID], out num, out num2, out num3);
				// Shows the localized visitors text followed by the first and third counts, for
				// example "120 / 500".
				this.m_visitorCount.text = Locale.Get("SPORT_VISITORS") + " " + num.ToString() + " / " + num3.ToString();
				this.m_progressbar.value = (float)rocketLaunchAI.GetProductionState(this.m_currentEventID, ref eventData);
				// Launch is enabled only while the current event has the Ready flag, and the
				// tooltip key switches with it.
				bool isEnabled = (eventData.m_flags & EventData.Flags.Ready) > EventData.Flags.None;
				this.m_launchButton.isEnabled = isEnabled;
				this.m_launchButton.tooltip = Locale.Get(isEnabled ? "CHIRPXPANEL_LAUNCHROCKET_TOOLTIPTWO" : "CHIRPXPANEL_LAUNCHROCKET_TOOLTIPONE");
				// Fills the rows "PastLaunch 1" to "PastLaunch 4" by following
				// m_nextBuildingEvent. Each event found becomes eventData2, so the next row reads
				// that event's successor.
				for (int i = 1; i <= 4; i++)
				{
					UISlicedSprite currentLaunch = this.m_pastPanel.Find<UISlicedSprite>("PastLaunch " + i.ToString());
					UILabel Label = currentLaunch.Find<UILabel>("RocketName");
					UILabel labelDate = currentLaunch.Find<UILabel>("Date");
					ushort currentEventID = eventData2.m_nextBuildingEvent;
					// When the current event was cancelled, row 1 shows that event itself.
					// eventData2 then equals the current event again, so row 2 continues with its
					// successor.
					bool flag3 = i == 1 && (eventData.m_flags & EventData.Flags.Cancelled) > EventData.Flags.None;
					if (flag3)
					{
						currentEventID = this.m_currentEventID;
					}
					// ID 0 ends the chain. eventData2 is not advanced, so every remaining row also
					// reads 0 and shows dashes.
					bool flag4 = currentEventID > 0;
					if (flag4)
					{
						eventData2 = Singleton<EventManager>.instance.m_events.m_buffer[(int)currentEventID];
						bool flag5 = (eventData2.m_flags & EventData.Flags.Cancelled) == EventData.Flags.None;
						if (flag5)
						{
							Label.text = Singleton<EventManager>.instance.GetEventName(currentEventID);
						}
						else
						{
							Label.text = Singleton<EventManager>.instance.GetEventName(currentEventID) + " - " + Locale.Get("SPORT_CANCELLED");
						}
						// Start date as day, month and four-digit year separated by slashes.
						labelDate.text = eventData2.StartTime.Date.ToString("dd/MM/yyyy");
					}
					else
					{
						Label.text = "         -";
						labelDate.text = "-        ";
					}
				}
			}
		}
	}

	public override void TempShow(Vector3 worldPosition, InstanceID instanceID)
	{
		// The panel is shown at the new position and faded in from opacity 0 to 1 over 0.33.
		this.movingPanel.Hide();
		WorldInfoPanel.Show<ChirpXPanel>(worldPosition, instanceID);
		ValueAnimator.Animate("Relocating", delegate(float val)
		{
			base.component.opacity = val;
		}, new AnimatedFloat(0f, 1f, 0.33f, null));
	}

	protected override void Start()
	{
		// All child controls are looked up by name and their handlers attached before base.Start
		// runs.
		this.m_OnOff = base.Find<UICheckBox>("On/Off");
		this.m_OnOff.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnOnOffCheckChanged);
		this.m_colorField = base.Find<UIColorField>("ColorField");
		this.m_colorField.eventSelectedColorChanged += new PropertyChangedEventHandler<Color>(this.OnColorFieldColorChanged);
		this.m_rocketColorIcon = base.Find<UISprite>("RocketColorIcon");
		this.m_visitorCount = base.Find<UILabel>("LabelVisitors");
		this.m_rocketName = base.Find<UITextField>("TextFieldRocketName");
		this.m_rocketName.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnRocketNameChanged);
		this.m_progressbar = base.Find<UIProgressBar>("ConstructionProgress");
		this.m_launchButton = base.Find<UIButton>("LaunchButton");
		this.m_pastPanel = base.Find<UIPanel>("Panel PastLaunches");
		base.Start();
	}

	private void OnRocketNameChanged(UIComponent component, string value)
	{
		// The rename is not applied here; the result of SetEventName is queued with AddAction for
		// the simulation to run.
		Singleton<SimulationManager>.instance.AddAction(Singleton<EventManager>.instance.SetEventName(this.m_currentEventID, value));
	}

	public void OnLaunchButton()
	{
		EventInfo info = Singleton<EventManager>.instance.m_events.m_buffer[(int)this.m_currentEventID].Info;
		RocketLaunchAI ai = info.m_eventAI as RocketLaunchAI;
		// The ID is copied into a local so the queued action activates the event that was current
		// at click time, even if m_currentEventID changes before the action runs.
		ushort currentEventID = this.m_currentEventID;
		Singleton<SimulationManager>.instance.AddAction(delegate
		{
			ai.Activate(currentEventID, ref Singleton<EventManager>.instance.m_events.m_buffer[(int)currentEventID]);
		});
		// After queueing the launch, the panel fades from 1 to 0 over 0.5 and hides when the fade
		// ends.
		ValueAnimator.Animate("HidingForRocketLaunch", delegate(float val)
		{
			base.component.opacity = val;
		}, new AnimatedFloat(1f, 0f, 0.5f, null), delegate()
		{
			this.Hide();
		});
	}

	private void OnColorFieldColorChanged(UIComponent comp, Color color)
	{
		this.rocketColor = color;
	}

	public Color rocketColor
	{
		get
		{
			return this.m_rocketColor;
		}
		set
		{
			this.m_rocketColor = value;
			this.UpdateColor(this.m_rocketColor);
		}
	}

	private void UpdateColor(Color color)
	{
		// Before loading completes, the color is kept only in m_rocketColor; neither the icon nor
		// the event is updated.
		bool loadingComplete = Singleton<LoadingManager>.instance.m_loadingComplete;
		if (loadingComplete)
		{
			this.m_rocketColorIcon.color = color;
			// Unlike OnLaunchButton, this action reads m_currentEventID when it runs, not when it
			// is queued.
			Singleton<SimulationManager>.instance.AddAction(delegate
			{
				EventInfo info = Singleton<EventManager>.instance.m_events.m_buffer[(int)this.m_currentEventID].Info;
				RocketLaunchAI rocketLaunchAI = info.m_eventAI as RocketLaunchAI;
				rocketLaunchAI.SetColor(this.m_currentEventID, ref Singleton<EventManager>.instance.m_events.m_buffer[(int)this.m_currentEventID], color);
			});
		}
	}

	private void OnOnOffCheckChanged(UIComponent comp, bool value)
	{
		this.isCityServiceEnabled = value;
	}

	protected override string problemIconTemplate
	{
		get
		{
			return ChirpXPanel.kProblemIconTemplate;
		}
	}
}
