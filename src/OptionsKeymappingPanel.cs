/*
 * Builds the key-binding options page: one scrollable list per category, filled by reflection over
 * the public static fields of Settings that carry RebindableKeyAttribute, with a dropdown that
 * selects the matching tab. Each row's "Binding" button keeps its SavedInputKey in objectUserData
 * and its category in stringUserData. A click on a button starts editing by storing that key in
 * m_EditingBinding and making the button modal. The next non-modifier key, or a mouse button other
 * than left or right, ends the edit. If that input is already used elsewhere, a ConfirmPanel asks
 * before the other bindings are cleared. Locale changes relabel every row and the dropdown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public class OptionsKeymappingPanel : UICustomControl
{
    /// <summary>
    /// Name of the UI template that CreateBindableInputs instantiates once per row.
    /// </summary>
    static readonly string kKeyBindingTemplate = "KeyBindingTemplate";

    /// <summary>
    /// Binding being edited. It is non-null from the click that starts editing until the input or
    /// the confirmation callback that ends it, and both input handlers use it to tell "idle" from
    /// "waiting for input".
    /// </summary>
    SavedInputKey m_EditingBinding;

    /// <summary>
    /// Category of the row being edited, passed to IsAlreadyBound to limit the clash search; reset
    /// to empty whenever editing ends.
    /// </summary>
    string m_EditingBindingCategory;

    /// <summary>
    /// One container per category, each holding rows built by CreateBindableInputs and refreshed by
    /// RefreshBindableInputs and RefreshKeyMapping.
    /// </summary>
    UIScrollablePanel m_SharedInputContainer;

    UIScrollablePanel m_GameInputContainer;

    UIScrollablePanel m_MapEditorInputContainer;

    UIScrollablePanel m_DecorationInputContainer;

    UIScrollablePanel m_ThemeEditorInputContainer;

    UIScrollablePanel m_ScenarioEditorInputContainer;

    UIDropDown m_DropDown;

    UITabContainer m_TabContainer;

    void Awake()
    {
        m_TabContainer = Find<UITabContainer>("KeyMappingContainer");
        m_DropDown = Find<UIDropDown>("DropDown");
        m_DropDown.eventSelectedIndexChanged += OnDropDownIndexChanged;
        m_SharedInputContainer = Find<UIScrollablePanel>("SharedInputContainer");
        m_GameInputContainer = Find<UIScrollablePanel>("GameInputContainer");
        m_MapEditorInputContainer = Find<UIScrollablePanel>("MapEditorInputContainer");
        m_DecorationInputContainer = Find<UIScrollablePanel>("DecorationInputContainer");
        m_ThemeEditorInputContainer = Find<UIScrollablePanel>("ThemeEditorInputContainer");
        m_ScenarioEditorInputContainer = Find<UIScrollablePanel>("ScenarioEditorInputContainer");
        // The shared list takes fields whose attribute category equals the empty string exactly,
        // so a field with a null category matches none of these six calls.
        CreateBindableInputs(m_SharedInputContainer, string.Empty);
        CreateBindableInputs(m_GameInputContainer, "Game");
        CreateBindableInputs(m_MapEditorInputContainer, "MapEditor");
        CreateBindableInputs(m_DecorationInputContainer, "Decoration");
        CreateBindableInputs(m_ThemeEditorInputContainer, "ThemeEditor");
        CreateBindableInputs(m_ScenarioEditorInputContainer, "ScenarioEditor");
    }

    /// <summary>
    /// Fills the dropdown in the same order as the containers, which must match the tab order of
    /// KeyMappingContainer because the selected index is passed straight through.
    /// </summary>
    void Start()
    {
        RefreshDropdown();
    }

    void RefreshDropdown()
    {
        string[] items = new[] {
            Locale.Get("OPTIONS_KM_SHARED"),
            Locale.Get("OPTIONS_KM_GAME"),
            Locale.Get("OPTIONS_KM_MAPEDITOR"),
            Locale.Get("OPTIONS_KM_DECORATION"),
            Locale.Get("OPTIONS_KM_THEMEEDITOR"),
            Locale.Get("OPTIONS_KM_SCENARIOEDITOR") 
        };
        m_DropDown.items = items;
    }

    void OnDropDownIndexChanged(UIComponent component, int index)
    {
        // Index 0 is the shared tab, 1 the game tab, and so on, following the item order in
        // RefreshDropdown.
        m_TabContainer.selectedIndex = index;
    }

    void OnEnable()
    {
        LocaleManager.eventLocaleChanged += OnLocaleChanged;
        // Runs at once on enable so the labels match the current locale and any values changed
        // while the panel was hidden.
        OnLocaleChanged();
    }

    void OnDisable()
    {
        LocaleManager.eventLocaleChanged -= OnLocaleChanged;
    }

    void OnLocaleChanged()
    {
        RefreshBindableInputs(m_SharedInputContainer);
        RefreshBindableInputs(m_GameInputContainer);
        RefreshBindableInputs(m_MapEditorInputContainer);
        RefreshBindableInputs(m_DecorationInputContainer);
        RefreshBindableInputs(m_ThemeEditorInputContainer);
        RefreshBindableInputs(m_ScenarioEditorInputContainer);
        RefreshDropdown();
    }

    /// <summary>
    /// OnBindingKeyDown ignores these keys, so they are never bound alone and can be held to add
    /// the control, shift and alt flags to the next key.
    /// </summary>
    bool IsModifierKey(KeyCode code)
    {
        return code == KeyCode.LeftControl || code == KeyCode.RightControl || code == KeyCode.LeftShift || code == KeyCode.RightShift || code == KeyCode.LeftAlt || code == KeyCode.RightAlt;
    }

    bool IsControlDown()
    {
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    bool IsShiftDown()
    {
        return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    }

    bool IsAltDown()
    {
        return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    }

    /// <summary>
    /// Left and right clicks are never turned into a binding; while editing they are ignored, and
    /// the button keeps waiting.
    /// </summary>
    bool IsUnbindableMouseButton(UIMouseButton code)
    {
        return code == UIMouseButton.Left || code == UIMouseButton.Right;
    }

    /// <summary>
    /// Collects the other rebindable keys whose current value equals inputKey. With a non-empty
    /// category, only fields of that category or of the shared (empty) category are checked; for
    /// example, editing a "Game" key compares against Game and shared keys only, while editing a
    /// shared key compares against all of them. Empty input returns false with an empty list, so
    /// clearing a binding never asks for confirmation.
    /// </summary>
    bool IsAlreadyBound(SavedInputKey target, InputKey inputKey, string category, out List<SavedInputKey> currentAssigned)
    {
        currentAssigned = new List<SavedInputKey>();
        if (inputKey == SavedInputKey.Empty)
            return false;
        FieldInfo[] fields = typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.Public);
        for (int i = 0; i < fields.Length; i++)
        {
            RebindableKeyAttribute[] attrs = fields[i].GetCustomAttributes(typeof(RebindableKeyAttribute), false) as RebindableKeyAttribute[];
            if (attrs.Length > 0)
            {
                if (!System.String.IsNullOrEmpty(category))
                {
                    if (category != attrs[0].category && !string.IsNullOrEmpty(attrs[0].category)) continue;
                }
                // The field value is the settings entry name; a SavedInputKey is built from it to
                // read the stored value.
                string entry01 = fields[i].GetValue(null) as string;
                var other = new SavedInputKey(entry01, Settings.gameSettingsFile, GetDefaultEntry(entry01), true);
                if (target == other)
                    continue;
                if (inputKey == other.value)
                    currentAssigned.Add(other);
            }
        }
        return currentAssigned.Count > 0;
    }

    /// <summary>
    /// Maps UI mouse buttons to Unity's Mouse0 to Mouse6; any other value gives KeyCode.None.
    /// </summary>
    KeyCode ButtonToKeycode(UIMouseButton button)
    {
        if (button == UIMouseButton.Left)
            return KeyCode.Mouse0;
        if (button == UIMouseButton.Right)
            return KeyCode.Mouse1;
        if (button == UIMouseButton.Middle)
            return KeyCode.Mouse2;
        if (button == UIMouseButton.Special0)
            return KeyCode.Mouse3;
        if (button == UIMouseButton.Special1)
            return KeyCode.Mouse4;
        if (button == UIMouseButton.Special2)
            return KeyCode.Mouse5;
        if (button == UIMouseButton.Special3)
            return KeyCode.Mouse6;
        return KeyCode.None;
    }

    /// <summary>
    /// Ends an edit from the keyboard. Escape re-encodes the current value, so the binding stays
    /// the same; Backspace gives Empty, which unbinds it. Any other key is encoded with the
    /// modifier flags from the event, so Ctrl+Shift+B stores B with the control and shift flags
    /// set.
    /// </summary>
    void OnBindingKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (m_EditingBinding != null && !IsModifierKey(p.keycode))
        {
            List<SavedInputKey> current;
            p.Use();
            // Releases the modal pushed in OnBindingMouseDown, before any confirm panel is shown.
            UIView.PopModal();
            KeyCode code = p.keycode;
            InputKey inputKey = (p.keycode != KeyCode.Escape) ? SavedInputKey.Encode(code, p.control, p.shift, p.alt) : m_EditingBinding.value;
            if (p.keycode == KeyCode.Backspace)
                inputKey = SavedInputKey.Empty;
            if (!IsAlreadyBound(m_EditingBinding, inputKey, m_EditingBindingCategory, out current))
            {
                m_EditingBinding.value = inputKey;
                UITextComponent target = p.source as UITextComponent;
                target.text = m_EditingBinding.ToLocalizedString("KEYNAME");
                m_EditingBinding = null;
                m_EditingBindingCategory = string.Empty;
            }
            else
            {
                // The list has at least one entry here, because IsAlreadyBound returned true. A
                // single clash is named by its localized key name; two or more use a generic
                // message.
                string message = (current.Count <= 1) ? Locale.Get("KEYMAPPING", current[0].name) : Locale.Get("KEYMAPPING_MULTIPLE");
                string body = StringUtils.SafeFormat(Locale.Get("CONFIRM_REBINDKEY", "Message"), new object[]
                {
                    SavedInputKey.ToLocalizedString("KEYNAME", (int)inputKey),
                    message
                });
                // The callback runs later, so m_EditingBinding and the category stay set until it
                // fires. A result of 1 assigns the key, clears every clashing binding and relabels
                // all lists; any other result leaves the value unchanged. In both cases the button
                // label is restored and editing ends.
                ConfirmPanel.ShowModal(Locale.Get("CONFIRM_REBINDKEY", "Title"), body, delegate (UIComponent c, int ret)
                {
                    if (ret == 1)
                    {
                        m_EditingBinding.value = inputKey;
                        for (int i = 0; i < current.Count; i++)
                            current[i].value = SavedInputKey.Empty;
                        // RefreshKeyMapping skips the row still held in m_EditingBinding, and that
                        // row is relabelled just below.
                        RefreshKeyMapping();
                    }
                    UITextComponent target = p.source as UITextComponent;
                    target.text = m_EditingBinding.ToLocalizedString("KEYNAME");
                    m_EditingBinding = null;
                    m_EditingBindingCategory = string.Empty;
                });
            }
        }
    }

    /// <summary>
    /// When idle, a click starts editing. It widens buttonsMask so that every mouse button reaches
    /// this handler, shows the prompt, and focuses the button so it receives key events. While
    /// editing, a click with a bindable button becomes the binding. Modifiers are read from Input
    /// here, because the mouse event parameter used here does not carry them.
    /// </summary>
    void OnBindingMouseDown(UIComponent comp, UIMouseEventParameter p)
    {
        if (m_EditingBinding == null)
        {
            p.Use();
            m_EditingBinding = (p.source.objectUserData as SavedInputKey);
            m_EditingBindingCategory = p.source.stringUserData;
            UIButton uIButton = p.source as UIButton;
            uIButton.buttonsMask = (UIMouseButton.Left | UIMouseButton.Right | UIMouseButton.Middle | UIMouseButton.Special0 | UIMouseButton.Special1 | UIMouseButton.Special2 | UIMouseButton.Special3);
            uIButton.text = Locale.Get("KEYMAPPING_PRESSANYKEY");
            p.source.Focus();
            UIView.PushModal(p.source);
        }
        else if (!IsUnbindableMouseButton(p.buttons))
        {
            List<SavedInputKey> current;
            p.Use();
            UIView.PopModal();
            InputKey inputKey = SavedInputKey.Encode(ButtonToKeycode(p.buttons), IsControlDown(), IsShiftDown(), IsAltDown());
            if (!IsAlreadyBound(m_EditingBinding, inputKey, m_EditingBindingCategory, out current))
            {
                m_EditingBinding.value = inputKey;
                UIButton uIButton = p.source as UIButton;
                uIButton.text = m_EditingBinding.ToLocalizedString("KEYNAME");
                // Restores the left-only mask, so only a left click can start the next edit.
                uIButton.buttonsMask = UIMouseButton.Left;
                m_EditingBinding = null;
                m_EditingBindingCategory = string.Empty;
            }
            else
            {
                string message = (current.Count <= 1) ? Locale.Get("KEYMAPPING", current[0].name) : Locale.Get("KEYMAPPING_MULTIPLE");
                string body = StringUtils.SafeFormat(Locale.Get("CONFIRM_REBINDKEY", "Message"), new object[]
                {
                    SavedInputKey.ToLocalizedString("KEYNAME", (int)inputKey),
                    message
                });
                ConfirmPanel.ShowModal(Locale.Get("CONFIRM_REBINDKEY", "Title"), body, delegate (UIComponent c, int ret)
                {
                    if (ret == 1)
                    {
                        m_EditingBinding.value = inputKey;
                        for (int i = 0; i < current.Count; i++)
                            current[i].value = SavedInputKey.Empty;
                        RefreshKeyMapping();
                    }
                    UIButton uIButton = p.source as UIButton;
                    uIButton.text = m_EditingBinding.ToLocalizedString("KEYNAME");
                    uIButton.buttonsMask = UIMouseButton.Left;
                    m_EditingBinding = null;
                    m_EditingBindingCategory = string.Empty;
                });
            }
        }
    }

    /// <summary>
    /// Adds a row for each Settings field whose attribute category equals category and whose
    /// attribute appID names an owned DLC. The counter counts only added rows; even-numbered rows
    /// lose the background sprite, which gives alternating stripes.
    /// </summary>
    void CreateBindableInputs(UIScrollablePanel panel, string category)
    {
        int num = 0;
        FieldInfo[] fields = typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.Public);
        for (int i = 0; i < fields.Length; i++)
        {
            RebindableKeyAttribute[] attrs = fields[i].GetCustomAttributes(typeof(RebindableKeyAttribute), false) as RebindableKeyAttribute[];
            if (attrs.Length > 0 && category == attrs[0].category && SteamHelper.IsDLCOwned((SteamHelper.DLC)attrs[0].appID))
            {
                num++;
                UIPanel uIPanel = panel.AttachUIComponent(UITemplateManager.GetAsGameObject(kKeyBindingTemplate)) as UIPanel;
                if (num % 2 == 0)
                {
                    uIPanel.backgroundSprite = string.Empty;
                }
                UILabel uILabel = uIPanel.Find<UILabel>("Name");
                UIButton uIButton = uIPanel.Find<UIButton>("Binding");
                uIButton.eventKeyDown += OnBindingKeyDown;
                uIButton.eventMouseDown += OnBindingMouseDown;
                string text = fields[i].GetValue(null) as string;
                // The entry name is kept on the label so RefreshBindableInputs can look up its
                // text again after a locale change.
                uILabel.stringUserData = text;
                uILabel.text = GetKeymappingLocaleID(text);
                SavedInputKey savedInputKey = new SavedInputKey(text, Settings.gameSettingsFile, GetDefaultEntry(text), true);
                uIButton.text = savedInputKey.ToLocalizedString("KEYNAME");
                uIButton.objectUserData = savedInputKey;
                uIButton.stringUserData = category;
            }
        }
    }

    /// <summary>
    /// Relabels the rows after a locale change; the null checks skip children that lack a "Binding"
    /// control, a "Name" label or an attached key.
    /// </summary>
    void RefreshBindableInputs(UIScrollablePanel panel)
    {
        foreach (UIComponent current in panel.components)
        {
            UITextComponent uITextComponent = current.Find<UITextComponent>("Binding");
            if (uITextComponent != null)
            {
                SavedInputKey savedInputKey = uITextComponent.objectUserData as SavedInputKey;
                if (savedInputKey != null)
                {
                    uITextComponent.text = savedInputKey.ToLocalizedString("KEYNAME");
                }
            }
            UILabel uILabel = current.Find<UILabel>("Name");
            if (uILabel != null)
            {
                uILabel.text = GetKeymappingLocaleID(uILabel.stringUserData);
            }
        }
    }

    /// <summary>
    /// When the Parks DLC is owned, the districts shortcut uses a different locale key; the saved
    /// entry name itself is unchanged.
    /// </summary>
    string GetKeymappingLocaleID(string key)
    {
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC) && key == "inGameShortcutDistricts")
        {
            key = "inGameShortcutDistrictsAndAreas";
        }
        return Locale.Get("KEYMAPPING", key);
    }

    /// <summary>
    /// Reads the public static field of DefaultSettings with the same name; if that field is
    /// missing or does not hold an InputKey, the default is 0.
    /// </summary>
    internal InputKey GetDefaultEntry(string entryName)
    {
        FieldInfo field = typeof(DefaultSettings).GetField(entryName, BindingFlags.Static | BindingFlags.Public);
        if (field != null)
        {
            object value = field.GetValue(null);
            if (value is InputKey)
            {
                return (InputKey)value;
            }
            else return (InputKey)0;
        }
        else return (InputKey)0;
    }

    internal void RefreshKeyMapping()
    {
        RefreshKeyMapping(m_SharedInputContainer);
        RefreshKeyMapping(m_GameInputContainer);
        RefreshKeyMapping(m_MapEditorInputContainer);
        RefreshKeyMapping(m_DecorationInputContainer);
        RefreshKeyMapping(m_ThemeEditorInputContainer);
        RefreshKeyMapping(m_ScenarioEditorInputContainer);
    }

    /// <summary>
    /// Unlike RefreshBindableInputs, this does no null checks, so every child must have a "Binding"
    /// text component holding a SavedInputKey. The row being edited is skipped so its prompt text
    /// stays in place.
    /// </summary>
    void RefreshKeyMapping(UIScrollablePanel panel)
    {
        for (int i = 0; i < panel.childCount; i++)
        {
            UITextComponent uITextComponent = panel.components[i].Find<UITextComponent>("Binding");
            SavedInputKey savedInputKey = uITextComponent.objectUserData as SavedInputKey;
            if (!(m_EditingBinding == savedInputKey))
            {
                uITextComponent.text = savedInputKey.ToLocalizedString("KEYNAME");
            }
        }
    }
}
