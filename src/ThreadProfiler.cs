/*
 * Times a repeated step with a stopwatch that can be paused mid-step. Every 64 steps it publishes
 * the rounded mean and the peak of those steps.
 */
using System;

[Serializable]
public class ThreadProfiler
{
    public int m_lastStepDuration;
    public int m_averageStepDuration;
    public int m_peakStepDuration;

    [NonSerialized]
    private System.Diagnostics.Stopwatch m_stopwatch;
    [NonSerialized]
    private int m_averageStepBuffer;
    [NonSerialized]
    private int m_peakStepBuffer;
    [NonSerialized]
    private int m_frameCount;

    public ThreadProfiler()
    {
        m_stopwatch = new System.Diagnostics.Stopwatch();
    }

    public void BeginStep()
    {
        m_stopwatch.Reset();
        m_stopwatch.Start();
    }

    public void PauseStep()
    {
        m_stopwatch.Stop();
    }

    public void ContinueStep()
    {
        m_stopwatch.Start();
    }

    public void EndStep()
    {
        m_stopwatch.Stop();
        // Duration is stopwatch ticks divided by 10, and the mean and peak use the same unit.
        m_lastStepDuration = (int)(m_stopwatch.ElapsedTicks / 10L);
        m_averageStepBuffer += m_lastStepDuration;
        if (m_lastStepDuration > m_peakStepBuffer)
        {
            m_peakStepBuffer = m_lastStepDuration;
        }
        if (++m_frameCount == 64)
        {
            // Adding 32 before shifting right by 6 divides by 64 rounding to nearest. For example,
            // a sum of 6432 gives 6464 >> 6 = 101.
            m_averageStepDuration = ((m_averageStepBuffer + 32) >> 6);
            m_peakStepDuration = m_peakStepBuffer;
            m_averageStepBuffer = 0;
            m_peakStepBuffer = 0;
            m_frameCount = 0;
        }
    }
}
