/*
 * Builds one probability slider per disaster setting when a level loads and writes slider edits
 * back into DisasterManager's settings array. Each setting's random probability is scaled so the
 * largest becomes at most 100. The scaled values are kept in m_Defaults for Reset, and
 * OnProbabilityChanged divides by the same factor before storing. Each slider panel carries its
 * disaster name in stringUserData, which locale refresh, reset and write-back use to find their
 * entry. Show and Hide slide the whole panel vertically with a shared animation key.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

public class DisasterPropertiesPanel : UICustomControl
{
  public float m_SafeMargin = 20.0f;
  public float m_ShowHideTime = 0.3f;
  public EasingType m_ShowEasingType = EasingType.BackOut;
  public EasingType m_HideEasingType = EasingType.BackOut;
  
  private ValueStorage m_Defaults;
  private UIButton m_ResetButton;

  private UIComponent m_DisasterProbTemplate;
  private static readonly string kDisasterProbTemplateName = "DisasterProbTemplate";

  private List<DisasterProbabilityPanel> m_DisasterProbabilityPanels;

  /// <summary>
  /// Scale factor chosen at level load; 1 until then. OnProbabilityChanged divides by it, so it
  /// must match the factor used to fill the sliders.
  /// </summary>
  private float m_ConversionBase = 1f;

  void OnEnable()
  {
    m_Defaults = new ValueStorage();

    LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
    LocaleManager.eventLocaleChanged += OnLocaleChanged;
  }


  void OnDisable()
  {
    LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
    LocaleManager.eventLocaleChanged -= OnLocaleChanged;
  }


  void OnLocaleChanged()
  {
    // stringUserData holds the disaster name set at load, so each title is looked up again for the
    // new locale.
    foreach(var item in m_DisasterProbabilityPanels)
    {
      item.label = Locale.Get("DISASTER_TITLE", item.component.stringUserData);
    }
  }

  void OnLevelLoaded(SimulationManager.UpdateMode mode)
  {
    m_Defaults = new ValueStorage();

    var panel = this.component.Find<UIPanel>("ProbPanels");

    // The loop ends only once RemoveInstance has taken the last child out of the panel, since it
    // always reads the current last child.
    while (panel.childCount > 0)
    {
      var value = panel.components[panel.childCount - 1];
      UITemplateManager.RemoveInstance(kDisasterProbTemplateName, value);
    }

    m_DisasterProbabilityPanels = new List<DisasterProbabilityPanel>();

    m_ResetButton = this.Find<UIButton>("Reset");
    m_ResetButton.eventClick += this.Reset;

    float value2 = CalculateConversionBase(DisasterManager.instance.m_properties.m_disasterSettings);
    m_ConversionBase = value2;

    foreach(var item in DisasterManager.instance.m_properties.m_disasterSettings)
    {
      // The cast truncates. For example, with a largest probability of 400 the factor is 0.25, so
      // 150 becomes 37 rather than 37.5.
      int v = (int)(item.m_randomProbability * value2);

      m_Defaults.Store(item.m_disasterName, v);

      var item2 = UITemplateManager.Get<DisasterProbabilityPanel>(kDisasterProbTemplateName);

      panel.AttachUIComponent(item2.gameObject);

      item2.label = Locale.Get("DISASTER_TITLE", item.m_disasterName);
      item2.component.stringUserData = item.m_disasterName;
      item2.probability = v;
      item2.EventProbabilityChanged += OnProbabilityChanged;

      item2.component.Show();

      m_DisasterProbabilityPanels.Add(item2);
    }
  }

  /// <summary>
  /// Returns 100 / max when the largest probability is above 100, so that setting maps to exactly
  /// 100. Otherwise it returns 1 and leaves values unchanged; an empty array also gives 1.
  /// </summary>
  static float CalculateConversionBase(DisasterProperties.DisasterSettings[] settings)
  {
    int num = 0;
    foreach (DisasterProperties.DisasterSettings disasterSetting in settings)
    {
      if (disasterSetting.m_randomProbability > num)
        num = disasterSetting.m_randomProbability;
    }
    if (num > 100)
      return 100f / (float) num;
    return 1f;
  }

  public void ResetAll()
  {
    this.Reset(null, null);
  }

  public void Hide()
  {
    if (this.component.isVisible)
    {
      // from is the parent's y plus its height. The slide runs from from minus this panel's height
      // to from plus m_SafeMargin, and the component is hidden only when the animation completes.
      float from = this.component.parent.relativePosition.y + this.component.parent.size.y;
      ValueAnimator.Animate(this.GetType().ToString(), (Action<float>) (val =>
      {
        Vector3 relativePosition = this.component.relativePosition;
        relativePosition.y = val;
        this.component.relativePosition = relativePosition;
      }), new AnimatedFloat(from - this.component.size.y, from + this.m_SafeMargin, this.m_ShowHideTime, this.m_HideEasingType), (Action) (() => this.component.Hide()));
    }
  }

  public void Show()
  {
    // The inner list's y is set back to 50 on every call, even when the panel is already visible
    // and no animation runs.
    Vector3 v = this.component.Find<UIPanel>("ProbPanels").relativePosition;
    this.component.Find<UIPanel>("ProbPanels").relativePosition = new Vector3(v.x, 50f, v.z);

    if (this.component.isVisible)
      return;
    float from = this.component.parent.relativePosition.y + this.component.parent.size.y;
    // The component is shown before the slide so it stays visible while moving up from below, the
    // reverse of Hide's path.
    this.component.Show();
    ValueAnimator.Animate(this.GetType().ToString(), (Action<float>) (val =>
    {
      Vector3 relativePosition = this.component.relativePosition;
      relativePosition.y = val;
      this.component.relativePosition = relativePosition;
    }), new AnimatedFloat(from + this.m_SafeMargin, from - this.component.size.y, this.m_ShowHideTime, this.m_ShowEasingType));
  }

  private void Reset(UIComponent component, UIMouseEventParameter eventParam)
  {
    foreach(var item in m_DisasterProbabilityPanels)
    {
      // Each slider gets back the scaled value stored under its disaster name at load.
      item.probability = m_Defaults.Get<int>(item.component.stringUserData);
    }
  }

  void OnProbabilityChanged(DisasterProbabilityPanel source)
  {
    // Writes the slider value with the load-time scale undone, and replaces the whole
    // settings entry.
    var item = new DisasterProperties.DisasterSettings();
    item.m_disasterName = source.component.stringUserData;
    // Truncation at load is not undone. For example, with a factor of 0.25, a slider at 37 stores
    // 148, not the original 150.
    item.m_randomProbability = Mathf.RoundToInt(source.probability / m_ConversionBase);
    int index = NameToIndex(item.m_disasterName);
    DisasterManager.instance.m_properties.m_disasterSettings[index] = item;
  }

  /// <summary>
  /// Linear search by exact name; returns -1 when no entry matches.
  /// </summary>
  int NameToIndex(string name)
  {
    var disasterSettings = DisasterManager.instance.m_properties.m_disasterSettings;
    int num = disasterSettings.Length;
    for (int index = 0; index < num; ++index)
    {
      if (disasterSettings[index].m_disasterName == name)
        return index;
    }
    return -1;
  }
}
