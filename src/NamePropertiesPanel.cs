/*
 * Edits the game's locale override for generated names, with one ThemeEditorNameListPanel per key
 * in kSupportedLocaleIDs. When a level loads, it snapshots the current override, builds the
 * panels, and then ResetAll restores the snapshot and fills each panel from it. Submitted lists
 * are cleaned and written into the override, followed by Refresh. Refresh mirrors the male last
 * names into the female key unless separate last names are checked, and always copies each
 * industry list into its extractor key. Last names are stored with a placeholder pattern that is
 * added on write and stripped for display.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

public class NamePropertiesPanel : UICustomControl
{
  /// <summary>
  /// FindPanelByKey compares these with each panel's localeKey. They also appear in
  /// kSupportedLocaleIDs, which is how a panel exists for them.
  /// </summary>
  private static readonly Locale.Key kFemaleLastNameKey = new Locale.Key { m_Identifier = "NAME_FEMALE_LAST" };
  private static readonly Locale.Key kMaleLastNameKey   = new Locale.Key { m_Identifier = "NAME_MALE_LAST"   };

  private static readonly Locale.Key kForestIndustryKey   = new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.SubService.IndustrialForestry.ToString() };
  private static readonly Locale.Key kFarmingIndustryKey  = new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.SubService.IndustrialFarming.ToString() };
  private static readonly Locale.Key kOilIndustryKey      = new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.SubService.IndustrialOil.ToString()      };
  private static readonly Locale.Key kOreIndustryKey      = new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.SubService.IndustrialOre.ToString()      };

  /// <summary>
  /// No panel is built for these extractor keys; Refresh only writes them, copying the matching
  /// industry list.
  /// </summary>
  private static readonly Locale.Key kForestIndustryExtractorKey  = new Locale.Key { m_Identifier = "EXTRACTOR_NAME", m_Key = ItemClass.SubService.IndustrialForestry.ToString() };
  private static readonly Locale.Key kFarmingIndustryExtractorKey = new Locale.Key { m_Identifier = "EXTRACTOR_NAME", m_Key = ItemClass.SubService.IndustrialFarming.ToString() };
  private static readonly Locale.Key kOilIndustryExtractorKey     = new Locale.Key { m_Identifier = "EXTRACTOR_NAME", m_Key = ItemClass.SubService.IndustrialOil.ToString()      };
  private static readonly Locale.Key kOreIndustryExtractorKey     = new Locale.Key { m_Identifier = "EXTRACTOR_NAME", m_Key = ItemClass.SubService.IndustrialOre.ToString()      };

  /// <summary>
  /// AddFormatting fills {0} with the name and {1} with the literal "{0}", so "Smith" is stored as
  /// "{0} Smith".
  /// </summary>
  private static readonly string kLastNamePattern = "{1} {0}";
  /// <summary>
  /// One panel is created per entry, in this order. OnLocaleChanged also expects a panel for every
  /// entry.
  /// </summary>
  public static readonly Locale.Key[] kSupportedLocaleIDs = new Locale.Key[]
  {
    new Locale.Key { m_Identifier = "NAME_MALE_FIRST"    },
    new Locale.Key { m_Identifier = "NAME_FEMALE_FIRST"  },
    new Locale.Key { m_Identifier = "NAME_MALE_LAST"     },
    new Locale.Key { m_Identifier = "NAME_FEMALE_LAST"   },
    new Locale.Key { m_Identifier = "DISTRICT_NAME"      },
    new Locale.Key { m_Identifier = "RESIDENCE_NAME"     },
    new Locale.Key { m_Identifier = "COMMERCIAL_LOW_NAME", m_Key = ItemClass.Level.Level1.ToString() }, 
    new Locale.Key { m_Identifier = "COMMERCIAL_LOW_NAME", m_Key = ItemClass.Level.Level2.ToString() },
    new Locale.Key { m_Identifier = "COMMERCIAL_LOW_NAME", m_Key = ItemClass.Level.Level3.ToString() },
    new Locale.Key { m_Identifier = "COMMERCIAL_HIGH_NAME", m_Key = ItemClass.Level.Level1.ToString() },
    new Locale.Key { m_Identifier = "COMMERCIAL_HIGH_NAME", m_Key = ItemClass.Level.Level2.ToString() },
    new Locale.Key { m_Identifier = "COMMERCIAL_HIGH_NAME", m_Key = ItemClass.Level.Level3.ToString() },
    new Locale.Key { m_Identifier = "OFFICE_NAME", m_Key = ItemClass.Level.Level1.ToString() },
    new Locale.Key { m_Identifier = "OFFICE_NAME", m_Key = ItemClass.Level.Level2.ToString() },
    new Locale.Key { m_Identifier = "OFFICE_NAME", m_Key = ItemClass.Level.Level3.ToString() },
    new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.Level.Level1.ToString() },
    new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.Level.Level2.ToString() },
    new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.Level.Level3.ToString() },
    new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.SubService.IndustrialForestry.ToString() },
    new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.SubService.IndustrialFarming.ToString() },
    new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.SubService.IndustrialOil.ToString()      },
    new Locale.Key { m_Identifier = "INDUSTRIAL_NAME", m_Key = ItemClass.SubService.IndustrialOre.ToString()      },
  };

  /// <summary>
  /// Key under which the override snapshot taken at level load is stored.
  /// </summary>
  private static readonly string kDefaultsLocale = "Locale";
  #region UI Elements

  [SerializeField] private ThemeEditorNameListPanel m_NameListPanelTemplate = null;
  [SerializeField] private UICheckBox          m_OverrideBuiltinCheckBox  = null;
  [SerializeField] private UICheckBox          m_SeparateLastNamesCheckBox  = null;
  [SerializeField] private UIScrollablePanel   m_NameListPanelContainer   = null;
  [SerializeField] private UIButton            m_ResetButton              = null;

  #endregion
  #region Behaviour Properties

  private List<ThemeEditorNameListPanel> m_NameListPanels = new List<ThemeEditorNameListPanel>();
  private ValueStorage m_Defaults;

  #endregion
  #region Animation Properties

  [SerializeField] private float m_SafeMargin = 20.0f;
  [SerializeField] private float m_ShowHideTime = 0.3f;
  [SerializeField] private EasingType m_ShowEasingType = EasingType.BackOut;
  [SerializeField] private EasingType m_HideEasingType = EasingType.BackOut;

  #endregion

  private void OnEnable()
  {
    LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
    LocaleManager.eventLocaleChanged += OnLocaleChanged;
    m_SeparateLastNamesCheckBox.eventCheckChanged += OnSeparateLastNamesCheck;
    m_OverrideBuiltinCheckBox.eventCheckChanged += OnOverrideBuiltinCheck;
    m_ResetButton.eventClick += OnResetButton;
  }

  private void OnDisable()
  {
    LocaleManager.eventLocaleChanged -= OnLocaleChanged;
    LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
  }

  private void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
  {
    // Order matters: ResetAll reads the snapshot StoreDefaults makes, and fills the panels
    // Initialize creates.
    StoreDefaults();
    Initialize();
    ResetAll();
  }

  private void OnLocaleChanged()
  {
    foreach(var id in kSupportedLocaleIDs)
      FindPanelByKey(id).title = Locale.Get("THEME_NAME_PROPERTIES", FormatLocalizedLabelKey(id));

    // Refresh runs after the titles because it sets the male last-name title again, depending on
    // the separate-names box.
    Refresh();
  }

  private void Initialize()
  {
    foreach(var id in kSupportedLocaleIDs)
    {
      var panel = UITemplateManager.Get<ThemeEditorNameListPanel>(m_NameListPanelTemplate.name);

      panel.localeKey = id;
      panel.title = Locale.Get("THEME_NAME_PROPERTIES", FormatLocalizedLabelKey(id));
      panel.Reset(null);
      panel.eventNamesChanged += OnNameListSubmitted;

      m_NameListPanelContainer.AttachUIComponent(panel.gameObject);

      m_NameListPanels.Add(panel);
    }
  }

  private void Refresh()
  {
    bool separateLastNames = m_SeparateLastNamesCheckBox.isChecked;

    var female = FindPanelByKey(kFemaleLastNameKey);
    var male   = FindPanelByKey(kMaleLastNameKey);
    // The female list is only visible, and only used as its own source, when separate last names
    // are on.
    female.component.isVisible = separateLastNames;

    if(separateLastNames)
    {
      SetLocale(kFemaleLastNameKey, female.GetNames());
      male.title = Locale.Get("THEME_NAME_PROPERTIES", "NAME_MALE_LAST");
    }
    else
    {
      // Without separate last names, the male list is written under the female key too, so both
      // genders share one surname list.
      SetLocale(kFemaleLastNameKey, male.GetNames());
      male.title = Locale.Get("THEME_NAME_PROPERTIES", "NAME_LAST");
    }

    // Extractor keys are rewritten from the matching industry panel on every refresh, so they
    // always follow those lists.
    SetLocale(kForestIndustryExtractorKey,    FindPanelByKey(kForestIndustryKey).GetNames()   );
    SetLocale(kFarmingIndustryExtractorKey,   FindPanelByKey(kFarmingIndustryKey).GetNames()  );
    SetLocale(kOilIndustryExtractorKey,       FindPanelByKey(kOilIndustryKey).GetNames()      );
    SetLocale(kOreIndustryExtractorKey,       FindPanelByKey(kOreIndustryKey).GetNames()      );
  }

  private void OnOverrideBuiltinCheck(UIComponent comp, bool value)
  {
    // Checked means the custom lists replace the built-in ones, so appending is the inverse of the
    // box.
    Locale.LocaleOverride.appendOverride = !value;
  }

  private void OnSeparateLastNamesCheck(UIComponent comp, bool value)
  {
    Refresh();
  }

  private void OnResetButton(UIComponent comp, UIMouseEventParameter e)
  {
    ResetAll();
  }

  private void StoreDefaults()
  {
    m_Defaults = new ValueStorage();
    // The snapshot is a new Locale built from the override as it stands when the level loads.
    m_Defaults.Store(kDefaultsLocale, new Locale(Locale.LocaleOverride));
  }

  public void ResetAll()
  {
    // ResetAll builds yet another Locale from the snapshot, so the stored snapshot object itself
    // is not installed as the override.
    Locale.LocaleOverride = new Locale(m_Defaults.Get<Locale>(kDefaultsLocale));

    foreach(var kvp in m_NameListPanels)
    {
      var id = kvp.localeKey;
      var names = Locale.GetOverriddenLocalizedStrings(id.m_Identifier, id.m_Key);
      // Stored last names carry the "{0} " prefix; StripFormatting removes it before the panel
      // shows them.
      names = StripFormatting(names, id);

      kvp.Reset(names);
    }

    m_OverrideBuiltinCheckBox.isChecked = !Locale.LocaleOverride.appendOverride;

    // The box is derived from the stored data: checked when the male and female lists differ.
    m_SeparateLastNamesCheckBox.isChecked = HasSeparateLastNames();

    Refresh();
  }

  private string FormatLocalizedLabelKey(Locale.Key key)
  { return key.m_Identifier + (key.m_Key != null ? key.m_Key : string.Empty); }

  private void OnNameListSubmitted(ThemeEditorNameListPanel list)
  {
    SetLocale(list.localeKey, list.GetNames());
    // Refresh follows so the mirrored female and extractor keys pick up the submitted list.
    Refresh();
  }

  private void SetLocale(Locale.Key key, string[] text)
  {
    Locale.SetOverriddenLocalizedStrings(key.m_Identifier, key.m_Key, ParseLocalizedStrings(text, key));
  }

  private ThemeEditorNameListPanel FindPanelByKey(Locale.Key key)
  {
    foreach(var panel in m_NameListPanels)
      if(panel.localeKey == key) return panel;

    return null;
  }

  private string[] ParseLocalizedStrings(string[] text, Locale.Key key)
  {
    // Each entry has its braces removed and is trimmed. Blank entries are dropped, and last-name
    // entries get the pattern. The array is built before the pooled list is released by using.
    using(var list = PoolList<string>.Obtain())
    {
      foreach(var str in text)
      {
        var strTrimmed = TrimInput(str);
        if(!string.IsNullOrEmpty(strTrimmed))
        {
          strTrimmed = AddFormatting(strTrimmed, key);

          if(!string.IsNullOrEmpty(strTrimmed))
            list.Add(strTrimmed);
        }
      }

      return list.ToArray();
    }
  }

  private string AddFormatting( string localizedString, Locale.Key key )
  {
    if(key.m_Identifier == "NAME_MALE_LAST" || key.m_Identifier == "NAME_FEMALE_LAST")
      return kLastNamePattern.SafeFormat(localizedString, "{0}");

    return localizedString;
  }

  private string[] StripFormatting( string[] localizedStrings, Locale.Key key )
  {
    if(key.m_Identifier == "NAME_MALE_LAST" || key.m_Identifier == "NAME_FEMALE_LAST")
    {
      using(var list = PoolList<string>.Obtain())
      {
        foreach(var str in localizedStrings)
        {
          // Formatting with an empty argument turns "{0} Smith" into " Smith", and the trim leaves
          // "Smith". Entries that end up empty are dropped.
          var strTrimmed = str.SafeFormat(string.Empty).Trim();
          if(!string.IsNullOrEmpty(strTrimmed))
            list.Add(strTrimmed);
        }
        return list.ToArray();
      }
    }
    // Keys other than last names are stored without a pattern, so they are returned as they are.
    return localizedStrings;
  }

  public static string TrimInput(string localizedString)
  {
    // Removes every brace so entered text carries no format placeholders, e.g. " {Ann} " becomes
    // "Ann".
    return localizedString.Replace("{", string.Empty).Replace("}", string.Empty).Trim();
  }

  private static bool HasSeparateLastNames()
  {
    // These are the stored strings, still with the pattern, read with a null key to match the
    // last-name keys, which have none.
    var male = Locale.GetOverriddenLocalizedStrings(kMaleLastNameKey.m_Identifier, null);
    var female = Locale.GetOverriddenLocalizedStrings(kFemaleLastNameKey.m_Identifier, null);

    // Different lengths mean the lists differ; two empty lists count as shared. Otherwise the
    // first mismatch at the same index decides.
    if(male.Length != female.Length)
      return true;

    if(male.Length == 0 && female.Length == 0)
      return false;

    for(int i = 0; i < male.Length; i++)
      if(male[i] != female[i])
        return true;

    return false;
  }

  public void Hide()
  {
    if(component.isVisible)
    {
      // Same slide as the disaster panel: from the parent's y plus height minus this panel's
      // height down to m_SafeMargin beyond it, hiding only when the animation completes.
      float from = component.parent.relativePosition.y + component.parent.size.y;

      ValueAnimator.Animate(GetType().ToString(), val =>
      {
        var pos = component.relativePosition;
        pos.y = val;
        component.relativePosition = pos;
      }, new AnimatedFloat(from - component.size.y, from + m_SafeMargin, m_ShowHideTime, m_HideEasingType), () => component.Hide());
    }
  }

  public void Show()
  {
    if(!component.isVisible)
    {
      float from = component.parent.relativePosition.y + component.parent.size.y;

      // Shown before animating so the panel is visible while it slides up from below the parent's
      // edge.
      component.Show();
      ValueAnimator.Animate(GetType().ToString(), val =>
      {
        var pos = component.relativePosition;
        pos.y = val;
        component.relativePosition = pos;
      }, new AnimatedFloat(from + m_SafeMargin, from - component.size.y, m_ShowHideTime, m_ShowEasingType));
    }
  }
}
