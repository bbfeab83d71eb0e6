/*
 * Runs RepositoryTestThread passes by hand over the default repository and checks which files it
 * lists as unused. The first pass scans; later passes keep the old list until IsUnusedFilesTest
 * asks for a new scan.
 */
using System.IO;
using QuabeNix.ZALVOTODeploy;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class RepositoryTestThreadTests
	{
		[Fact]
		public void UnusedFilesAreReportedAtFirstPassAndAgainOnlyWhenRequested()
		{
			var folder = TestData.NewDataFolder();
			// No Path setting: the default repository, which $(Repository) names too.
			var repo = Directory.CreateDirectory(Path.Combine(folder, "ZALVOTO Deploy", "Repository", "app")).Parent.FullName;
			File.WriteAllText(Path.Combine(repo, "app", "setup.msi"), "x");
			File.WriteAllText(Path.Combine(repo, "old.txt"), "x");
			// The step points at setup.msi through $(Repository), so only old.txt is unreferenced.
			DeployDb.Execute("insert into PackageSteps (PackageDefinitionId, Type, FilePath) values (1, 'Install', '$(Repository)/app/setup.msi')");
			var thread = new RepositoryTestThread();
			try
			{
				string Unused() => string.Join(",", DeployDb.Rows("select Path from UnusedFiles order by Path").ConvertAll(row => Path.GetFileName((string) row[0])));
				TestData.RunPass(thread);
				Assert.Equal("old.txt", Unused());

				File.WriteAllText(Path.Combine(repo, "new.txt"), "x");
				TestData.RunPass(thread);
				// Without a request, new.txt is not picked up and the stored list stays as it was.
				Assert.Equal("old.txt", Unused());

				RepositorySettings.Current.IsUnusedFilesTest = true;
				TestData.RunPass(thread);
				Assert.Equal("new.txt,old.txt", Unused());
				// The pass that served the request also clears the flag.
				Assert.False(RepositorySettings.Current.IsUnusedFilesTest);
			}
			finally
			{
				TestData.Forget(thread, RepositorySettings.Current.PropertyChanged);
			}
		}
	}
}
