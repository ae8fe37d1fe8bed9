/*
 * Abstract base for a panel of toggle buttons that tracks one selected button. RefreshPanel
 * creates or reuses the child buttons by position through SpawnButtonEntry. Clicking a child
 * selects it by its zOrder, or clears the selection if that button was already selected; it then
 * calls OnButtonClicked for subclasses and points the tutorial advisor at the choice. While the
 * component is enabled, level loads, milestone updates and locale changes rebuild the buttons, and
 * every frame Update reapplies the Focused state to the selected button.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using System;
using UnityEngine;
using System.Linq;
using System.Runtime;

public abstract class InfoViewsPanel : ToolsModifierControl
{

    private static readonly string kInfoViewButtonTemplate = "InfoViewButtonTemplate";

    public UITextureAtlas m_Atlas;
    public UIComponent m_ChildContainer;
    public UIComponent m_ParentButton;

    /// <summary>
    /// -1 means nothing is selected. Any other value is a child index, which SelectByIndex clamps
    /// into range.
    /// </summary>
    protected int m_SelectedIndex = -1;

	public bool isVisible {
        get
        {
            return component.isVisible;
        }
	}

    public int selectedIndex
    {
        get
        {
            return m_SelectedIndex;
        }
        // Assigning a different value also updates the advisor. Assigning the current value does
        // nothing.
        set
        {
            if (value != m_SelectedIndex)
            {
                SelectByIndex(value, true);
            }
        }
    }

    /// <summary>
    /// This runs every frame from Update and restores the Focused state on the selected button,
    /// whatever changed it in between. An index outside the children is ignored.
    /// </summary>
    protected virtual void ShowSelectedIndex()
    {
        if (selectedIndex >= 0 && selectedIndex <= m_ChildContainer.childCount - 1)
        {
            UIButton child = m_ChildContainer.components[selectedIndex] as UIButton;
            if (child != null)
            {
                child.state = UIButton.ButtonState.Focused;
            }
        }
    }

    protected void SelectByIndex(int value, bool focusAdvisor)
    {
        // Clamp example: with 5 children, 7 becomes 4 and -3 becomes -1. With no children, every
        // value becomes -1.
        value = Mathf.Max(Mathf.Min(value, m_ChildContainer.childCount - 1), -1);
        // The advisor is updated before the equality check, so reselecting the current index still
        // refreshes the advisor.
        if (focusAdvisor)
        {
            SetAdvisorFocus(value);
        }
        if (value == m_SelectedIndex)
        {
            return;
        }
        m_SelectedIndex = value;
        // Every other button is reset to Normal, so at most one child shows as Focused.
        for (int i = 0; i < m_ChildContainer.childCount; i++)
        {
            UIButton child = m_ChildContainer.components[i] as UIButton;
            if (!(child == null))
            {
                if (i == value)
                {
                    child.state = UIButton.ButtonState.Focused;
                }
                else
                {
                    child.state = UIButton.ButtonState.Normal;
                }
            }
        }
    }

    /// <summary>
    /// Only children of m_ChildContainer lose input focus on release. The selected look comes from
    /// the state that ShowSelectedIndex keeps applying.
    /// </summary>
    protected void OnMouseUp(UIComponent comp, UIMouseEventParameter p)
    {
        if (m_ChildContainer.components.Contains(p.source))
        {
            p.source.Unfocus();
        }
    }

    private void SetAdvisorFocus(int idx)
    {
        if (idx >= 0 && idx < m_ChildContainer.childCount)
        {
            m_AdvisorFocus = m_ChildContainer.components[idx];
        }
        else
        {
            m_AdvisorFocus = null;
        }
        UpdateAdvisor();
    }

    private void UpdateAdvisor()
    {
        if (ToolsModifierControl.advisorPanel != null)
        {
            if (m_AdvisorFocus != null)
            {
                // The advisor topic key is InfoView plus the button's name. The icon stays
                // ToolbarIconZoomOutCity unless the focus is a UIButton.
                string text = "InfoView" + m_AdvisorFocus.name;
                string icon = "ToolbarIconZoomOutCity";
                string spriteName = TutorialAdvisorPanel.GetSpriteName(text);
                if (m_AdvisorFocus is UIButton)
                {
                    icon = ((UIButton)m_AdvisorFocus).normalFgSprite;
                }
                // A saved flag per topic, defaulting to true, makes the advisor Show only the
                // first time a topic is focused. After that the flag is false and the advisor only
                // Refreshes.
                SavedBool savedBool = new SavedBool(text, Settings.userGameState, defaultValue: true);
                if (savedBool)
                {
                    ToolsModifierControl.advisorPanel.Show(text, icon, spriteName, 0f, dontUpdate: false, hasAudio: true);
                    savedBool.value = false;
                }
                else
                {
                    ToolsModifierControl.advisorPanel.Refresh(text, icon, spriteName);
                }
            }
            else
            {
                ToolsModifierControl.advisorPanel.Refresh(null);
            }
        }
    }

    private UIComponent m_AdvisorFocus;

    protected void OnEnable()
    {
        // OnDisable removes these handlers with new delegates. That works because delegates with
        // the same target and method compare equal.
        LoadingManager.instance.m_levelLoaded += new LoadingManager.LevelLoadedHandler(OnLevelLoaded);
        if (UnlockManager.exists)
        {
            UnlockManager.instance.m_milestonesUpdated += RefreshPanel;
        }
        LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(RefreshPanel);
    }

    protected void OnDisable()
    {
        LoadingManager.instance.m_levelLoaded -= new LoadingManager.LevelLoadedHandler(OnLevelLoaded);
        if (UnlockManager.exists)
        {
            UnlockManager.instance.m_milestonesUpdated -= RefreshPanel;
        }
        LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(RefreshPanel);
    }

    private void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {
        RefreshPanel();
    }

    /// <summary>
    /// This counts the buttons placed since the last CleanPanel, and is the child position the next
    /// SpawnButtonEntry will reuse or fill.
    /// </summary>
    private int m_ObjectIndex = 0;

    public void CleanPanel()
    {
        m_ObjectIndex = 0;
    }
    /// <summary>
    /// Resetting the counter lets the following SpawnButtonEntry calls reconfigure existing
    /// children from position 0. Children beyond the last one spawned are left as they are.
    /// </summary>
    public virtual void RefreshPanel()
    {
        CleanPanel();
    }

    protected UIButton SpawnButtonEntry(string name, string spriteBase, string localeID, int index, bool enabled)
    {
        UIButton button;

        // With 3 children and m_ObjectIndex at 1, the second child is reconfigured. With
        // m_ObjectIndex at 3, a new button is attached from the template.
        if (m_ChildContainer.childCount > m_ObjectIndex)
        {
            button = m_ChildContainer.components[m_ObjectIndex] as UIButton;
        }
        else
        {
            GameObject template = UITemplateManager.GetAsGameObject(kInfoViewButtonTemplate);
            button = m_ChildContainer.AttachUIComponent(template) as UIButton;
        }

        TutorialUITag tag = button.gameObject.GetComponent<TutorialUITag>();
        if (tag == null)
        {
            tag = button.gameObject.AddComponent<TutorialUITag>();
        }
        tag.tutorialTag = "Info" + name;
        tag.m_ParentOverride = m_ParentButton;

        button.pivot = UIPivotPoint.TopCenter;
        button.atlas = m_Atlas;
        button.text = string.Empty;
        button.playAudioEvents = true;
        button.name = name;
        button.tooltipAnchor = UITooltipAnchor.Anchored;
        button.tabStrip = true;
        button.horizontalAlignment = UIHorizontalAlignment.Center;
        button.verticalAlignment = UIVerticalAlignment.Middle;
        // OnClick reads zOrder back as the selection index, so index should match the button's
        // position among the children.
        button.zOrder = index;
        button.isEnabled = enabled;

        // Each state sprite is spriteBase plus the name plus a state suffix; for example, the
        // Focused sprite is spriteBase + name + "Focused".
        string str = spriteBase + name;
        button.normalFgSprite = str;
        button.focusedFgSprite = str + "Focused";
        button.hoveredFgSprite = str + "Hovered";
        button.pressedFgSprite = str + "Pressed";
        button.disabledFgSprite = str + "Disabled";
        button.tooltip = Locale.Get(localeID, name);
        button.group = component;

        m_ObjectIndex++;

        return button;
    }

    protected virtual void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (!visible)
        {
            // The info mode and selection are cleared on hide only when the policies panel is
            // absent or hidden.
            if (ToolsModifierControl.policiesPanel == null || !ToolsModifierControl.policiesPanel.isVisible)
            {
                if (Singleton<InfoManager>.exists)
                {
                    Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
                }
                selectedIndex = -1;
            }
        }
    }

    protected virtual void OnClick(UIComponent comp, UIMouseEventParameter p)
    {
        UIButton uIButton = p.source as UIButton;
        if (uIButton != null && uIButton.parent == m_ChildContainer)
        {
            // Clicking the button that is already selected becomes -1, which deselects it.
            int num = uIButton.zOrder;
            if (num == selectedIndex)
            {
                num = -1;
                uIButton.Unfocus();
            }
            // OnButtonClicked runs before SelectByIndex stores the new index, so an override still
            // sees the previous selectedIndex.
            OnButtonClicked(num);
            SelectByIndex(num, true);
        }
    }

    protected virtual void OnButtonClicked(int index)
    {
    }

    void Update()
    {
        ShowSelectedIndex();
    }

    void Awake()
    {
        RefreshPanel();
    }
}
