// Stand-in for the framework's containers: a batching background queue.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using QuabeNix.Diagnostics;

namespace QuabeNix.Containers
{
	public sealed class BatchProcessingQueue<T>
	{
		readonly Action<IReadOnlyList<T>> _process;
		readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
		int _scheduled;

		public BatchProcessingQueue(Action<IReadOnlyList<T>> process)
		{
			_process = process;
		}

		public void Enqueue(T item)
		{
			_queue.Enqueue(item);
			if (Interlocked.Exchange(ref _scheduled, 1) == 0)
			{
				ThreadPool.QueueUserWorkItem(_ => Drain());
			}
		}

		void Drain()
		{
			// One worker at a time, so batches keep their order.
			while (true)
			{
				var batch = _queue.DequeueAll();
				if (batch.Count > 0)
				{
					try
					{
						_process(batch);
					}
					catch (Exception exception)
					{
						Log.Current.Error(exception);
					}
					continue;
				}
				_scheduled = 0;
				if (_queue.IsEmpty || Interlocked.Exchange(ref _scheduled, 1) == 1)
				{
					return;
				}
			}
		}
	}

	public static class ContainerExtensions
	{
		public static List<T> DequeueAll<T>(this ConcurrentQueue<T> queue)
		{
			var items = new List<T>();
			while (queue.TryDequeue(out var item))
			{
				items.Add(item);
			}
			return items;
		}
	}
}
