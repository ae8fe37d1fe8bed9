/*
 * A confirm panel with a countdown. m_Message is used as a format string whose {0} receives the
 * remaining seconds, and it is reformatted every frame while the panel is visible. When the count
 * reaches zero, the panel answers No by itself. The counter restarts each time the panel is shown.
 */
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class TimerConfirmPanel : ConfirmPanel
{
    public float m_TimeOut = 20f;

    private float m_CounterStart;
    private string m_Message;
    private string m_Title;

    protected override void Initialize()
    {
        base.Initialize();
        ResetCounter();
    }

    /// <summary>
    /// Real time is used, so the countdown keeps running even when the game's time scale is paused.
    /// </summary>
    private void ResetCounter()
    {
        m_CounterStart = Time.realtimeSinceStartup;
    }

    private float GetRemainingTime()
    {
        // Elapsed time is rounded down, so with the default 20 s the text shows 20 right after
        // opening and reaches 0 after 20 s.
        return m_TimeOut - Mathf.FloorToInt(Time.realtimeSinceStartup - m_CounterStart);
    }

    private string GetFormattedMessage()
    {
        return StringUtils.SafeFormat(m_Message, GetRemainingTime());
    }

    /// <summary>
    /// The raw template is kept so Update can reformat it with a fresh count; the base panel only
    /// gets the formatted text.
    /// </summary>
    public override void SetMessage(string title, string message)
    {
        m_Title = title;
        m_Message = message;
        base.SetMessage(m_Title, GetFormattedMessage());
    }

    protected override void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        base.OnVisibilityChanged(comp, visible);
        if (visible)
            ResetCounter();
    }

    private void Update()
    {
        if (component.isVisible)
        {
            base.SetMessage(m_Title, GetFormattedMessage());
            if (GetRemainingTime() <= 0)
                OnNo();
        }
    }
}
