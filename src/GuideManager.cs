/*
 * Triggers ask CanActivate, then Activate records the hint and the frame; LateUpdate pushes any
 * change of active hint to the tutorial panel, and Deactivate clears it only for the same trigger.
 * At most one hint is active, and a new one must wait MIN_FRAMES_BETWEEN_HINTS frames after the
 * last. The trigger objects are created in Awake, replaced or kept in UpdateData, and saved and
 * loaded as objects by the Data container.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

// Owns the hints the tutorial advisor shows: the hint triggers the game keeps (camera, speed,
// renaming and one pair for each city service), which hint is showing now, and whether hints may
// show at all (the tutorial setting, a free camera, and a pause between two hints).
public class GuideManager : SimulationManagerBase<GuideManager, GuideController>, ISimulationManager
{
	// At least this many frames pass between two hints.
	public const uint MIN_FRAMES_BETWEEN_HINTS = 512;

	/// <summary>
	/// One trigger per public service index, up to and including PlayerIndustry; m_serviceNotUsed
	/// has the same length.
	/// </summary>
	[NonSerialized]
	public ServiceTypeGuide[] m_serviceNeeded;
	[NonSerialized]
	public ServiceTypeGuide[] m_serviceNotUsed;
	[NonSerialized]
	public GenericGuide m_renameNotUsed;
	[NonSerialized]
	public GenericGuide m_speedNotUsed;
	[NonSerialized]
	public GenericGuide m_speedNotUsed2;
	[NonSerialized]
	public GenericGuide m_cameraNotRotated;
	[NonSerialized]
	public GenericGuide m_cameraNotTilted;
	[NonSerialized]
	public GenericGuide m_cameraNotZoomed;
	[NonSerialized]
	public GenericGuide m_cameraNotMoved;
	[NonSerialized]
	public GenericGuide m_infoViewNotUsed;
	/// <summary>
	/// While set, CanActivate refuses every other hint.
	/// </summary>
	[NonSerialized]
	public GuideTriggerBase m_activeGuide;
	[NonSerialized]
	public GuideTriggerBase.ActivationInfo m_activeInfo;

	/// <summary>
	/// Read on each CanActivate call, so a change of the setting takes effect at once.
	/// </summary>
	private SavedBool m_tutorialMessages;
	private bool m_tutorialDisabled;
	/// <summary>
	/// 0 means no hint has shown yet, which lets the first one appear without waiting.
	/// </summary>
	private uint m_lastActivationFrame;
	/// <summary>
	/// What LateUpdate last sent to the panel; comparing against it keeps the panel from being
	/// redrawn every frame.
	/// </summary>
	private GuideTriggerBase m_shownGuide;

	public bool TutorialDisabled
	{
		get { return m_tutorialDisabled; }
		set { m_tutorialDisabled = value; }
	}

	protected override void Awake()
	{
		base.Awake();
		// Index of PlayerIndustry plus one, so that index is the last valid slot.
		int count = ItemClass.GetPublicServiceIndex(ItemClass.Service.PlayerIndustry) + 1;
		m_serviceNeeded = new ServiceTypeGuide[count];
		m_serviceNotUsed = new ServiceTypeGuide[count];
		m_tutorialMessages = new SavedBool(Settings.tutorialMessages, Settings.gameSettingsFile, DefaultSettings.tutorialMessages, true);
		CreateGuides(true);
	}

	/// <summary>
	/// With replace false only empty slots are filled, keeping triggers that were loaded from a
	/// save.
	/// </summary>
	private void CreateGuides(bool replace)
	{
		for (int i = 0; i < m_serviceNeeded.Length; i++)
		{
			if (replace || m_serviceNeeded[i] == null)
			{
				m_serviceNeeded[i] = new ServiceTypeGuide();
			}
			if (replace || m_serviceNotUsed[i] == null)
			{
				m_serviceNotUsed[i] = new ServiceTypeGuide();
			}
		}
		m_renameNotUsed = (replace || m_renameNotUsed == null) ? new GenericGuide() : m_renameNotUsed;
		m_speedNotUsed = (replace || m_speedNotUsed == null) ? new GenericGuide() : m_speedNotUsed;
		m_speedNotUsed2 = (replace || m_speedNotUsed2 == null) ? new GenericGuide() : m_speedNotUsed2;
		m_cameraNotRotated = (replace || m_cameraNotRotated == null) ? new GenericGuide() : m_cameraNotRotated;
		m_cameraNotTilted = (replace || m_cameraNotTilted == null) ? new GenericGuide() : m_cameraNotTilted;
		m_cameraNotZoomed = (replace || m_cameraNotZoomed == null) ? new GenericGuide() : m_cameraNotZoomed;
		m_cameraNotMoved = (replace || m_cameraNotMoved == null) ? new GenericGuide() : m_cameraNotMoved;
		m_infoViewNotUsed = (replace || m_infoViewNotUsed == null) ? new GenericGuide() : m_infoViewNotUsed;
	}

	// A hint may show when hints are on, none is showing, and the last one was long enough ago.
	public bool CanActivate(GuideInfo guideInfo)
	{
		if (guideInfo == null || m_tutorialDisabled || !m_tutorialMessages.value || m_activeGuide != null)
		{
			return false;
		}
		uint frame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		// Unsigned subtraction: last at 1000 and now 1400 gives 400, too soon; from frame 1512 on
		// the hint may show.
		return m_lastActivationFrame == 0 || frame - m_lastActivationFrame >= MIN_FRAMES_BETWEEN_HINTS;
	}

	// The active hint shows in the tutorial panel at its tag with its text, and goes when it is deactivated.
	private void LateUpdate()
	{
		GuideTriggerBase guide = m_activeGuide;
		GuideTriggerBase.ActivationInfo info = m_activeInfo;
		// Nothing changes when the hint is already shown, when no panel exists yet (retried next
		// frame, since m_shownGuide is not updated), or when an active hint has no info.
		if (guide == m_shownGuide || TutorialPanel.instance == null || (guide != null && info == null))
		{
			return;
		}
		m_shownGuide = guide;
		if (guide != null)
		{
			// The text comes from the TUTORIAL_TEXT locale entry for the hint's name, passed
			// through the info's own formatting.
			TutorialPanel.Show(info.GetTag(), TooltipHelper.Format("text", info.FormatText(Locale.Get("TUTORIAL_TEXT", info.GetName()))));
		}
		else
		{
			TutorialPanel.Hide();
		}
	}

	public void Activate(GuideTriggerBase guide, GuideTriggerBase.ActivationInfo activationInfo)
	{
		m_activeGuide = guide;
		m_activeInfo = activationInfo;
		// Stored as at least 1, because 0 would read as no hint yet and skip the pause.
		m_lastActivationFrame = Math.Max(1u, Singleton<SimulationManager>.instance.m_currentFrameIndex);
	}

	public void Deactivate(GuideTriggerBase guide)
	{
		// Only the trigger that is active can clear itself, so a stale trigger cannot hide
		// another's hint.
		if (m_activeGuide == guide)
		{
			m_activeGuide = null;
			m_activeInfo = null;
		}
	}

	// The player has opened an info view: the hint about info views is no longer needed.
	public void InfoViewUsed()
	{
		if (m_infoViewNotUsed != null)
		{
			m_infoViewNotUsed.Disable();
		}
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		// A new game recreates every trigger; loading a save keeps the loaded ones and only fills
		// gaps.
		bool newGame = mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario;
		CreateGuides(newGame);
		// No hint carries over between sessions, and the first one needs no pause.
		m_activeGuide = null;
		m_activeInfo = null;
		m_lastActivationFrame = 0;
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "GuideManager");
			GuideManager instance = Singleton<GuideManager>.instance;
			// The service count goes first as one byte, then needed and not-used triggers
			// interleaved per service, then the eight generic triggers in fixed order.
			s.WriteUInt8((uint)instance.m_serviceNeeded.Length);
			for (int i = 0; i < instance.m_serviceNeeded.Length; i++)
			{
				s.WriteObject(instance.m_serviceNeeded[i]);
				s.WriteObject(instance.m_serviceNotUsed[i]);
			}
			s.WriteObject(instance.m_renameNotUsed);
			s.WriteObject(instance.m_speedNotUsed);
			s.WriteObject(instance.m_speedNotUsed2);
			s.WriteObject(instance.m_cameraNotRotated);
			s.WriteObject(instance.m_cameraNotTilted);
			s.WriteObject(instance.m_cameraNotZoomed);
			s.WriteObject(instance.m_cameraNotMoved);
			s.WriteObject(instance.m_infoViewNotUsed);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "GuideManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "GuideManager");
			GuideManager instance = Singleton<GuideManager>.instance;
			// Saved entries beyond the current array are still read, to keep the stream in step,
			// then dropped; slots past the saved count keep what they held.
			int count = (int)s.ReadUInt8();
			for (int i = 0; i < count; i++)
			{
				ServiceTypeGuide needed = s.ReadObject<ServiceTypeGuide>();
				ServiceTypeGuide notUsed = s.ReadObject<ServiceTypeGuide>();
				if (i < instance.m_serviceNeeded.Length)
				{
					instance.m_serviceNeeded[i] = needed;
					instance.m_serviceNotUsed[i] = notUsed;
				}
			}
			// Must follow the same order as Serialize.
			instance.m_renameNotUsed = s.ReadObject<GenericGuide>();
			instance.m_speedNotUsed = s.ReadObject<GenericGuide>();
			instance.m_speedNotUsed2 = s.ReadObject<GenericGuide>();
			instance.m_cameraNotRotated = s.ReadObject<GenericGuide>();
			instance.m_cameraNotTilted = s.ReadObject<GenericGuide>();
			instance.m_cameraNotZoomed = s.ReadObject<GenericGuide>();
			instance.m_cameraNotMoved = s.ReadObject<GenericGuide>();
			instance.m_infoViewNotUsed = s.ReadObject<GenericGuide>();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "GuideManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}
}
