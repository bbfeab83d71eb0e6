using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using QuabeNix.Data;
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
