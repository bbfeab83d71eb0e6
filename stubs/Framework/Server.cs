// Stand-in for the framework's product server: start sequence, thread host and command-line run loop.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using DryIoc;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.Service;

namespace QuabeNix.Server
{
	public interface ISummaryConfigWriter
	{
	}

	public abstract class ProductServer
	{
		readonly DatabaseSchema _schema;
		readonly List<ServiceThread> _threads = new List<ServiceThread>();
		readonly object _lock = new object();

		protected ProductServer(DatabaseSchema schema)
		{
			_schema = schema;
		}

		protected virtual void InitializeDatabase() => DatabaseManager.Initialize(_schema);

		protected virtual void RegisterServices(Container container)
		{
		}

		protected virtual void AbortUnfinishedWork(Container container)
		{
		}

		protected virtual void InitializeProtocolServer(Container container)
		{
		}

		protected virtual void StartQAApplication()
		{
		}

		protected void RegisterIntegrationCommand<T>(Container container) where T : IntegrationCommand
		{
			container.Register<T>();
			IntegrationServer.Current.Register(typeof(T).Name, () => container.Resolve<T>());
		}

		public void Start()
		{
			lock (_lock)
			{
				Log.Current.Info($"Starting {GetType().Name} (data folder {AppInfo.Entry.CompanyCommonAppDataFolder})");
				InitializeDatabase();
				var container = new Container();
				RegisterServices(container);
				AbortUnfinishedWork(container);
				InitializeProtocolServer(container);
				var factories = container.Factories(typeof(ServiceThread));
				if (ProgramInfo.Current is ProgramInfo info)
				{
					factories.AddRange(info.Factories(typeof(ServiceThread)));
				}
				foreach (var factory in factories)
				{
					try
					{
						var thread = (ServiceThread) factory();
						if (_threads.Contains(thread))
						{
							continue;
						}
						thread.Start();
						_threads.Add(thread);
						Log.Current.Info($"Started {thread.GetType().Name}");
					}
					catch (Exception exception)
					{
						Log.Current.Error(exception.StripWrapperExceptions(), "A service thread could not start");
					}
				}
				if (AppInfo.IsQAMode)
				{
					StartQAApplication();
				}
			}
		}

		public void Stop()
		{
			lock (_lock)
			{
				foreach (var thread in _threads)
				{
					thread.Stop();
					Log.Current.Info($"Stopped {thread.GetType().Name}");
				}
				_threads.Clear();
			}
		}

		public int StartOnCommandLine()
		{
			Start();
			var stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};
			// The process exits once this handler returns, so the threads are stopped here.
			AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
			{
				stop.Set();
				Stop();
			};
			WatchTerminateSignal(stop);
			Threading.Threads.StartBackgroundThread(() =>
			{
				// Enter stops; a closed stdin (a service started without a console) keeps running.
				if (Console.In.ReadLine() != null)
				{
					stop.Set();
				}
			}, "ConsoleInput");
			Log.Current.Info("Running; press Enter or Ctrl+C to stop");
			stop.Wait();
			Stop();
			return 0;
		}

		// Mono ends the process on SIGTERM without ProcessExit (and a background job ignores SIGINT); its Mono.Posix (loaded at run time, so the build
		// needs no reference to it) lets the run loop see the signal.
		static void WatchTerminateSignal(ManualResetEventSlim stop)
		{
			try
			{
				var posix = Assembly.Load("Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
				foreach (var name in new[] { "SIGTERM", "SIGINT" })
				{
					var signal = (WaitHandle) Activator.CreateInstance(posix.GetType("Mono.Unix.UnixSignal", true), Enum.Parse(posix.GetType("Mono.Unix.Native.Signum", true), name));
					Threading.Threads.StartBackgroundThread(() =>
					{
						signal.WaitOne();
						stop.Set();
					}, name);
				}
			}
			catch (Exception exception)
			{
				Log.Current.Debug(exception, "No signal watch");
			}
		}
	}
}
