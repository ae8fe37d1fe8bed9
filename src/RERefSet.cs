/*
 * Shows and edits one prefab reference stored on a target object: a plain field, one element of an
 * array field at m_Index, or, under the LaneProps filter, the prop and tree fields of the target
 * itself looked up by name. Initialize must run first, because every handler dereferences m_Target
 * and, outside LaneProps, m_Field. The select button opens a shared panel found by name and hands
 * it the filter and a callback. OnReferenceSelected then writes the pick back, while delete clears
 * the reference. Both paths end by raising EventReferenceSelected so listeners can react to the
 * changed target.
 */
using ColossalFramework.UI;
using System;
using System.Reflection;
using UnityEngine;

public class RERefSet : UICustomControl {

    public delegate void ReferenceSelectedHandler();
    public event ReferenceSelectedHandler EventReferenceSelected;

    /// <summary>
    /// These are used only under the LaneProps filter. There the target's runtime type must declare
    /// public fields with these names, since GetField(string) finds only public members.
    /// </summary>
    private static readonly string kPropField = "m_prop";
    private static readonly string kTreeField = "m_tree";
    private static readonly string kFinalPropField = "m_finalProp";
    private static readonly string kFinalTreeField = "m_finalTree";

    public UILabel m_Label;
    public UIButton m_SelectButton;
    public UIButton m_DeteleButton;

    private FieldInfo m_Field;
    private object m_Target;
    private AssetImporterAssetTemplate.Filter m_Filter;
    private System.Type m_FilterAI;
    /// <summary>
    /// This is the position inside the array when m_Field is array-typed, and it is ignored for
    /// plain fields.
    /// </summary>
    private int m_Index;

    private void OnEnable() {
        if (m_SelectButton != null) {
            m_SelectButton.eventClick += SelectReference;
        }
        if(m_DeteleButton != null) {
            m_DeteleButton.eventClick += OnDeleteReference;
        }
    }

    private void OnDisable() {
        if (m_SelectButton != null) {
            m_SelectButton.eventClick -= SelectReference;
        }
        if (m_DeteleButton != null) {
            m_DeteleButton.eventClick -= OnDeleteReference;
        }
    }

    /// <summary>
    /// Under LaneProps all four fields are cleared, so neither the chosen prop or tree nor the
    /// final ones survive. Otherwise the slot behind m_Field is set to null. The event fires even
    /// if the slot was already empty.
    /// </summary>
    private void OnDeleteReference(UIComponent comp, UIMouseEventParameter param) {
        if (m_Filter == AssetImporterAssetTemplate.Filter.LaneProps) {
            m_Target.GetType().GetField(kPropField).SetValue(m_Target, null);
            m_Target.GetType().GetField(kTreeField).SetValue(m_Target, null);
            m_Target.GetType().GetField(kFinalPropField).SetValue(m_Target, null);
            m_Target.GetType().GetField(kFinalTreeField).SetValue(m_Target, null);
        }
        else {
            SetValue(null);
        }

        RefreshText();

        if (EventReferenceSelected != null) {
            EventReferenceSelected();
        }
    }

    public void Initialize(string label, object target, FieldInfo field, AssetImporterAssetTemplate.Filter filter, System.Type filterAI = null, int index = 0) {
        if (m_Label != null) {
            m_Label.text = label;
        }

        m_Target = target;
        m_Field = field;
        m_Filter = filter;
        m_FilterAI = filterAI;
        m_Index = index;

        RefreshText();
    }

    /// <summary>
    /// A prop takes precedence over a tree, so if both fields are set the prop's name is shown. An
    /// empty slot shows a placeholder text instead of a name.
    /// </summary>
    private void RefreshText() {
        if (m_Filter == AssetImporterAssetTemplate.Filter.LaneProps) {
            var prop = m_Target.GetType().GetField(kPropField).GetValue(m_Target);
            if (prop != null) {
                m_SelectButton.text = (prop as PrefabInfo).name;
                return;
            }

            var tree = m_Target.GetType().GetField(kTreeField).GetValue(m_Target);
            if (tree != null) {
                m_SelectButton.text = (tree as PrefabInfo).name;
                return;
            }

            m_SelectButton.text = "New prop";
        }
        else {
            var value = GetValue();
            if (value != null) {
                m_SelectButton.text = (value as PrefabInfo).name;
            }
            else {
                m_SelectButton.text = "New object";
            }
        }
    }

    /// <summary>
    /// The defaults let this be called directly as well as from a click. The callback is assigned,
    /// not added, so on the shared panel only the row that opened it last receives the pick.
    /// </summary>
    private void SelectReference(UIComponent c = null, UIMouseEventParameter e = null) {

        var refSelectPanel = GetRefSelectPanel();
        refSelectPanel.Reset();

        refSelectPanel.RefreshWithFilter(m_Filter, m_FilterAI);
        refSelectPanel.ReferenceCallback = new AssetImporterAssetTemplate.ReferenceCallbackDelegate(OnReferenceSelected);

        refSelectPanel.component.Show();
        refSelectPanel.component.BringToFront();
    }

    /// <summary>
    /// The panel is hidden even when info is null, and then nothing is written and no event fires.
    /// Under LaneProps a PropInfo goes into the prop field and clears the tree and both final
    /// fields, and a TreeInfo does the mirror image.
    /// </summary>
    private void OnReferenceSelected(PrefabInfo info) {
        var refSelectPanel = GetRefSelectPanel();
        refSelectPanel.component.Hide();

        if (info != null) {
            if (m_Filter == AssetImporterAssetTemplate.Filter.LaneProps) {
                if (info is PropInfo) {
                    m_Target.GetType().GetField(kPropField).SetValue(m_Target, info);
                    m_Target.GetType().GetField(kTreeField).SetValue(m_Target, null);
                    m_Target.GetType().GetField(kFinalPropField).SetValue(m_Target, null);
                    m_Target.GetType().GetField(kFinalTreeField).SetValue(m_Target, null);
                }
                else if (info is TreeInfo) {
                    m_Target.GetType().GetField(kPropField).SetValue(m_Target, null);
                    m_Target.GetType().GetField(kTreeField).SetValue(m_Target, info);
                    m_Target.GetType().GetField(kFinalPropField).SetValue(m_Target, null);
                    m_Target.GetType().GetField(kFinalTreeField).SetValue(m_Target, null);
                }
            }
            else {
                SetValue(info);
            }
            m_SelectButton.text = info.name;

            if (EventReferenceSelected != null) {
                EventReferenceSelected();
            }
        }
    }

    /// <summary>
    /// For array fields the element is written into the array instance already held by the field,
    /// so m_Index must be within its bounds.
    /// </summary>
    private void SetValue(object value) {
        if (m_Field.FieldType.IsArray) {
            (m_Field.GetValue(m_Target) as Array).SetValue(value, m_Index);
        }
        else {
            m_Field.SetValue(m_Target, value);
        }
    }

    private object GetValue() {
        if (m_Field.FieldType.IsArray) {
            return (m_Field.GetValue(m_Target) as Array).GetValue(m_Index);
        }
        else {
            return m_Field.GetValue(m_Target);
        }
    }

    /// <summary>
    /// The panel is looked up by name on every call, and null is returned when no component with
    /// that name exists.
    /// </summary>
    private AssetImporterAssetTemplate GetRefSelectPanel() {
        var panel = UIView.Find("SelectReference");
        return (panel != null ? panel.GetComponent<AssetImporterAssetTemplate>() : null);
    }
}
