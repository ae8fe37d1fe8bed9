/*
 * Shrinks a label's text whenever its text changes until the label's right edge fits within its
 * parent's width.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class TextResizer : UICustomControl 
{
    private UILabel m_label;
    private UIComponent m_parent;

    private void Awake()
    {
        m_label = GetComponent<UILabel>();
        m_label.eventTextChanged += OnTextChanged;
        m_parent = m_label.parent;
    }

    private void OnTextChanged(UIComponent component, string value)
    {
        // Starts from full size each time, stepping down by 0.02; a label needing 0.9 takes five
        // steps.
        m_label.textScale = 1f;
        float scale = 1f;
        while (scale > 0f)
        {
            float x = m_label.relativePosition.x + m_label.width;
            if (x > m_parent.width)
            {
                scale -= 0.02f;
                m_label.textScale = scale;
            }
            else
            {
                break;
            }
        }
    }
}
