/*
 * Tracks a unit of asynchronous work through one float, m_Progress, which the properties read as
 * follows: -1 means not started, values from 0 up to below 1 mean executing, exactly 1 means
 * completed and 100 means failed. The wrapper subclasses ignore that float for their state checks
 * and instead poll ColossalFramework Task objects through hasEnded, skipping null slots, while the
 * counter subclass derives its state from real elapsed time. WaitTaskCompleted lets Unity code
 * wait on any of them by starting a coroutine on a given MonoBehaviour that yields once per frame
 * until completedOrFailed turns true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework.Threading;

public abstract class AsyncTaskBase
{
    protected string m_Name;

    /// <summary>
    /// Marked volatile so a read through progress sees the latest write even when another thread
    /// sets it.
    /// </summary>
    protected volatile float m_Progress;
    protected int m_ProgressSteps;
    /// <summary>
    /// Reciprocal of progressSteps; the default of 1 matches a single step.
    /// </summary>
    protected float m_CachedStepCount = 1f;

    public AsyncTaskBase(string taskName)
    {
        if (!string.IsNullOrEmpty(taskName))
            m_Name = taskName;
        else
            m_Name = "Anonymous Task";

        this.m_Progress = -1f;
    }

    public virtual string name
    {
        get { return m_Name; }
    }

    public float progress
    {
        get
        {
            return this.m_Progress;
        }
    }

    public int progressSteps
    {
        get
        {
            return this.m_ProgressSteps;
        }
        set
        {
            // Clamped to at least 1 so the reciprocal below never divides by zero; 0 or -3 become
            // 1, and 4 caches 0.25.
            this.m_ProgressSteps = Mathf.Max(value, 1);
            this.m_CachedStepCount = 1f / this.m_ProgressSteps;
        }
    }

    public virtual bool isExecuting
    {
        get
        {
            // The initial -1 and the failure value 100 both fall outside this range, so neither
            // counts as executing.
            return this.progress >= 0f && this.progress < 1f;
        }
    }

    public bool completed
    {
        get
        {
            return this.progress == 1f;
        }
    }

    public virtual bool completedOrFailed
    {
        get
        {
            // True for both 1 (completed) and 100 (failed), since both are at least 1.
            return this.progress >= 1f;
        }
    }

    public bool failed
    {
        get
        {
            return this.progress == 100f;
        }
    }

    /// <summary>
    /// Yields one frame at a time; if the task is already done, the loop never runs and the
    /// coroutine ends at once.
    /// </summary>
    private IEnumerator WaitCoroutine()
    {
        while (!this.completedOrFailed)
        {
            yield return 0;
        }
    }

    /// <summary>
    /// The coroutine is owned by waitWithin, so it only advances while that behaviour runs
    /// coroutines.
    /// </summary>
    public Coroutine WaitTaskCompleted(MonoBehaviour waitWithin)
    {
        return waitWithin.StartCoroutine(this.WaitCoroutine());
    }

    public abstract void Execute();
}

/// <summary>
/// Represents the class for threading.
/// </summary>
public class MultiAsyncTaskWrapper : AsyncTaskBase
{
    /// <summary>
    /// Groups of tasks, indexed in step with m_TaskNames; group i is named by m_TaskNames[i], so
    /// that list needs at least as many entries.
    /// </summary>
    private List<Task[]> m_Tasks;
    private List<string> m_TaskNames;

    public MultiAsyncTaskWrapper(List<string> taskNames, List<Task[]> tasks) : base(null)
    {
        m_Tasks = tasks;
        m_TaskNames = taskNames;
    }

    public override string name
    {
        get
        {
            // Scans groups in order and returns the name of the first group that still holds an
            // unended task; returns null when every task has ended or there are no tasks.
            for (int i = 0; i < m_Tasks.Count; i++)
            {
                for (int j = 0; j < m_Tasks[i].Length; j++)
                {
                    if (m_Tasks[i][j] != null && !m_Tasks[i][j].hasEnded)
                    {
                        return m_TaskNames[i];
                    }
                }
            }
            return null;
        }
    }

    public override bool completedOrFailed
    {
        get
        {
            bool flag = true;
            // Null slots are skipped, so an empty list or one holding only nulls reports true.
            for (int i = 0; i < m_Tasks.Count; i++)
            {
                for (int j = 0; j < m_Tasks[i].Length; j++)
                {
                    if (m_Tasks[i][j] != null)
                    {
                        flag &= m_Tasks[i][j].hasEnded;
                    }
                }
            }
            return flag;
        }
    }

    public override bool isExecuting
    {
        get
        {
            for (int i = 0; i < m_Tasks.Count; i++)
            {
                for (int j = 0; j < m_Tasks[i].Length; j++)
                {
                    if (m_Tasks[i][j] != null && !m_Tasks[i][j].hasEnded)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    public void SetTask(int index1, int index2, Task task)
    {
        // Indices outside the list or the group's array are ignored without error.
        if (index1 >= 0 && index2 >= 0 && m_Tasks.Count > index1 && m_Tasks[index1].Length > index2)
        {
            m_Tasks[index1][index2] = task;
        }
    }

    /// <summary>
    /// Does nothing; the wrapped tasks are started outside this class.
    /// </summary>
    public override void Execute()
    {
    }
}

/// <summary>
/// Represents the class for threading.
/// </summary>
public class AsyncTaskWrapper : AsyncTaskBase
{
    private Task[] m_Tasks;

    /// <summary>
    /// Because of params, a call with no tasks gives an empty array, and completedOrFailed is then
    /// true.
    /// </summary>
    public AsyncTaskWrapper(string taskName = null, params Task[] task) : base(taskName)
    {
        m_Tasks = task;
    }

    public override bool completedOrFailed
    {
        get
        {
            // Starts true and ANDs in each non-null task's hasEnded, so one running task makes the
            // result false.
            bool flag = true;
            for (int i = 0; i < m_Tasks.Length; i++)
            {
                if (m_Tasks[i] != null)
                {
                    flag &= m_Tasks[i].hasEnded;
                }
            }
            return flag;
        }
    }

    public override bool isExecuting
    {
        get
        {
            for (int i = 0; i < m_Tasks.Length; i++)
            {
                if (m_Tasks[i] != null && !m_Tasks[i].hasEnded)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public void AddTask(Task t)
    {
        // Grows by copying into an array one slot longer, so each add costs time proportional to
        // the current count.
        var newItems = new Task[m_Tasks.Length + 1];
        m_Tasks.CopyTo(newItems, 0);
        newItems[newItems.Length - 1] = t;
        m_Tasks = newItems;
    }

    public override void Execute()
    {
    }
}

/// <summary>
/// Represent the class for demo.
/// </summary>
public class AsyncCounterWrapper : AsyncTaskBase
{
    private float m_Time = 0;
    private float m_StartTime = 0;

    /// <summary>
    /// Passing an empty string sets the base name to "Anonymous Task", but name is overridden below
    /// anyway.
    /// </summary>
    public AsyncCounterWrapper(float time) : base(string.Empty)
    {
        m_StartTime = Time.realtimeSinceStartup;
        m_Time = time;
    }

    public override string name
    {
        get
        {
            float currentTime = Time.realtimeSinceStartup - m_StartTime;
            // Example: m_Time 10 and 3.2 seconds elapsed give 6.8, which CeilToInt shows as 7.
            float finalTime = Mathf.Abs(m_Time - currentTime);

            return string.Format("Demo will reset in {0} seconds", Mathf.CeilToInt(finalTime));
        }
    }

    public override bool completedOrFailed
    {
        get
        {
            float currentTime = Time.realtimeSinceStartup - m_StartTime;
            // Example: m_Time 10 with 10.5 seconds elapsed gives -0.5, so this reports done; a
            // time of 0 or less is done at once.
            float finalTime = m_Time - currentTime;

            return finalTime <= 0f;
        }
    }

    public override bool isExecuting
    {
        get
        {
            float currentTime = Time.realtimeSinceStartup - m_StartTime;
            float finalTime = m_Time - currentTime;

            return finalTime > 0;
        }
    }

    public override void Execute()
    {
    }
}
