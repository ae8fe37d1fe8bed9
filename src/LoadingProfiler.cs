/*
 * Records timestamped loading events in a list against a stopwatch, and draws them as a horizontal
 * timeline with Unity's immediate-mode GUI. Reset clears the events and restarts the clock, so it
 * must run before the Begin/End calls, whose timestamps are read from that stopwatch. The
 * serialize and deserialize pairs also write or read a shared-string tag carrying the block name
 * through the DataSerializer, so a reader can check it is at the block it expects. DrawGUI and
 * DrawColoredGUI replay the events in order, tracking the current loading name, section name and
 * pause flag, and return the hover text for the segment under the mouse. The static textures and
 * styles are created on first draw and shared by every instance.
 */
using ColossalFramework;
using System;
using UnityEngine;
using ColossalFramework.IO;

public class LoadingProfiler
{
	/// <summary>
	/// One point on the timeline: its kind, a label (only the Begin calls here pass one, the others
	/// store null) and milliseconds since the last Reset.
	/// </summary>
	public struct Event
	{
		public Type m_type;

		public string m_name;

		public long m_time;

		public Event(Type type, string name, long time)
		{
			m_type = type;
			m_name = name;
			m_time = time;
		}
	}

	/// <summary>
	/// The drawing code treats Serialize, Deserialize and AfterDeserialize as one section level
	/// nested under Loading, while Pause and Continue only switch the fill colour.
	/// </summary>
	public enum Type
	{
		BeginLoading,
		PauseLoading,
		ContinueLoading,
		EndLoading,
		BeginSerialize,
		EndSerialize,
		BeginDeserialize,
		EndDeserialize,
		BeginAfterDeserialize,
		EndAfterDeserialize
	}

	/// <summary>
	/// Kept in append order; GetMaxTime and the draw loops rely on timestamps never decreasing,
	/// which holds because all of them come from the same running stopwatch.
	/// </summary>
	[NonSerialized]
	private FastList<Event> m_events;

	[NonSerialized]
	private System.Diagnostics.Stopwatch m_stopwatch;

	/// <summary>
	/// One-pixel white, yellow and red textures with matching styles, built lazily by the draw
	/// methods and shared by all instances.
	/// </summary>
	private static Texture2D _staticRectTexture1;
	private static Texture2D _staticRectTexture2;
	private static Texture2D _staticRectTexture3;
	private static GUIStyle _staticRectStyle1;
	private static GUIStyle _staticRectStyle2;
	private static GUIStyle _staticRectStyle3;

	public LoadingProfiler()
	{
		m_events = new FastList<Event>();
		m_stopwatch = new System.Diagnostics.Stopwatch();
	}

	/// <summary>
	/// On a fresh instance the stopwatch is not yet running, so events recorded before the first
	/// Reset all get time 0.
	/// </summary>
	public void Reset()
	{
		m_events.Clear();
		m_stopwatch.Reset();
		m_stopwatch.Start();
	}

	public void BeginLoading(string name)
	{
		m_events.Add(new Event(Type.BeginLoading, name, m_stopwatch.ElapsedMilliseconds));
	}

	public void PauseLoading()
	{
		m_events.Add(new Event(Type.PauseLoading, null, m_stopwatch.ElapsedMilliseconds));
	}

	public void ContinueLoading()
	{
		m_events.Add(new Event(Type.ContinueLoading, null, m_stopwatch.ElapsedMilliseconds));
	}

	public void EndLoading()
	{
		m_events.Add(new Event(Type.EndLoading, null, m_stopwatch.ElapsedMilliseconds));
	}

	/// <summary>
	/// The name is written as a tag ahead of the block's data, and EndSerialize writes it again
	/// after the data, so each block is bracketed by its name in the stream.
	/// </summary>
	public void BeginSerialize(DataSerializer s, string name)
	{
		m_events.Add(new Event(Type.BeginSerialize, name, m_stopwatch.ElapsedMilliseconds));
		s.WriteSharedString(name);
	}

	public void EndSerialize(DataSerializer s, string name)
	{
		s.WriteSharedString(name);
		m_events.Add(new Event(Type.EndSerialize, null, m_stopwatch.ElapsedMilliseconds));
	}

	/// <summary>
	/// The event is recorded before the tag check, so a mismatch throws with a Begin already in the
	/// list and no matching End.
	/// </summary>
	public void BeginDeserialize(DataSerializer s, string name)
	{
		m_events.Add(new Event(Type.BeginDeserialize, name, m_stopwatch.ElapsedMilliseconds));
		// Streams below version 130 carry no tags, so nothing is read from them.
		if (s.version >= 130u)
		{
			string text = s.ReadSharedString();
			if (text != name)
			{
				throw new Exception("BeginDeserialize(" + name + ") tag mismatch: " + text);
			}
		}
	}

	public void EndDeserialize(DataSerializer s, string name)
	{
		m_events.Add(new Event(Type.EndDeserialize, null, m_stopwatch.ElapsedMilliseconds));
		if (s.version >= 130u)
		{
			string text = s.ReadSharedString();
			// For versions 130 to 153 a null end tag is accepted without comparison; from 154 on
			// the tag must equal name, so version 140 reading null passes while version 160
			// reading null throws.
			if (s.version >= 154u || text != null)
			{
				if (text != name)
				{
					throw new Exception("EndDeserialize(" + name + ") tag mismatch: " + text);
				}
			}
		}
	}

	/// <summary>
	/// Accepts a tag equal to either name, so a block passes whether it was written under name1 or
	/// name2; the event and the error message use name1.
	/// </summary>
	public void BeginDeserialize(DataSerializer s, string name1, string name2)
	{
		m_events.Add(new Event(Type.BeginDeserialize, name1, m_stopwatch.ElapsedMilliseconds));
		if (s.version >= 130u)
		{
			string text = s.ReadSharedString();
			if (text != name1 && text != name2)
			{
				throw new Exception("BeginDeserialize(" + name1 + ") tag mismatch: " + text);
			}
		}
	}

	public void EndDeserialize(DataSerializer s, string name1, string name2)
	{
		m_events.Add(new Event(Type.EndDeserialize, null, m_stopwatch.ElapsedMilliseconds));
		if (s.version >= 130u)
		{
			string text = s.ReadSharedString();
			if (s.version >= 154u || text != null)
			{
				if (text != name1 && text != name2)
				{
					throw new Exception("EndDeserialize(" + name1 + ") tag mismatch: " + text);
				}
			}
		}
	}

	/// <summary>
	/// Only records timing; unlike the other pairs, nothing is read from s.
	/// </summary>
	public void BeginAfterDeserialize(DataSerializer s, string name)
	{
		m_events.Add(new Event(Type.BeginAfterDeserialize, name, m_stopwatch.ElapsedMilliseconds));
	}

	public void EndAfterDeserialize(DataSerializer s, string name)
	{
		m_events.Add(new Event(Type.EndAfterDeserialize, null, m_stopwatch.ElapsedMilliseconds));
	}

	/// <summary>
	/// The last event holds the latest time because events are appended in stopwatch order; an
	/// empty list gives 0.
	/// </summary>
	public long GetMaxTime()
	{
		int size = m_events.m_size;
		if (size == 0)
		{
			return 0L;
		}
		return m_events.m_buffer[size - 1].m_time;
	}

	/// <summary>
	/// Scales events so that maxTime spans rect's full width and returns the hover text for the
	/// segment under the mouse, or null; callers pass one shared maxTime so several profilers line
	/// up on a common scale.
	/// </summary>
	public string DrawGUI(Rect rect, long maxTime)
	{
		// Casting to UnityEngine.Object uses Unity's overloaded equality, so a destroyed texture
		// also counts as null and is rebuilt.
		if ((UnityEngine.Object)_staticRectTexture1 == (UnityEngine.Object)null)
		{
			_staticRectTexture1 = new Texture2D(1,1);
			_staticRectTexture1.SetPixel(0, 0, Color.white);
			_staticRectTexture1.Apply();
		}

		if (_staticRectStyle1 == null)
		{
			_staticRectStyle1 = new GUIStyle();
			_staticRectStyle1.normal.background = _staticRectTexture1;
		}

		if ((UnityEngine.Object)_staticRectTexture2 == (UnityEngine.Object)null)
		{
			_staticRectTexture2 = new Texture2D(1,1);
			_staticRectTexture2.SetPixel(0, 0, Color.yellow);
			_staticRectTexture2.Apply();
		}

		if (_staticRectStyle2 == null)
		{
			_staticRectStyle2 = new GUIStyle();
			_staticRectStyle2.normal.background = _staticRectTexture2;
		}

		if ((UnityEngine.Object)_staticRectTexture3 == (UnityEngine.Object)null)
		{
			_staticRectTexture3 = new Texture2D(1,1);
			_staticRectTexture3.SetPixel(0, 0, Color.red);
			_staticRectTexture3.Apply();
		}

		if (_staticRectStyle3 == null)
		{
			_staticRectStyle3 = new GUIStyle();
			_staticRectStyle3.normal.background = _staticRectTexture3;
		}

		// num is the next free pixel column, time the previous event's timestamp, flag the pause
		// state, text the current loading name and text2 the current section name.
		int num = 0;
		long time = 0L;
		bool flag = false;
		string text = null;
		string text2 = null;
		int size = m_events.m_size;
		Vector3 mousePosition = Input.mousePosition;
		// Input.mousePosition counts y from the bottom of the screen while GUI rects count from
		// the top, so y is flipped before comparing with rect.
		mousePosition.y = (float)Screen.height - mousePosition.y;
		string result = null;
		for (int i = 0; i < size; i++)
		{
			string name = m_events.m_buffer[i].m_name;
			Type type = m_events.m_buffer[i].m_type;
			long time2 = m_events.m_buffer[i].m_time;
			// Column of this event; for example width 600, maxTime 3000 and time2 1500 give column
			// 300.
			int num2 = Mathf.RoundToInt(rect.width * (float)time2 / (float)maxTime);
			// An event landing on a column already drawn still updates time and the labels below,
			// so several quick events merge into one visible segment.
			if (num2 > num)
			{
				// The hovered segment runs from the last drawn column to this event's column, but
				// its shown duration counts only from the previous event, even if that event drew
				// nothing.
				if (mousePosition.y >= rect.y && mousePosition.y < rect.y + rect.height && mousePosition.x >= rect.x + (float)num && mousePosition.x < rect.x + (float)num2)
				{
					// With both labels set the text reads "loading: section"; with neither set no
					// hover text is produced.
					if (text2 != null && text != null)
					{
						result = StringUtils.SafeFormat("{0}: {1}\n({2} ms)", new object[] { text, text2, time2 - time });
					}
					else if (text2 != null)
					{
						result = StringUtils.SafeFormat("{0}\n({1} ms)", new object[] { text2, time2 - time });
					}
					else if (text != null)
					{
						result = StringUtils.SafeFormat("{0}\n({1} ms)", new object[] { text, time2 - time });
					}
				}
				// A one-pixel white divider marks the start of each segment.
				Rect position = new Rect(rect.x + (float)num, rect.y, 1f, rect.height);
				GUI.Box(position, GUIContent.none, _staticRectStyle1);
				num++;
				// After this block num equals num2 either way, since a gap of one column is used
				// up by the divider alone.
				if (num2 > num)
				{
					// Spans with no active loading or section stay unfilled.
					if (text2 != null || text != null)
					{
						position = new Rect(rect.x + (float)num, rect.y, (float)(num2 - num), rect.height);
						if (flag)
						{
							GUI.Box(position, GUIContent.none, _staticRectStyle2);
						}
						else
						{
							GUI.Box(position, GUIContent.none, _staticRectStyle3);
						}
					}
					num = num2;
				}
			}
			// Labels and pause state change only after the segment leading to this event is drawn,
			// so each span is coloured by the state that earlier events set.
			time = time2;
			switch (type)
			{
			case Type.BeginLoading:
				text = name;
				break;
			case Type.EndLoading:
				text = null;
				break;
			case Type.PauseLoading:
				flag = true;
				break;
			case Type.ContinueLoading:
				flag = false;
				break;
			case Type.BeginSerialize:
			case Type.BeginDeserialize:
			case Type.BeginAfterDeserialize:
				text2 = name;
				break;
			case Type.EndSerialize:
			case Type.EndDeserialize:
			case Type.EndAfterDeserialize:
				text2 = null;
				break;
			}
		}
		return result;
	}

	/// <summary>
	/// Draws the same timeline as DrawGUI, but paused spans are grey and the others shade from
	/// green to red by how far they exceed the median step duration. It tints the white style
	/// through GUI.color and leaves GUI.color set to the last tint.
	/// </summary>
	public string DrawColoredGUI(Rect rect, long maxTime)
	{
		if ((UnityEngine.Object)_staticRectTexture1 == (UnityEngine.Object)null)
		{
			_staticRectTexture1 = new Texture2D(1,1);
			_staticRectTexture1.SetPixel(0, 0, Color.white);
			_staticRectTexture1.Apply();
		}
		if (_staticRectStyle1 == null)
		{
			_staticRectStyle1 = new GUIStyle();
			_staticRectStyle1.normal.background = _staticRectTexture1;
		}
		int num = 0;
		long time = 0L;
		bool flag = false;
		string text = null;
		string text2 = null;
		int size = m_events.m_size;
		Vector3 mousePosition = Input.mousePosition;
		mousePosition.y = (float)Screen.height - mousePosition.y;
		string text3 = null;
		// Every BeginLoading is sampled, assuming it is followed directly by its end event.
		int capacity = size / 2;
		// Holds, for each BeginLoading, the gap to the event that follows it.
		System.Collections.Generic.List<long> list = new System.Collections.Generic.List<long>(capacity);
		// Stops one short of the end so i + 1 stays in range; a BeginLoading as the last event
		// adds no sample.
		for (int i = 0; i < size - 1; i++)
		{
			if (m_events.m_buffer[i].m_type == Type.BeginLoading)
			{
				list.Add(m_events.m_buffer[i + 1].m_time - m_events.m_buffer[i].m_time);
			}
		}
		long num2;
		if (list.Count > 0)
		{
			// The median is taken as the typical step duration.
			list.Sort();
			// For an even count the upper of the two middle values is taken, e.g. index 2 of four
			// samples.
			num2 = list[list.Count / 2];
		}
		else
		{
			num2 = 0L;
		}
		long num3 = num2;
		for (int j = 0; j < size; j++)
		{
			string name = m_events.m_buffer[j].m_name;
			Type type = m_events.m_buffer[j].m_type;
			long time2 = m_events.m_buffer[j].m_time;
			int num4 = Mathf.RoundToInt(rect.width * (float)time2 / (float)maxTime);
			if (num4 > num)
			{
				if (mousePosition.y >= rect.y && mousePosition.y < rect.y + rect.height && mousePosition.x >= rect.x + (float)num && mousePosition.x < rect.x + (float)num4)
				{
					if (text2 != null && text != null)
					{
						text3 = StringUtils.SafeFormat("{0}: {1}\n({2} ms)", new object[] { text, text2, time2 - time });
					}
					else if (text2 != null)
					{
						text3 = StringUtils.SafeFormat("{0}\n({1} ms)", new object[] { text2, time2 - time });
					}
					else if (text != null)
					{
						text3 = StringUtils.SafeFormat("{0}\n({1} ms)", new object[] { text, time2 - time });
					}
				}
				Rect position = new Rect(rect.x + (float)num, rect.y, 1f, rect.height);
				GUI.color = Color.white;
				GUI.Box(position, GUIContent.none, _staticRectStyle1);
				num++;
				if (num4 > num)
				{
					if (text2 != null || text != null)
					{
						position = new Rect(rect.x + (float)num, rect.y, (float)(num4 - num), rect.height);
						if (flag)
						{
							GUI.color = Color.gray;
							GUI.Box(position, GUIContent.none, _staticRectStyle1);
						}
						else
						{
							// t is the excess over the median as a fraction of it, with shorter
							// spans counting as 0; with a median of 20 ms a 30 ms span gives t =
							// 0.5, halfway to red, and Color.Lerp clamps t so 40 ms or more is
							// fully red.
							float t = (float)Math.Max(time2 - time - num3, 0L) / (float)num3;
							GUI.color = Color.Lerp(Color.green, Color.red, t);
							GUI.Box(position, GUIContent.none, _staticRectStyle1);
						}
					}
					num = num4;
				}
			}
			time = time2;
			switch (type)
			{
			case Type.BeginLoading:
				text = name;
				break;
			case Type.EndLoading:
				text = null;
				break;
			case Type.PauseLoading:
				flag = true;
				break;
			case Type.ContinueLoading:
				flag = false;
				break;
			case Type.BeginSerialize:
			case Type.BeginDeserialize:
			case Type.BeginAfterDeserialize:
				text2 = name;
				break;
			case Type.EndSerialize:
			case Type.EndDeserialize:
			case Type.EndAfterDeserialize:
				text2 = null;
				break;
			}
		}
		return text3;
	}
}
