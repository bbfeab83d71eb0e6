/*
 * Tests the Spiceworks cache thread against a JSON file used as the host and against an
 * unreachable address. A subclass exposes the protected CanExecute, so each test can ask whether a
 * pass is due without running one. The first test covers a full sync and a single-group refresh;
 * the second covers the error state and what makes the next try due.
 */
using System;
using System.IO;
using QuabeNix.Spiceworks;
using QuabeNix.ZALVOTODeploy;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class SpiceworksCacheThreadTests
	{
		sealed class Cache : SpiceworksCacheThread
		{
			/// <summary>
			/// True when CanExecute says the next pass would run.
			/// </summary>
			public bool Due => CanExecute();
		}

		static SpiceworksSettings Settings => SpiceworksSettings.Current;

		static Cache Start(string host)
		{
			// HostName takes a file path in the first test and an unreachable URL in the second.
			Settings.HostName = host;
			Settings.Port = 8080;
			Settings.UserName = "admin";
			Settings.Password = "secret";
			Settings.IsEnabled = true;
			return new Cache();
		}

		static string Document(string servers, string desktops) =>
			"{\"Groups\":[{\"Id\":1,\"Name\":\"Servers\",\"Computers\":[" + servers + "]},{\"Id\":2,\"Name\":\"Desktops\",\"Computers\":[" + desktops + "]}]}";

		/// <summary>
		/// The sorted, comma-joined names of the cached computers in one group.
		/// </summary>
		static string Computers(int group) => string.Join(",", DeployDb.Rows("select Name from SpiceworksComputers where SpiceworksCollectionId = @0 order by Name", group).ConvertAll(row => row[0]));

		[Fact]
		public void FullSyncFillsTheCacheThenASingleGroupRequestRefreshesOnlyThatGroup()
		{
			var json = Path.Combine(TestData.NewDataFolder(), "spiceworks.json");
			File.WriteAllText(json, Document("{\"Id\":10,\"Name\":\"SRV1\"},{\"Id\":11,\"Name\":\"SRV2\"}", "{\"Id\":20,\"Name\":\"PC1\"}"));
			var thread = Start(json);
			try
			{
				Assert.True(thread.Due);
				TestData.RunPass(thread);
				Assert.Equal(2, new SpiceworksCache().Groups.Count);
				Assert.Equal(3, SpiceworksComputer.Count());
				Assert.Equal(2, Settings.SyncedGroups);
				Assert.Equal(3, Settings.SyncedComputers);
				Assert.NotNull(Settings.LastSync);
				Assert.True(Settings.SyncError.IsEmpty);
				Assert.Null(Settings.SyncErrorTime);
				Assert.Equal(2, DeployDb.Value<int>("select count(*) from Stats where Key = 'SC'"));
				Assert.False(thread.Due);

				// A cached group without a name is fetched again before its computers are read.
				File.WriteAllText(json, Document("{\"Id\":10,\"Name\":\"SRV1\"}", "{\"Id\":20,\"Name\":\"PC1\"},{\"Id\":21,\"Name\":\"PC2\"}"));
				DeployDb.Execute("update SpiceworksGroups set Name = null where SpiceworksCollectionId = 2");
				// Requesting one group makes the thread due even though the full sync has just
				// run.
				Settings.RequestGroupSync = new SpiceworksCollectionId(2);
				Assert.True(thread.Due);
				TestData.RunPass(thread);
				Assert.Null(Settings.RequestGroupSync);
				Assert.Equal("Desktops", new SpiceworksCache().Groups[new SpiceworksCollectionId(2)].Name);
				Assert.Equal("PC1,PC2", Computers(2));
				// Group 1 keeps SRV2 although the file dropped it, because only group 2 was
				// refreshed; SyncedComputers becomes 2 + 2 = 4.
				Assert.Equal("SRV1,SRV2", Computers(1));
				Assert.Equal(4, Settings.SyncedComputers);
			}
			finally
			{
				TestData.Forget(thread, Settings.PropertyChanged);
			}
		}

		[Fact]
		public void AnUnreachableServerSetsTheErrorAndTheNextTryWaitsAnIntervalOrAHostChange()
		{
			TestData.NewDataFolder();
			var thread = Start("http://127.0.0.1:1/");
			try
			{
				TestData.RunPass(thread);
				Assert.False(Settings.SyncError.IsEmpty);
				Assert.NotNull(Settings.SyncErrorTime);
				Assert.Null(Settings.LastSync);
				Assert.False(thread.Due);
				// Back-dating the error by the sync interval plus a minute makes a retry due.
				Settings.SyncErrorTime = DateTime.Now - Settings.SyncInterval - TimeSpan.FromMinutes(1);
				Assert.True(thread.Due);

				Settings.HostName = "http://127.0.0.1:2/";
				// Changing the host name leaves the thread not due despite the old error time; a
				// manual sync request then makes it due.
				Assert.False(thread.Due);
				Settings.DoManualSync = true;
				Assert.True(thread.Due);
			}
			finally
			{
				TestData.Forget(thread, Settings.PropertyChanged);
			}
		}
	}
}
