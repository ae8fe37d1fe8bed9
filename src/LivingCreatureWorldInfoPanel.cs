/*
 * Handles the name field of info panels about citizens and citizen instances. Start looks up the
 * "PersonName" component and wires it up in one of two ways: as a text field it submits renames,
 * and as a button it makes the camera follow the target. A rename runs as a coroutine. It queues
 * the name change through SimulationManager.AddAction, waits for that task, and then reads the
 * stored name back into the field. OnSetTarget refreshes the name for the current m_InstanceID.
 * For a button it also stores that ID so a click can retarget the camera.
 */
using System.Collections;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;

public abstract class LivingCreatureWorldInfoPanel : WorldInfoPanel
{
	protected UITextComponent m_NameField;

    protected override void Start()
    {
        base.Start();
        m_NameField = Find<UITextComponent>("PersonName");
        // The component can be either type, and a panel gets at most one behaviour from it: a text
        // field is editable, a button works as a link to the target.
        if (m_NameField is UITextField)
        {
            (m_NameField as UITextField).eventTextSubmitted += OnRename;
        }
        if (m_NameField is UIButton)
        {
            (m_NameField as UIButton).eventClick += this.OnTargetClick;
        }
    }

    protected void OnTargetClick(UIComponent comp, UIMouseEventParameter p)
    {
        if (p.source != null && ToolsModifierControl.cameraController != null)
        {
            // Relies on OnSetTarget having already stored an InstanceID in objectUserData, since
            // this cast reads it unchecked.
            ToolsModifierControl.cameraController.SetTarget((InstanceID)p.source.objectUserData, this.m_WorldMousePosition, false);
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
            // Only a citizen or a citizen instance with a non-zero ID is renamed. For any other
            // target no action is queued, but the field text is still refreshed below.
            if (m_InstanceID.Type == InstanceType.Citizen && m_InstanceID.Citizen != 0u)
            {
                AsyncTask<bool> task = Singleton<SimulationManager>.instance.
                    AddAction(Singleton<CitizenManager>.instance.
                        SetCitizenName(m_InstanceID.Citizen, newName));
                yield return task.WaitTaskCompleted(this);
            }
            else
            {
                if (m_InstanceID.Type == InstanceType.CitizenInstance && m_InstanceID.CitizenInstance != 0)
                {
                    AsyncTask<bool> task = Singleton<SimulationManager>.instance.
                        AddAction(Singleton<CitizenManager>.instance.
                            SetInstanceName(m_InstanceID.CitizenInstance, newName));
                    yield return task.WaitTaskCompleted(this);
                }
            }
            // Reading the name back shows what the manager actually stored after the queued
            // action, not simply the text that was typed.
            m_NameField.text = GetName();
            if (m_NameField is UIButton)
            {
                ShortenTextToFitParent(m_NameField as UIButton);
            }
        }
    }

    private string GetName()
    {
        if (m_InstanceID.Type == InstanceType.Citizen && m_InstanceID.Citizen != 0u)
        {
            return Singleton<CitizenManager>.instance.GetCitizenName(m_InstanceID.Citizen);
        }
        else
        {
            if (m_InstanceID.Type == InstanceType.CitizenInstance && m_InstanceID.CitizenInstance != 0)
            {
                return Singleton<CitizenManager>.instance.GetInstanceName(m_InstanceID.CitizenInstance);
            }
        }
        return string.Empty;
    }

    protected override void OnSetTarget()
    {
        m_NameField.text = GetName();
        if (m_NameField is UIButton)
        {
            // OnTargetClick reads this value back to decide which instance the camera should
            // follow.
            m_NameField.objectUserData = m_InstanceID;
            ShortenTextToFitParent(m_NameField as UIButton);
        }
        UpdateBindings();
    }

}
