/*
 * Drives the scenario settings panel: the starting money field, per-scenario switches for built-in
 * mods, and a snapshot button. Money is converted between whole units in the field and hundredths
 * in EconomyManager.StartMoney. A scenario made from a running game takes its starting money from
 * the last cash amount. Mod checkboxes read and write overrides in the simulation metadata's
 * m_modOverride dictionary while holding a lock on that metadata. Show and Hide slide the panel in
 * and out relative to its parent.
 */
using ColossalFramework;
using System.Collections.Generic;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;
using ICities;
using System.Threading;

public class ScenarioSettingsPanel : ToolsModifierControl
{
    private NumberField m_numberFieldMoney;

    private UITemplateList<UIComponent> m_modsList;

    public float m_SafeMargin = 20f;

    public float m_ShowHideTime = 0.3f;

    public EasingType m_ShowEasingType = EasingType.BackEaseOut;

    public EasingType m_HideEasingType = EasingType.BackEaseOut;

    private void OnEnable() {
        // Added here and removed in OnDisable: level loads may update the starting money, and
        // locale changes rebuild the mods list so its labels are relocalized.
        LoadingManager.instance.m_levelLoaded += this.OnLevelLoaded;
        LocaleManager.eventLocaleChanged += this.RefreshModsList;
    }

    private void OnDisable() {
        LoadingManager.instance.m_levelLoaded -= this.OnLevelLoaded;
        LocaleManager.eventLocaleChanged -= this.RefreshModsList;
    }

    private void Start() {
        this.m_numberFieldMoney = Find<UIPanel>("NumberFieldMoney").GetComponent<NumberField>();
        this.m_numberFieldMoney.eventValueChanged += this.OnPlayerMoneyValueChanged;

        UIPanel modsPanel = Find<UIPanel>("BuiltinModsPanel");
        m_modsList = new UITemplateList<UIComponent>(modsPanel, "BuiltinModTemplate");

        RefreshModsList();
    }

    private void RefreshModsList() {
        // Cleared first so a rebuild does not duplicate entries.
        m_modsList.Clear();
        foreach(PluginManager.PluginInfo info in Singleton<PluginManager>.instance.GetPluginsInfo()) {
            try {
                EntryData entryData = new EntryData(info);
                // Only built-in plugins get an entry; the display name comes from the plugin's
                // single IUserMod instance and stays empty when there are zero or several.
                if(entryData.pluginInfo.isBuiltin) {
                    string name = string.Empty;
                    IUserMod[] instances = entryData.pluginInfo.GetInstances<IUserMod>();
                    if(instances.Length == 1) {
                        name = instances[0].Name;
                    }
                    // This key is what IsModEnabled and SetModEnabled use in the override
                    // dictionary; it is stored on the checkbox so the shared handler can read it
                    // back.
                    string assetName = "Builtin/" + entryData.pluginInfo.name;
                    UIComponent entry = m_modsList.AddItem();
                    var cb = entry.Find<UICheckBox>("Checkbox");
                    cb.isChecked = IsModEnabled(assetName);
                    cb.objectUserData = assetName;
                    cb.eventCheckChanged += delegate (UIComponent comp, bool value)
                    {
                        string entryName = (string)(comp.objectUserData);
                        SetModEnabled(entryName, value);
                    };
                    var label = entry.Find<UILabel>("Label");
                    // The mod name is the key into the MOD_NAME and MOD_DESCRIPTION locale
                    // entries.
                    label.text = Locale.Get("MOD_NAME", name);
                    entry.tooltip = Locale.Get("MOD_DESCRIPTION", name);
                }
            } catch {
                // A failure while building one entry is logged and disables that plugin, and the
                // loop continues with the rest.
                Debug.LogError("Failed to create entry for mod " + info.name);
                info.isEnabled = false;
            }
        }
    }

    private void OnLevelLoaded(SimulationManager.UpdateMode updateMode) {
        if(updateMode == SimulationManager.UpdateMode.NewScenarioFromGame) {
            Singleton<EconomyManager>.instance.StartMoney = Singleton<EconomyManager>.instance.LastCashAmount;
        }
    }

    private void OnPlayerMoneyValueChanged(int newValue) {
        // Widened to long before scaling by 100 so large field values cannot overflow int; for
        // example 70000 becomes 7000000.
        var money = (long)newValue;
        money *= 100;
        Singleton<EconomyManager>.instance.StartMoney = money;
    }

    public void Show() {
        if(!this.component.isVisible) {
            // Reverse of the field's conversion: 7000000 displays as 70000, and any remainder
            // below 100 is dropped.
            long startMoney = Singleton<EconomyManager>.instance.StartMoney / 100;
            this.m_numberFieldMoney.value = (int)startMoney;

            float value = this.component.parent.relativePosition.y + this.component.parent.size.y;
            this.component.Show();
            ValueAnimator.Animate(this.GetType().ToString(), delegate (float val)
            {
                Vector3 relativePosition = this.component.relativePosition;
                relativePosition.y = val;
                this.component.relativePosition = relativePosition;
            }, new AnimatedFloat(value + this.m_SafeMargin, value - this.component.size.y, this.m_ShowHideTime, this.m_ShowEasingType));
        }
    }

    public void Hide() {
        if(this.component.isVisible) {
            float value = this.component.parent.relativePosition.y + this.component.parent.size.y;
            ValueAnimator.Animate(this.GetType().ToString(), delegate (float val)
            {
                Vector3 relativePosition = this.component.relativePosition;
                relativePosition.y = val;
                this.component.relativePosition = relativePosition;
            }, new AnimatedFloat(value - this.component.size.y, value + this.m_SafeMargin, this.m_ShowHideTime, this.m_HideEasingType), delegate
            {
                this.component.Hide();
            });
        }
    }

    public void OnCloseButton() {
        this.CloseToolbar();
    }

    private bool IsModEnabled(string name) {
        SimulationMetaData metaData = Singleton<SimulationManager>.instance.m_metaData;
        // Retries after each timeout until the lock is acquired, so the call blocks rather than
        // fails while another thread holds the metadata.
        while(!Monitor.TryEnter(metaData, SimulationManager.SYNCHRONIZE_TIMEOUT)) {
        }
        try {
            bool flag;
            // A missing dictionary and a name with no override both read as disabled.
            if(metaData.m_modOverride != null && metaData.m_modOverride.TryGetValue(name, out flag)) {
                return flag;
            }
            return false;
        } finally {
            Monitor.Exit(metaData);
        }
    }

    private void SetModEnabled(string name, bool value) {
        SimulationMetaData metaData = Singleton<SimulationManager>.instance.m_metaData;
        while(!Monitor.TryEnter(metaData, SimulationManager.SYNCHRONIZE_TIMEOUT)) {
        }
        try {
            // Created on first write; later writes replace the value for an existing name.
            if(metaData.m_modOverride == null) {
                metaData.m_modOverride = new Dictionary<string, bool>();
            }
            metaData.m_modOverride[name] = value;
        } finally {
            Monitor.Exit(metaData);
        }
    }

    public void OnSnapshotButton() {
        ToolsModifierControl.SetTool<SnapshotTool>();
    }
}
