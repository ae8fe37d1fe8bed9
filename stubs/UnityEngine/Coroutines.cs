// Stand-in for the Unity engine: coroutines (with nested enumerators and the yield instructions) and Invoke timers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static partial class Engine
	{
		private sealed class InvokeEntry
		{
			internal MonoBehaviour owner;
			internal string name;
			internal MethodInfo method;
			internal float time;
			internal float repeat;
			internal bool cancelled;
		}

		private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
		private static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();

		// ---- coroutines ----

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine co = new Coroutine();
			co.m_owner = owner;
			co.m_routine = routine;
			co.m_stack.Push(routine);
			s_coroutines.Add(co);
			Step(co);
			return co;
		}

		// Runs the coroutine up to its next yield; a yielded IEnumerator runs nested at once.
		private static void Step(Coroutine co)
		{
			while (!co.m_done)
			{
				IEnumerator top = co.m_stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					co.Stop();
					return;
				}
				if (co.m_done)
					return;
				if (!more)
				{
					co.m_stack.Pop();
					if (co.m_stack.Count == 0)
					{
						co.m_done = true;
						return;
					}
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator nested)
				{
					co.m_stack.Push(nested);
					continue;
				}
				co.m_waitingFor = y;
				co.m_waitFrame = Time.frameCount;
				if (y is WaitForEndOfFrame && !s_endOfFramePhase)
					co.m_waitFrame--;
				else if (y is WaitForSeconds w)
					co.m_waitUntil = Time.time + w.m_Seconds;
				return;
			}
		}

		private static bool Ready(Coroutine co, bool endOfFrame)
		{
			object y = co.m_waitingFor;
			if (y is WaitForEndOfFrame)
				return endOfFrame && Time.frameCount > co.m_waitFrame;
			if (endOfFrame || Time.frameCount <= co.m_waitFrame)
				return false;
			switch (y)
			{
			case WaitForSeconds _:
				return Time.time >= co.m_waitUntil;
			case AsyncOperation op:
				return op.isDone;
			case Coroutine other:
				return other.m_done;
			case WWW www:
				return www.isDone;
			// Any other yielded value, null included, resumes after Update on a later frame; Unity
			// resumes a yielded WaitForFixedUpdate after the fixed-step updates instead.
			default:
				return true;
			}
		}

		private static void RunCoroutines(bool endOfFrame)
		{
			int count = s_coroutines.Count;
			for (int i = 0; i < count; i++)
			{
				Coroutine co = s_coroutines[i];
				if (co.m_done)
					continue;
				MonoBehaviour owner = co.m_owner;
				if (owner.m_destroyed || !owner.m_gameObject.activeInHierarchy)
				{
					co.Stop();
					continue;
				}
				if (Ready(co, endOfFrame))
				{
					co.m_waitingFor = null;
					Step(co);
				}
			}
			s_coroutines.RemoveAll(c => c.m_done);
		}

		internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
		{
			foreach (Coroutine co in s_coroutines)
			{
				if (ReferenceEquals(co.m_owner, owner) && (routine == null || ReferenceEquals(co.m_routine, routine)))
					co.Stop();
			}
		}

		// ---- Invoke ----

		internal static void AddInvoke(MonoBehaviour owner, string name, float time, float repeat)
		{
			MethodInfo method = null;
			for (Type t = owner.GetType(); t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
				method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			if (method == null)
			{
				Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called.");
				return;
			}
			if (repeat >= 0f && repeat <= 1E-05f)
				throw new UnityException("Invoke repeat rate has to be larger than 0.00001F)");
			s_invokes.Add(new InvokeEntry { owner = owner, name = name, method = method, time = Time.time + time, repeat = repeat });
		}

		internal static void CancelInvoke(MonoBehaviour owner, string name)
		{
			foreach (InvokeEntry e in s_invokes)
			{
				if (ReferenceEquals(e.owner, owner) && (name == null || e.name == name))
					e.cancelled = true;
			}
		}

		private static void RunInvokes()
		{
			int count = s_invokes.Count;
			float now = Time.time;
			for (int i = 0; i < count; i++)
			{
				InvokeEntry e = s_invokes[i];
				if (e.cancelled)
					continue;
				if (e.owner.m_destroyed)
				{
					e.cancelled = true;
					continue;
				}
				if (now < e.time)
					continue;
				if (e.repeat > 0f)
					e.time += e.repeat * Mathf.Max(1f, Mathf.Ceil((now - e.time) / e.repeat));
				else
					e.cancelled = true;
				Send(e.owner, e.method);
			}
			s_invokes.RemoveAll(e => e.cancelled);
		}
	}
}
