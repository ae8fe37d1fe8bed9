/*
 * Runs an enumerator-based task to completion within a single Execute call. It steps the
 * enumerator until MoveNext returns false, keeps the last yielded value as the result, and adds
 * the per-step amount to progress on each iteration.
 */
using System.Collections;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class AsyncTask : AsyncTaskBase {
    IEnumerator m_Action;
    object m_ReturnValue;

    public AsyncTask(IEnumerator action, string taskName = null) : base(taskName) {
        m_Action = action;
    }

    public object returnValue {
        get { return m_ReturnValue; }
    }

    public override void Execute() {
        try {
            m_Progress = 0f;

            while (m_Action.MoveNext()) {
                m_ReturnValue = m_Action.Current;
                m_Progress += m_CachedStepCount;
            }

            // Exact float comparison: this matches only when the iteration count times the step
            // amount sums to precisely 1. A mismatch is only logged, and progress is set to 1
            // either way.
            if (m_Progress != 1f) {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Progress steps did not match the amount of iterations for 'task " + this.name + "' [" + m_Action + "]");
            }

            m_Progress = 1f;
        }
        catch (System.Exception ex) {
            m_Progress = 100f;
            UIView.ForwardException(ex);
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Simulation error: " + ex.Message + "\n" + ex.StackTrace);
        }
    }
}
