using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuabeNix.Data;
using QuabeNix.License;
using QuabeNix.Service;
using QuabeNix.ZALVOTODeploy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVOTODeploy.Tests
{
	/// <summary>
	/// Points the program at a new data folder with a fresh database, as its start would.
	/// </summary>
	internal static class TestData
	{
		public static string NewDataFolder()
		{
			var folder = Path.Combine(Path.GetTempPath(), "zd-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Environment.SetEnvironmentVariable("QUABENIX_PROGRAMDATA", folder);
			// Program's static constructor makes the registrations the server starts from.
			Assert.NotNull(Program.Info);
			DatabaseManager.Initialize(new DeploySchema());
			return folder;
		}

		/// <summary>
		/// Runs one pass of a service thread, as its timer would.
		/// </summary>
		public static void RunPass(ServiceThread thread) =>
			typeof(ServiceThread).GetMethod("Execute", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(thread, null);

		/// <summary>
		/// Loads an enterprise licence in memory for the test's own call; disposing returns to free mode.
		/// </summary>
		public static IDisposable Enterprise()
		{
			ProductLicense.Current.LoadLicenseInMemory(new AALicense { Id = Guid.NewGuid(), IsValid = true, IsEnterprise = true });
			return new Restore();
		}

		sealed class Restore : IDisposable
		{
			public void Dispose() => ProductLicense.Current.LoadLicenseInMemory(null);
		}

		/// <summary>
		/// Takes the handlers of a thread a test built off the given publishers.
		/// </summary>
		public static void Forget(ServiceThread thread, params PropertyChangedPublisher[] publishers)
		{
			foreach (var publisher in publishers)
			{
				var handlers = (Delegate) typeof(PropertyChangedPublisher).GetField("Published", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(publisher);
				foreach (var handler in handlers?.GetInvocationList().Where(h => h.Target == thread) ?? Enumerable.Empty<Delegate>())
				{
					publisher.Published -= (PropertyChangedEventHandler) handler;
				}
			}
		}

		public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting for " + what);
				Thread.Sleep(100);
			}
		}
	}
}
