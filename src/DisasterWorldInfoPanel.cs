/*
 * Shows and edits one disaster in a world info panel: its name, description, intensity, thumbnail,
 * icon and the scenario trigger milestones whose effects start it. OnSetTarget fills the widgets
 * from the disaster's entry in the DisasterManager buffer, while slider moves and renames are
 * queued as simulation actions instead of writing the buffer from the UI handler. RefreshTriggers
 * keeps the listed names and m_triggerIndices in step, so a click can open the trigger panel on
 * the matching milestone. TempHide and TempShow fade the panel out and back in around a shared
 * static flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;


public class DisasterWorldInfoPanel : WorldInfoPanel
{
    private UITextField m_nameField;
    private UILabel m_description;
    private UILabel m_intensityNumberLabel;
    private UISlider m_intensitySlider;
    private UISprite m_thumbnail;
    private UISprite m_icon;

    private UIPanel m_panelTriggers;
    private UIPanel m_panelNoTriggers;
    private UIListBox m_listBox;
    /// <summary>
    /// Milestone positions in the scenario trigger array, parallel to the list box items; null
    /// until the first RefreshTriggers.
    /// </summary>
    private int[] m_triggerIndices = null;

    private static DisasterWorldInfoPanel m_instance;
    private byte m_intensity;
    private ushort m_disasterId;

    /// <summary>
    /// Static, so a TempHide on any instance is what lets a later TempShow act.
    /// </summary>
    private static bool m_isTempHidden = false;

    private static UIButton m_triggerPanelButton;

    public DisasterWorldInfoPanel() { }

    public static DisasterWorldInfoPanel instance
    {
        get
        {
            if (m_instance == null)
            {
                // Looked up once by name in the UI library and cached in the static field.
                m_instance = UIView.library.Get<DisasterWorldInfoPanel>("DisasterWorldInfoPanel");
            }
            return m_instance;
        }
    }

    public byte intensity
    {
        get
        {
            return m_intensity;
        }
        set
        {
            m_intensity = value;
            // Shown as tenths: 55 becomes "5.5", 7 becomes "0.7".
            m_intensityNumberLabel.text = ((float)value / 10).ToString("F1");
        }
    }

    public ushort disasterId
    {
        get
        {
            return m_disasterId;
        }
    }

    private static UIButton triggerPanelButton
    {
        get
        {
            if (m_triggerPanelButton == null)
            {
                m_triggerPanelButton = UIView.Find<UIButton>("Trigger");
            }
            return m_triggerPanelButton;
        }
    }

    protected override void Start()
    {
        base.Start();

        m_nameField = Find<UITextField>("NameTextField");
        m_nameField.eventTextSubmitted += OnRename;

        m_description = Find<UILabel>("Description");

        m_intensitySlider = Find<UISlider>("Slider");
        m_intensitySlider.eventValueChanged += OnSliderValueChanged;

        m_intensityNumberLabel = Find<UILabel>("SeverityNumber");

        m_listBox = Find<UIListBox>("TriggerListBox");
        m_listBox.eventItemClicked += OnTriggerClicked;

        m_thumbnail = Find<UISprite>("Thumbnail");
        m_icon = Find<UISprite>("DisasterIcon");

        m_panelTriggers = Find<UIPanel>("PanelTriggers");
        m_panelNoTriggers = Find<UIPanel>("PanelNoTriggers");
    }

    private void OnSliderValueChanged(UIComponent comp, float value)
    {
        // The label updates at once; the stored intensity is written later by the queued action.
        intensity = (byte)value;

        Singleton<SimulationManager>.instance.AddAction(delegate ()
        {
            // m_InstanceID is read when the action runs, so the check applies to whatever disaster
            // the panel targets at that moment.
            if (Singleton<DisasterManager>.exists && m_InstanceID.Type == InstanceType.Disaster && m_InstanceID.Disaster != 0)
            {
                var disaster = m_InstanceID.Disaster;
                Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster].m_intensity = (byte)value;
            }
        });
    }

    protected override void OnSetTarget()
    {
        m_nameField.text = GetName();

        m_disasterId = m_InstanceID.Disaster;

        if (Singleton<DisasterManager>.exists && m_InstanceID.Type == InstanceType.Disaster && m_InstanceID.Disaster != 0)
        {
            ushort disaster = m_InstanceID.Disaster;
            DisasterData data = Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster];

            DisasterInfo disasterInfo = data.Info;
            m_description.text = disasterInfo.GetLocalizedDescription();
            m_intensitySlider.value = (float)data.m_intensity;
            m_thumbnail.spriteName = disasterInfo.m_Thumbnail;
            m_icon.spriteName = disasterInfo.m_Icon;

            // The trigger list is rebuilt only for a valid disaster target; otherwise the previous
            // list stays.
            RefreshTriggers(disaster);
        }
    }

    private void OnTriggerClicked(UIComponent comp, int index)
    {
        triggerPanelButton.SimulateClick();
        // The list box row is mapped back to the milestone's position in the trigger array, which
        // is what SelectTrigger receives.
        TriggerPanel.instance.SelectTrigger(m_triggerIndices[index]);
    }

    private void RefreshTriggers(ushort disasterID)
    {
        List<String> list = new List<String>();
        List<int> triggerIndices = new List<int>();
        // Counts every milestone, including those with no effects, so the stored index matches its
        // position in m_scenarioTriggers. Example: milestones A (no effects) and B (one matching
        // effect) yield one row for B with index 1.
        int triggerIndex = 0;
        if (Singleton<UnlockManager>.instance.m_scenarioTriggers != null)
        {
            foreach (TriggerMilestone milestone in Singleton<UnlockManager>.instance.m_scenarioTriggers)
            {
                if (milestone.m_effects != null)
                {
                    foreach (TriggerEffect effect in milestone.m_effects)
                    {
                        if (effect is DisasterEffect && (effect as DisasterEffect).GetDisaster() == disasterID)
                        {
                            // A milestone with two matching effects is added twice, with the same
                            // index.
                            list.Add(milestone.GetLocalizedName());
                            triggerIndices.Add(triggerIndex);
                        }
                    }
                }
                triggerIndex++;
            }
        }
        m_listBox.items = list.ToArray();
        m_triggerIndices = triggerIndices.ToArray();

        m_panelTriggers.isVisible = list.Count > 0;
        // Exactly one of the two panels is visible: the list when any trigger matched, the
        // empty-state panel otherwise.
        m_panelNoTriggers.isVisible = !m_panelTriggers.isVisible;
    }

    /// <summary>
    /// Counts matching effects, not milestones, so the result equals the number of rows
    /// RefreshTriggers lists for the same disaster.
    /// </summary>
    public static int CountTriggers(ushort disasterID)
    {
        int count = 0;

        if (Singleton<UnlockManager>.instance.m_scenarioTriggers != null)
        {
            foreach (TriggerMilestone milestone in Singleton<UnlockManager>.instance.m_scenarioTriggers)
            {
                if (milestone.m_effects != null)
                {
                    foreach (TriggerEffect effect in milestone.m_effects)
                    {
                        if (effect is DisasterEffect && (effect as DisasterEffect).GetDisaster() == disasterID)
                        {
                            count++;
                        }
                    }
                }
            }
        }

        return count;
    }

    protected override void UpdateBindings()
    {
        base.UpdateBindings();
    }

    public void TempHide()
    {
        if (component.isVisible)
        {
            // The camera stops following the target while the panel is away.
            ToolsModifierControl.cameraController.ClearTarget();
            // Opacity fades from 1 to 0 over 0.2 seconds and only then is the panel hidden by its
            // type name; nothing happens if it is already hidden.
            ValueAnimator.Animate("Relocating", delegate (float val)
            {
                component.opacity = val;
            }, new AnimatedFloat(1, 0, 0.2f), () => UIView.library.Hide(GetType().Name));
            m_isTempHidden = true;
        }
    }

    public void TempShow(InstanceID instanceID)
    {
        if (m_isTempHidden)
        {
            // The panel is reshown at the disaster's target position, then faded from 0 to 1.
            var position = Singleton<DisasterManager>.instance.m_disasters[instanceID.Disaster].m_targetPosition;
            Show<DisasterWorldInfoPanel>(position, instanceID);
            m_isTempHidden = false;

            ValueAnimator.Animate("Relocating", delegate (float val)
            {
                component.opacity = val;
            }, new AnimatedFloat(0, 1, 0.2f));
        }
    }

    private void OnRename(UIComponent comp, string text)
    {
        StartCoroutine(SetName(text));
    }

    private IEnumerator SetName(string newName)
    {
        if (Singleton<SimulationManager>.exists)
        {
            if (m_InstanceID.Type == InstanceType.Disaster && m_InstanceID.Disaster != 0)
            {
                // The rename runs as a simulation action; the coroutine waits for it before
                // reading the name back.
                AsyncTask<bool> task = Singleton<SimulationManager>.instance.AddAction(Singleton<DisasterManager>.instance.SetDisasterName(m_InstanceID.Disaster, newName));
                yield return task.WaitTaskCompleted(this);
            }

            // The field is reset to the stored name, which is empty when the target is not a
            // disaster.
            m_nameField.text = GetName();
        }
    }

    private string GetName()
    {
        if (m_InstanceID.Type == InstanceType.Disaster && m_InstanceID.Disaster != 0)
        {
            string disasterName = Singleton<DisasterManager>.instance.GetDisasterName(m_InstanceID.Disaster);
            return disasterName;
        }

        return string.Empty;
    }
}
