// Stand-in for the framework's threading helpers.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix.Threading
{
	public sealed class RecurringTrigger : IDisposable
	{
		readonly Action _action;
		readonly TimeSpan _interval;
		readonly Timer _timer;
		int _busy;

		public RecurringTrigger(Action action, TimeSpan interval)
		{
			_action = action;
			_interval = interval;
			_timer = new Timer(_ => Fire());
		}

		public void Start() => _timer.Change(_interval, _interval);
		public void Stop() => _timer.Change(Timeout.Infinite, Timeout.Infinite);
		public void Dispose() => _timer.Dispose();

		void Fire()
		{
			// Passes do not overlap: a slow action skips the ticks that arrive meanwhile.
			if (Interlocked.Exchange(ref _busy, 1) == 1)
			{
				return;
			}
			try
			{
				_action();
			}
			catch (Exception exception)
			{
				Log.Current.Error(exception);
			}
			finally
			{
				_busy = 0;
			}
		}
	}

	public static class Tasks
	{
		public static void FireAndForget(Task task) => task?.ContinueWith(t => Log.Current.Error(t.Exception.StripWrapperExceptions()), TaskContinuationOptions.OnlyOnFaulted);
	}

	public static class Threads
	{
		public static Thread StartBackgroundThread(ThreadStart start, string name)
		{
			var thread = new Thread(start) { IsBackground = true, Name = name };
			thread.Start();
			return thread;
		}

		public static ConcurrentDictionary<TKey, TValue> SafeDictionary<TKey, TValue>() => new ConcurrentDictionary<TKey, TValue>();
	}

	public static class ThreadingExtensions
	{
		public static void FireAndForget(this Task task) => Tasks.FireAndForget(task);

		public static Task AsTask(this WaitHandle handle)
		{
			var source = new TaskCompletionSource<bool>();
			ThreadPool.RegisterWaitForSingleObject(handle, (_, __) => source.TrySetResult(true), null, Timeout.Infinite, true);
			return source.Task;
		}

		public static void SafeCancel(this CancellationTokenSource source)
		{
			try
			{
				source.Cancel();
			}
			catch (ObjectDisposedException)
			{
			}
		}

		public static void Start(this Timer timer, TimeSpan interval) => timer.Change(interval, interval);
		public static void Stop(this Timer timer) => timer.Change(Timeout.Infinite, Timeout.Infinite);
	}
}
