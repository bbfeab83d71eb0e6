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
			DeployDb.Execute("insert into PackageSteps (PackageDefinitionId, Type, FilePath) values (1, 'Install', '$(Repository)/app.msi')");
			var thread = new Refresh();
			try
			{
				thread.Init();
				FileDetail Detail() => FileDetailServer.Current.OpenAll().Single();
				Assert.True(Detail().Exists);
				Assert.Equal(100, Detail().Size);
				// The first pass refills every detail; later ones refresh only what the watcher queued.
				TestData.RunPass(thread);
				File.WriteAllBytes(file, new byte[200]);
				TestData.WaitFor(() => { TestData.RunPass(thread); return Detail().Size == 200; }, "the change");
				File.Delete(file);
				TestData.WaitFor(() => { TestData.RunPass(thread); return !Detail().Exists && Detail().Size == null; }, "the deletion");

				RepositorySettings.Current.Path = other;
				TestData.WaitFor(() =>
				{
					File.WriteAllBytes(Path.Combine(other, "app.msi"), new byte[300]);
					TestData.RunPass(thread);
					return Detail().Size == 300;
				}, "a change under the new path", 10);
			}
			finally
			{
				thread.Close();
				TestData.Forget(thread, RepositorySettings.Current.PropertyChanged, PerformanceSettings.Current.PropertyChanged);
			}
		}
	}
}
