// Stand-in for the framework's service layer: timed background threads; no Windows service control manager here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuabeNix.Diagnostics;
using QuabeNix.Server;

namespace QuabeNix.Service
{
	public abstract class ServiceThread
	{
		static readonly List<ServiceThread> All = new List<ServiceThread>();
		readonly TimeSpan _interval;
		readonly TimeSpan _firstRunDelay;
		readonly AutoResetEvent _wake = new AutoResetEvent(false);
		readonly object _lock = new object();
		Thread _thread;
		volatile bool _stopRequested;
		volatile bool _executing;

		protected ServiceThread(TimeSpan interval) : this(interval, TimeSpan.Zero)
		{
		}

		protected ServiceThread(TimeSpan interval, TimeSpan firstRunDelay)
		{
			_interval = interval;
			_firstRunDelay = firstRunDelay;
		}

		public static IEnumerable<ServiceThread> AllThreads
		{
			get
			{
				lock (All)
				{
					return All.ToList();
				}
			}
		}

		protected bool IsRunning => _thread != null && !_stopRequested;

		protected abstract void Execute();
		protected virtual bool CanExecute() => true;
		protected virtual void Stopping()
		{
		}

		protected virtual void PostInitialize()
		{
		}

		protected void RunImmediately() => _wake.Set();
		protected T ResolveThread<T>() where T : ServiceThread => AllThreads.OfType<T>().FirstOrDefault();

		public void InterruptAndReschedule()
		{
			lock (_lock)
			{
				var thread = _thread;
				if (thread != null && _executing)
				{
					thread.Abort();
					_wake.Set();
				}
			}
		}

		internal void Start()
		{
			lock (_lock)
			{
				lock (All)
				{
					if (!All.Contains(this))
					{
						All.Add(this);
					}
				}
				if (_thread != null)
				{
					return;
				}
				_stopRequested = false;
				PostInitialize();
				_thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
				_thread.Start();
			}
		}

		internal void Stop()
		{
			Thread thread;
			lock (_lock)
			{
				thread = _thread;
				if (thread == null)
				{
					return;
				}
				_stopRequested = true;
				_wake.Set();
			}
			try
			{
				Stopping();
			}
			catch (Exception exception)
			{
				Log.Current.Error(exception);
			}
			if (!thread.Join(TimeSpan.FromSeconds(10)))
			{
				thread.Abort();
			}
			lock (_lock)
			{
				_thread = null;
			}
			lock (All)
			{
				All.Remove(this);
			}
		}

		void Run()
		{
			var delay = _firstRunDelay;
			while (!_stopRequested)
			{
				try
				{
					if (delay > TimeSpan.Zero)
					{
						_wake.WaitOne(delay > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : delay);
					}
					delay = _interval;
					if (!_stopRequested && CanExecute())
					{
						_executing = true;
						try
						{
							Execute();
						}
						finally
						{
							_executing = false;
						}
					}
				}
				catch (ThreadAbortException)
				{
					if (_stopRequested)
					{
						return;
					}
					// Interrupted by InterruptAndReschedule: the next pass follows at once.
					Thread.ResetAbort();
					Log.Current.Warning(new TimeoutException($"{GetType().Name} pass interrupted"));
					delay = TimeSpan.Zero;
				}
				catch (Exception exception)
				{
					Log.Current.Error(exception);
				}
			}
		}
	}

	public static class ProductService
	{
		public static void RegisterCommonServiceThreads(IProgramInfo info)
		{
		}

		public static bool Start(ProductServer server) => false;
	}
}
