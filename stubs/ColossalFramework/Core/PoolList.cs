// Replacement for the framework library: PoolList<T>, a list taken from a pool and given back on Dispose.
using System;
using System.Collections.Generic;

namespace ColossalFramework
{
	public class PoolList<T> : List<T>, IDisposable
	{
		private static readonly Stack<PoolList<T>> sPool = new Stack<PoolList<T>>();

		private bool m_Pooled;

		public static PoolList<T> Obtain()
		{
			lock (sPool)
			{
				if (sPool.Count > 0)
				{
					PoolList<T> list = sPool.Pop();
					list.m_Pooled = false;
					return list;
				}
			}
			return new PoolList<T>();
		}

		public void Release()
		{
			if (m_Pooled)
			{
				return;
			}
			Clear();
			m_Pooled = true;
			lock (sPool)
			{
				sPool.Push(this);
			}
		}

		public void Dispose()
		{
			Release();
		}
	}
}
