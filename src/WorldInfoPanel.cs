/*
 * Abstract base for panels that describe a selected world instance and float over it on screen.
 * Show<TPanel> makes a panel visible and calls SetTarget, which stores the instance and mouse
 * position, hides the panel if the instance is invalid, runs the OnSetTarget hook and then
 * LateUpdate at once. Each frame LateUpdate hides a visible panel whose target has gone, or else
 * moves it over the target and refreshes its two toggle buttons. Non-embedded panels share two
 * statics: a list of concrete panel types, filled in Start, and the panel made visible most
 * recently. The static helpers do nothing until some non-embedded panel has run Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public abstract class WorldInfoPanel : ToolsModifierControl
{
    /// <summary>
    /// Its state index 1 means the camera is following m_InstanceID, and 0 means it is not.
    /// </summary>
    private UIMultiStateButton m_LocationMarker;
    protected UIMultiStateButton m_ShowHideRoutesButton;
    protected InstanceID m_InstanceID;
    /// <summary>
    /// When true, the panel sits inside other UI: it is not attached to the fullscreen container,
    /// not repositioned, never hidden by ShouldHide, and does not fill the type list.
    /// </summary>
    public bool m_IsEmbbeded;
    protected Vector3 m_WorldMousePosition;
    /// <summary>
    /// Set by SetTarget when the target is valid, and cleared when a non-embedded panel becomes
    /// invisible.
    /// </summary>
    protected bool m_Assigned;
    protected UIComponent m_FullscreenContainer;
    /// <summary>
    /// Stays null until a non-embedded Start runs, so HideAllWorldInfoPanels and
    /// AnyWorldInfoPanelOpen find nothing before then.
    /// </summary>
    private static IEnumerable<Type> m_WorldInfoPanels;
    private static WorldInfoPanel m_LastVisibleInfoPanel;
    private Transform m_CameraTransform;

    protected bool IsResidentialZone(ItemClass.Zone zoneType)
    {
        return zoneType == ItemClass.Zone.ResidentialLow || zoneType == ItemClass.Zone.ResidentialHigh;
    }

    protected bool IsIndustrialZone(ItemClass.Zone zoneType)
    {
        return zoneType == ItemClass.Zone.Industrial;
    }

    protected bool IsCommercialZone(ItemClass.Zone zoneType)
    {
        return zoneType == ItemClass.Zone.CommercialLow || zoneType == ItemClass.Zone.CommercialHigh;
    }

    protected bool IsOfficeZone(ItemClass.Zone zoneType)
    {
        return zoneType == ItemClass.Zone.Office;
    }

    /// <summary>
    /// Only searches the assembly that declares OutType, so subclasses defined in other assemblies
    /// are not returned.
    /// </summary>
    private static IEnumerable<Type> GetEnumerableOfType<OutType>() where OutType : class
    {
        return Assembly.GetAssembly(typeof(OutType)).GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(OutType)));
    }

    protected bool isRoutesViewOn
    {
        get
        {
            return Singleton<InfoManager>.instance.CurrentMode == InfoManager.InfoMode.TrafficRoutes
                && Singleton<InfoManager>.instance.CurrentSubMode == InfoManager.SubInfoMode.Default;
        }
    }

    /// <summary>
    /// Every Start, embedded or not, clears the shared last-visible panel.
    /// </summary>
    protected virtual void Start()
    {
        m_LastVisibleInfoPanel = null;
        if (!m_IsEmbbeded)
        {
            m_FullscreenContainer = UIView.Find("FullScreenContainer");
            m_FullscreenContainer.AttachUIComponent(gameObject);
            m_WorldInfoPanels = GetEnumerableOfType<WorldInfoPanel>();
            component.zOrder = 0;
        }
        m_LocationMarker = Find<UIMultiStateButton>("LocationMarker");
        if (m_LocationMarker != null)
        {
            m_LocationMarker.eventClick += OnLocationMarkerClicked;
        }
        m_ShowHideRoutesButton = Find<UIMultiStateButton>("ShowHideRoutesButton");
        if (m_ShowHideRoutesButton != null)
        {
            m_ShowHideRoutesButton.eventClick += OnShowHideRoutesButtonClicked;
            RefreshShowHideButtonTooltip();
        }
        if (Camera.main != null)
        {
            m_CameraTransform = Camera.main.transform;
        }
    }

    /// <summary>
    /// Toggles between the traffic routes view and no info view; any other active view counts as
    /// off and is replaced by traffic routes.
    /// </summary>
    private void OnShowHideRoutesButtonClicked(UIComponent comp, UIMouseEventParameter p)
    {
        if (isRoutesViewOn)
        {
            Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
        }
        else
        {
            Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.TrafficRoutes, InfoManager.SubInfoMode.Default);
        }
    }

    protected virtual void RefreshShowHideButtonTooltip()
    {
        m_ShowHideRoutesButton.tooltip = Locale.Get("INFOPANEL_TOGGLETRAFFICRROUTESVIEW");
    }

    private void OnLocationMarkerClicked(UIComponent comp, UIMouseEventParameter p)
    {
        // Ignores click events whose source is not the marker button itself.
        if (p.source == m_LocationMarker)
        {
            // Index 1 makes the camera follow this panel's instance, and any other index passes
            // InstanceID.Empty.
            ToolsModifierControl.cameraController.SetTarget(
                m_LocationMarker.activeStateIndex == 1 ? m_InstanceID : InstanceID.Empty,
                m_WorldMousePosition,
                true);
        }
    }

    /// <summary>
    /// A non-embedded panel should hide when no target was assigned or the assigned one is no
    /// longer valid, and an embedded panel never should.
    /// </summary>
    protected bool ShouldHide()
    {
        if (!m_IsEmbbeded)
        {
            return !m_Assigned || (m_Assigned && !IsValidTarget());
        }
        return false;
    }

    /// <summary>
    /// Keeps the static last-visible panel in step with what is shown, and hides panels of every
    /// other registered type when this one appears.
    /// </summary>
    protected virtual void OnVisibilityChanged(UIComponent comp, bool isVisible)
    {
        if (!m_IsEmbbeded && comp == component)
        {
            if (!isVisible)
            {
                m_LastVisibleInfoPanel = null;
                m_Assigned = false;
            }
            else
            {
                HideOtherWorldInfos();
                m_LastVisibleInfoPanel = this;
            }
        }
    }

    public void OnCloseButton()
    {
        if (!m_IsEmbbeded)
        {
            Hide();
        }
    }

    protected void HideOtherWorldInfos()
    {
        if (!m_IsEmbbeded)
        {
            foreach (Type panelType in m_WorldInfoPanels)
            {
                if (panelType != GetType())
                {
                    // Panels are looked up in the UI library by class name, so each registered
                    // type needs a library entry of the same name.
                    UIView.library.Hide(panelType.Name);
                }
            }
        }
    }

    /// <summary>
    /// Unlike the instance Hide, this path also calls the OnHide hook on each panel it hides.
    /// </summary>
    public static void HideAllWorldInfoPanels()
    {
        if (m_WorldInfoPanels != null)
        {
            foreach (Type panelType in m_WorldInfoPanels)
            {
                UIComponent panelComponent = UIView.library.Get(panelType.Name);
                if (panelComponent != null && panelComponent.isVisible)
                {
                    panelComponent.Hide();
                    WorldInfoPanel panel = panelComponent.GetComponent<WorldInfoPanel>();
                    if (panel != null)
                    {
                        panel.OnHide();
                    }
                }
            }
        }
    }

    protected virtual void OnHide()
    {
    }

    public static bool AnyWorldInfoPanelOpen()
    {
        if (m_WorldInfoPanels != null)
        {
            foreach (Type panelType in m_WorldInfoPanels)
            {
                UIComponent panelComponent = UIView.library.Get(panelType.Name);
                if (panelComponent != null && panelComponent.isVisible)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static InstanceID GetCurrentInstanceID()
    {
        WorldInfoPanel panel = m_LastVisibleInfoPanel;
        // Compares the reference directly instead of using any overloaded equality operator.
        if (!ReferenceEquals(panel, null))
        {
            return panel.m_InstanceID;
        }
        return InstanceID.Empty;
    }

    /// <summary>
    /// When an instance is replaced, e.g. oldID rebuilt as newID, the open panel showing oldID is
    /// reopened for newID at its stored mouse position; a panel with an empty id is left alone.
    /// </summary>
    public static void ChangeInstanceID(InstanceID oldID, InstanceID newID)
    {
        if (m_LastVisibleInfoPanel != null)
        {
            InstanceID currentID = m_LastVisibleInfoPanel.m_InstanceID;
            if (!currentID.IsEmpty && currentID == oldID)
            {
                DefaultTool.OpenWorldInfoPanel(newID, m_LastVisibleInfoPanel.m_WorldMousePosition);
            }
        }
    }

    public static void Show<TPanel>(Vector3 worldMousePosition, InstanceID instanceID) where TPanel : WorldInfoPanel
    {
        // The library shows the panel first and SetTarget runs afterwards, so an invalid id hides
        // it again straight away.
        TPanel panel = UIView.library.Show<TPanel>(typeof(TPanel).Name, false);
        panel.SetTarget(worldMousePosition, instanceID);
        panel.component.opacity = 1f;
    }

    public static void Hide<TPanel>() where TPanel : WorldInfoPanel
    {
        TPanel panel = UIView.library.Hide<TPanel>(typeof(TPanel).Name);
        if (panel != null)
        {
            panel.ClearTarget();
        }
    }

    public void ClearTarget()
    {
        m_InstanceID = InstanceID.Empty;
    }

    /// <summary>
    /// Clears the id but not m_Assigned; that flag is reset in OnVisibilityChanged when the panel
    /// turns invisible.
    /// </summary>
    public void Hide()
    {
        UIView.library.Hide(GetType().Name);
        ClearTarget();
    }

    protected bool IsValidTarget()
    {
        return InstanceManager.IsValid(m_InstanceID);
    }

    protected virtual void UpdateBindings()
    {
        if (m_LocationMarker != null)
        {
            m_LocationMarker.activeStateIndex = ToolsModifierControl.cameraController.HasTarget(m_InstanceID) ? 1 : 0;
        }
        if (m_ShowHideRoutesButton != null)
        {
            m_ShowHideRoutesButton.activeStateIndex = isRoutesViewOn ? 1 : 0;
        }
    }

    internal void SetTarget(InstanceID id)
    {
        SetTarget(Vector3.zero, id);
    }

    /// <summary>
    /// LateUpdate is called directly so the position and button states update now, not on the next
    /// frame.
    /// </summary>
    internal void SetTarget(Vector3 worldMousePosition, InstanceID id)
    {
        m_WorldMousePosition = worldMousePosition;
        m_InstanceID = id;
        if (IsValidTarget())
        {
            m_Assigned = true;
            if (m_IsEmbbeded)
            {
                component.Show();
            }
        }
        else
        {
            Hide();
        }
        if (m_ShowHideRoutesButton != null)
        {
            RefreshShowHideButtonTooltip();
        }
        OnSetTarget();
        LateUpdate();
    }

    protected virtual void OnSetTarget()
    {
    }

    /// <summary>
    /// Anchors the panel over its target: most instances use their position raised by 80% of their
    /// height (a size.y of 20 adds 16), falling back to the clicked point if they have none;
    /// disasters use their target position plus 70.
    /// </summary>
    private void UpdatePosition()
    {
        if (m_CameraTransform != null)
        {
            Vector3 position;
            Vector3 size;
            Quaternion rotation;
            bool isDisaster = m_InstanceID.Type == InstanceType.Disaster;
            if (!isDisaster)
            {
                if (InstanceManager.GetPosition(m_InstanceID, out position, out rotation, out size))
                {
                    position.y += size.y * 0.8f;
                }
                else
                {
                    position = m_WorldMousePosition;
                }
            }
            else
            {
                position = Singleton<DisasterManager>.instance.m_disasters[m_InstanceID.Disaster].m_targetPosition;
                position.y += 70f;
            }
            // For a point behind the camera the dot product is negative, so the whole screen point
            // is negated rather than left at its mirrored on-screen spot.
            Vector3 screenPoint = Camera.main.WorldToScreenPoint(position)
                * Mathf.Sign(Vector3.Dot(position - m_CameraTransform.position, m_CameraTransform.forward));
            UIView uiView = component.GetUIView();
            // The clamping bounds come from the fullscreen container when there is one, and
            // otherwise from the screen resolution.
            Vector2 screenSize = m_FullscreenContainer != null ? m_FullscreenContainer.size : uiView.GetScreenResolution();
            // Converts raw screen pixels into UI units before mapping to GUI space.
            screenPoint /= uiView.inputScale;
            Vector3 pivotOffset = component.pivot.UpperLeftToTransform(component.size, component.arbitraryPivotOffset);
            Vector3 relativePosition = uiView.ScreenPointToGUI(screenPoint) + new Vector2(pivotOffset.x, pivotOffset.y);
            // Clamps the panel fully on screen; with a 1920 wide area and a 400 wide panel, x =
            // 1700 becomes 1520 and x = -30 becomes 0.
            if (relativePosition.x < 0f)
            {
                relativePosition.x = 0f;
            }
            if (relativePosition.y < 0f)
            {
                relativePosition.y = 0f;
            }
            if (relativePosition.x + component.width > screenSize.x)
            {
                relativePosition.x = screenSize.x - component.width;
            }
            if (relativePosition.y + component.height > screenSize.y)
            {
                relativePosition.y = screenSize.y - component.height;
            }
            component.relativePosition = relativePosition;
        }
    }

    /// <summary>
    /// Does nothing while hidden, so a hidden panel is neither repositioned nor rebound.
    /// </summary>
    private void LateUpdate()
    {
        if (!component.isVisible)
        {
            return;
        }
        if (ShouldHide())
        {
            Hide();
        }
        else
        {
            if (!m_IsEmbbeded)
            {
                UpdatePosition();
            }
            UpdateBindings();
        }
    }

    /// <summary>
    /// Cuts button text until the button fits between its own left edge and its parent's right
    /// edge, keeping the full text as the tooltip.
    /// </summary>
    protected void ShortenTextToFitParent(UIButton button)
    {
        float availableWidth = button.parent.width - button.relativePosition.x;
        if (button.width > availableWidth)
        {
            button.tooltip = button.text;
            string text = button.text;
            // Each pass drops four characters, trims and appends "...", e.g. "Residential Tower"
            // becomes "Residential T...". It stops once the button width fits or the text is five
            // characters or fewer, and it relies on the button's width changing when its text is
            // set.
            while (button.width > availableWidth && text.Length > 5)
            {
                text = text.Substring(0, text.Length - 4);
                text = text.Trim();
                text += "...";
                button.text = text;
            }
        }
        else
        {
            // Clears any tooltip left over from an earlier, longer text.
            button.tooltip = string.Empty;
        }
    }
}
