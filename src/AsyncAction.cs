/*
 * Wraps a plain delegate as a task. Execute runs it once, with progress going from 0 to 1, and any
 * exception is sent to the UI and logged instead of propagating.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class AsyncAction : AsyncTaskBase {
    System.Action m_Action;

    public AsyncAction(System.Action action, string taskName = null) : base(taskName) {
        m_Action = action;
    }

    public override void Execute() {
        try {
            m_Progress = 0f;

            // The delegate runs on whatever thread calls Execute, and there is no partial progress
            // while it runs.
            m_Action();

            m_Progress = 1f;
        }
        catch (System.Exception ex) {
            m_Progress = 100f;
            UIView.ForwardException(ex);
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Execution error: " + ex.Message + "\n" + ex.StackTrace);
        }
    }
}
