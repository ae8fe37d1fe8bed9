/*
 * Captures error, exception and assert log messages from any thread into a fixed 32-slot buffer.
 * Consecutive duplicates are collapsed into a repeat count. The nested Data container saves and
 * restores this buffer with game data. The log callback, Serialize and Deserialize all guard the
 * arrays and counters with m_bufferLock, retrying a timed TryEnter until the lock is taken. Slots
 * 0–15 keep the earliest distinct errors, and later ones cycle through slots 16–31.
 */
using System;
using System.Threading;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

public class ErrorManager : Singleton<ErrorManager>
{
  /// <summary>
  /// Holds the message plus stack trace of the latest distinct error, so a repeat is detected only
  /// when both match.
  /// </summary>
  public string m_lastError;
  /// <summary>
  /// Slot of the newest entry; -1 means nothing has been recorded yet.
  /// </summary>
  public int m_errorIndex;
  /// <summary>
  /// Counts every captured error, repeats included.
  /// </summary>
  public int m_totalCount;
  public string[] m_errorMessages;
  /// <summary>
  /// Extra occurrences per slot, so 0 means the error was seen once.
  /// </summary>
  public int[] m_repeatCounts;
  public object m_bufferLock;

  private void Awake()
  {
    this.m_errorMessages = new string[32];
    this.m_repeatCounts = new int[32];
    this.m_errorIndex = -1;
    this.m_bufferLock = new object();
    Application.logMessageReceivedThreaded += new Application.LogCallback(this.ApplicationLog);
  }

  private void OnDestroy()
  {
    Application.logMessageReceivedThreaded -= new Application.LogCallback(this.ApplicationLog);
  }

  private void ApplicationLog(string message, string stackTrace, LogType type)
  {
    if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert)
      return;
    string y = message + "\n" + stackTrace;
    while (!Monitor.TryEnter(this.m_bufferLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
      ;
    try
    {
      ++this.m_totalCount;
      if (this.m_lastError == y && this.m_errorIndex != -1)
      {
        ++this.m_repeatCounts[this.m_errorIndex];
      }
      else
      {
        this.m_lastError = y;
        // Wraps to the middle, not to 0. With 32 slots, index 32 becomes 16, so slots 0–15 keep
        // the first errors and 16–31 are overwritten in turn.
        if (++this.m_errorIndex == this.m_errorMessages.Length)
          this.m_errorIndex = this.m_errorMessages.Length >> 1;
        // Only the message is stored here; the stack trace is kept just in m_lastError.
        this.m_errorMessages[this.m_errorIndex] = message;
        this.m_repeatCounts[this.m_errorIndex] = 0;
      }
    }
    finally
    {
      Monitor.Exit(this.m_bufferLock);
    }
  }

  public class Data : IDataContainer
  {
    public void Serialize(DataSerializer s)
    {
      Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "ErrorManager");
      ErrorManager instance = Singleton<ErrorManager>.instance;
      while (!Monitor.TryEnter(instance.m_bufferLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
        ;
      try
      {
        int length = instance.m_errorMessages.Length;
        int num1 = length >> 1;
        s.WriteUniqueString(instance.m_lastError);
        s.WriteInt32(instance.m_totalCount);
        // Once the ring half is in use, the index is written as the last slot, because the loop
        // below rotates that half so the newest entry lands at slot 31.
        s.WriteInt32(instance.m_errorIndex < num1 ? instance.m_errorIndex : length - 1);
        s.WriteInt32(length);
        for (int index = 0; index < length; ++index)
        {
          // Example with errorIndex 20: index 16 reads 16+(16+20+17)%16 = 21, the oldest ring
          // entry, and index 31 reads 16+68%16 = 20, the newest. The first half is copied
          // unchanged. With errorIndex -1, the mapping is the identity.
          int num2 = index >= num1 ? num1 + (index + instance.m_errorIndex + num1 + 1) % num1 : index;
          s.WriteUniqueString(instance.m_errorMessages[num2]);
          s.WriteInt32(instance.m_repeatCounts[num2]);
        }
      }
      finally
      {
        Monitor.Exit(instance.m_bufferLock);
      }
      Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "ErrorManager");
    }

    public void Deserialize(DataSerializer s)
    {
      Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "ErrorManager");
      ErrorManager instance = Singleton<ErrorManager>.instance;
      while (!Monitor.TryEnter(instance.m_bufferLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
        ;
      try
      {
        instance.m_lastError = s.ReadUniqueString();
        instance.m_totalCount = s.ReadInt32();
        instance.m_errorIndex = s.ReadInt32();
        int length = s.ReadInt32();
        // Arrays are reallocated only when the saved length differs from the current one. The wrap
        // logic in ApplicationLog then follows the new length.
        if (instance.m_errorMessages.Length != length)
        {
          instance.m_errorMessages = new string[length];
          instance.m_repeatCounts = new int[length];
        }
        for (int index = 0; index < length; ++index)
        {
          instance.m_errorMessages[index] = s.ReadUniqueString();
          instance.m_repeatCounts[index] = s.ReadInt32();
        }
      }
      finally
      {
        Monitor.Exit(instance.m_bufferLock);
      }
      Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "ErrorManager");
    }

    public void AfterDeserialize(DataSerializer s)
    {
      Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "ErrorManager");
      ErrorManager instance = Singleton<ErrorManager>.instance;
      // A nonzero restored count means the saved game already carried logged errors.
      if (instance.m_totalCount != 0)
        CODebugBase<LogChannel>.Warn(LogChannel.Core, "Loaded data contains error logs!");
      Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "ErrorManager");
    }
  }
}
