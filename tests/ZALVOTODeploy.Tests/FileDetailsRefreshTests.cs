/*
 * Checks that the file details refresh follows a step file given as $(Repository)/app.msi. A
 * change, a deletion and a move of the repository setting to a new folder must each show up in the
 * stored detail. Refresh exposes the protected start-up and lets the test dispose the repository
 * watcher; the test then drives its passes by hand. Because the watcher starts on a thread of its
 * own, each check rewrites the file and runs passes until the change is seen, with a 10-second
 * limit.
 */
using System.IO;
using System.Linq;
using QuabeNix.FileDetail;
using QuabeNix.ZALVOTODeploy;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class FileDetailsRefreshTests
	{
		sealed class Refresh : FileDetailsRefresh
		{
			public void Init() => PostInitialize();
			public void Close() => RepositoryWatcher.Dispose();
		}

		[Fact]
		public void WatcherRefreshesTheUsedFileOnChangeAndDeletionAndFollowsANewRepositoryPath()
		{
			var folder = TestData.NewDataFolder();
			var repo = Directory.CreateDirectory(Path.Combine(folder, "repo")).FullName;
			var other = Directory.CreateDirectory(Path.Combine(folder, "other")).FullName;
			var file = Path.Combine(repo, "app.msi");
			File.WriteAllBytes(file, new byte[100]);
			RepositorySettings.Current.Path = repo;
			// The step's path uses $(Repository), so its detail must follow
			// RepositorySettings.Current.Path. That is why changing the path below moves the
			// watched folder.
			DeployDb.Execute("insert into PackageSteps (PackageDefinitionId, Type, FilePath) values (1, 'Install', '$(Repository)/app.msi')");
			var thread = new Refresh();
			try
			{
				thread.Init();
				FileDetail Detail() => FileDetailServer.Current.OpenAll().Single();
				Assert.True(Detail().Exists);
				Assert.Equal(100, Detail().Size);
				// The first pass refills every detail; later ones refresh only what the watcher queued. The
				// watcher starts on a thread of its own, so a file is written until its change is seen.
				TestData.RunPass(thread);
				bool Sees(string path, int size)
				{
					File.WriteAllBytes(path, new byte[size]);
					TestData.RunPass(thread);
					return Detail().Size == size;
				}
				TestData.WaitFor(() => Sees(file, 200), "the change", 10);
				File.Delete(file);
				// A deleted file must report Exists as false and a null size, not its old size of
				// 200.
				TestData.WaitFor(() => { TestData.RunPass(thread); return !Detail().Exists && Detail().Size == null; }, "the deletion", 10);

				RepositorySettings.Current.Path = other;
				// After the path changes, writes under the old folder no longer count. The file
				// written in the new folder, at 300 bytes, must be the one that is seen.
				TestData.WaitFor(() => Sees(Path.Combine(other, "app.msi"), 300), "a change under the new path", 10);
			}
			finally
			{
				thread.Close();
				TestData.Forget(thread, RepositorySettings.Current.PropertyChanged, PerformanceSettings.Current.PropertyChanged);
			}
		}
	}
}
