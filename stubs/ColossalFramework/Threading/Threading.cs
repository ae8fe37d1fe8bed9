// Replacement for the framework library: Task/Task<T>, Dispatcher, TaskDistributor and ThreadHelper (work runs on threads or in the frame loop).
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace ColossalFramework.Threading
{
	// A unit of work: created idle, then run on a pool thread (Run) or executed where it was queued.
	public class Task
	{
		private readonly Action m_Action;

		private readonly ManualResetEvent m_Ended = new ManualResetEvent(false);

		private int m_Started;

		public string name { get; set; }

		public bool hasEnded { get; private set; }

		public Exception exception { get; private set; }

		protected Task()
		{
		}

		public Task(Action action)
		{
			m_Action = action;
		}

		public static Task Create(Action action)
		{
			return new Task(action);
		}

		public static Task<T> Create<T>(Func<T> function)
		{
			return new Task<T>(function);
		}

		public Task Run()
		{
			if (Interlocked.Exchange(ref m_Started, 1) == 0)
			{
				ThreadPool.QueueUserWorkItem(delegate
				{
					Execute();
				});
			}
			return this;
		}

		// Runs the work here, once; a failure is kept and logged, not thrown.
		public void Execute()
		{
			Interlocked.Exchange(ref m_Started, 1);
			if (hasEnded)
			{
				return;
			}
			try
			{
				Invoke();
			}
			catch (Exception ex)
			{
				exception = ex;
				Debug.LogException(ex);
			}
			finally
			{
				hasEnded = true;
				m_Ended.Set();
			}
		}

		protected virtual void Invoke()
		{
			m_Action?.Invoke();
		}

		public void Wait()
		{
			m_Ended.WaitOne();
		}
	}

	public class Task<T> : Task
	{
		private readonly Func<T> m_Function;

		private T m_Result;

		public Task(Func<T> function)
		{
			m_Function = function;
		}

		protected override void Invoke()
		{
			m_Result = m_Function();
		}

		// Waits for the end of the work and gives its value.
		public T result
		{
			get
			{
				Wait();
				return m_Result;
			}
		}
	}

	// A queue of work run by its thread when it calls ProcessTasks; the main thread's runs once a frame.
	public class Dispatcher
	{
		[ThreadStatic]
		private static Dispatcher sCurrent;

		private readonly Queue<Task> m_Queue = new Queue<Task>();

		public Thread thread { get; private set; }

		public Dispatcher()
		{
			thread = Thread.CurrentThread;
		}

		// The dispatcher bound to the calling thread, made for it on first use.
		public static Dispatcher currentSafe
		{
			get
			{
				if (sCurrent == null)
				{
					sCurrent = new Dispatcher();
				}
				return sCurrent;
			}
		}

		internal static void Bind(Dispatcher dispatcher)
		{
			sCurrent = dispatcher;
			dispatcher.thread = Thread.CurrentThread;
		}

		private int taskCount
		{
			get
			{
				lock (m_Queue)
				{
					return m_Queue.Count;
				}
			}
		}

		public Task Dispatch(Action action)
		{
			return Enqueue(new Task(action));
		}

		public Task<T> Dispatch<T>(Func<T> function)
		{
			return (Task<T>)Enqueue(new Task<T>(function));
		}

		private Task Enqueue(Task task)
		{
			lock (m_Queue)
			{
				m_Queue.Enqueue(task);
			}
			return task;
		}

		// Runs what is queued now; work queued while running waits for the next call.
		public void ProcessTasks()
		{
			int count = taskCount;
			for (int i = 0; i < count; i++)
			{
				Task task;
				lock (m_Queue)
				{
					if (m_Queue.Count == 0)
					{
						break;
					}
					task = m_Queue.Dequeue();
				}
				task.Execute();
			}
		}
	}

	// Spreads work over the runtime's pool threads.
	public class TaskDistributor
	{
		public string name { get; }

		public TaskDistributor(string name)
		{
			this.name = name;
		}

		public Task Dispatch(Action action)
		{
			Task task = new Task(action);
			task.name = name;
			return task.Run();
		}

		public Task<T> Dispatch<T>(Func<T> function)
		{
			Task<T> task = new Task<T>(function);
			task.name = name;
			task.Run();
			return task;
		}
	}

	public static class TaskExtensions
	{
		public static void WaitAll(this Task[] tasks)
		{
			foreach (Task task in tasks)
			{
				task?.Wait();
			}
		}
	}

	public static class ThreadHelper
	{
		private class Runner : MonoBehaviour
		{
			private void Update()
			{
				sDispatcher.ProcessTasks();
			}

			private void LateUpdate()
			{
				sDispatcher.ProcessTasks();
			}
		}

		private static Dispatcher sDispatcher;

		private static TaskDistributor sTaskDistributor;

		private static Runner sRunner;

		private static readonly object sLock = new object();

		// The main thread's dispatcher. It is bound to the main thread by the framework's boot (BindMainThread);
		// work dispatched before waits for it.
		public static Dispatcher dispatcher
		{
			get
			{
				lock (sLock)
				{
					if (sDispatcher == null)
					{
						sDispatcher = new Dispatcher();
					}
					return sDispatcher;
				}
			}
		}

		public static TaskDistributor taskDistributor
		{
			get
			{
				lock (sLock)
				{
					if (sTaskDistributor == null)
					{
						sTaskDistributor = new TaskDistributor("TaskDistributor");
					}
					return sTaskDistributor;
				}
			}
		}

		// Called on the main thread; binding again does nothing.
		public static void BindMainThread()
		{
			if (sRunner == null)
			{
				GameObject gameObject = new GameObject("ThreadHelper");
				Dispatcher.Bind(dispatcher);
				UnityEngine.Object.DontDestroyOnLoad(gameObject);
				sRunner = gameObject.AddComponent<Runner>();
			}
		}
	}
}
