/*
 * Typed form of the enumerator task. Execute drains the IEnumerator<T>, so returnValue ends up as
 * the last value yielded. It reports progress step by step and sends exceptions to the UI and the
 * log.
 */
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class AsyncTask<T> : AsyncTaskBase {
    IEnumerator<T> m_Action;
    T m_ReturnValue;

    public AsyncTask(IEnumerator<T> action, string taskName = null) : base(taskName) {
        m_Action = action;
    }

    public T returnValue {
        get { return m_ReturnValue; }
    }

    public override void Execute() {
        try {
            m_Progress = 0f;

            while (m_Action.MoveNext()) {
                m_ReturnValue = m_Action.Current;
                m_Progress += m_CachedStepCount;
            }

            if (m_Progress != 1f) {
                Debug.LogError("Progress steps did not match the amount of iterations for 'task " + this.name + "' [" + m_Action + "]");
            }

            m_Progress = 1f;
        }
        catch (System.Exception ex) {
            m_Progress = 100f;
            UIView.ForwardException(ex);
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Tool error: " + ex.Message + "\n" + ex.StackTrace);
        }
        finally {
            // Disposal runs after both success and failure, so pending finally blocks inside an
            // iterator method still run, even when it stopped early on an exception.
            m_Action.Dispose();
        }
    }
}
