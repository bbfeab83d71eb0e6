/*
 * Tests the package library update thread against a PackageLibrary.xml in the data folder, running
 * one pass at a time. The helpers here are shared with other test classes.
 */
using System.IO;
using System.Linq;
using QuabeNix.Service;
using QuabeNix.ZALVOTODeploy;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class UpdatePackageLibraryTests
	{
		/// <summary>
		/// A version element with its id, a version text of v plus the id, the release date and a
		/// download URL ending in the id.
		/// </summary>
		internal static string Version(int id, string released) => $"<Version Id='{id}' Version='v{id}' Released='{released}'><DownloadUrl>http://lib/{id}</DownloadUrl></Version>";

		internal static void WriteLibrary(string folder, string packages)
		{
			Directory.CreateDirectory(Path.Combine(folder, "Subscription"));
			File.WriteAllText(Path.Combine(folder, "Subscription", "PackageLibrary.xml"), $"<PackageLibrary>{packages}</PackageLibrary>");
		}

		/// <summary>
		/// Resolves the registered instance of a thread type without starting a server.
		/// </summary>
		internal static T Thread<T>() => Program.Info.ResolveAll<ServiceThread>().OfType<T>().Single();

		/// <summary>
		/// One "name version url hasDefinition" entry per version, ordered by version id; the
		/// trailing 1 means the version has a package definition.
		/// </summary>
		static string Library() => string.Join(",", DeployDb.Rows(@"select p.Name, v.LibraryPackageVersionId, v.DownloadUrl, v.PackageDefinitionId is not null as HasDefinition
			from LibraryPackages p join LibraryPackageVersions v on v.LibraryPackageId = p.LibraryPackageId order by 2").Select(row => string.Join(" ", row.ItemArray)));

		[Fact]
		public void FetchStoresTheLibraryTakesUpAChangeAndKeepsItWhenUnreachable()
		{
			var folder = TestData.NewDataFolder();
			var thread = Thread<UpdatePackageLibrary>();
			WriteLibrary(folder, "<Package Id='1' Name='7-Zip'>" + Version(11, "2023-06-20") + Version(12, "2024-08-11") + "</Package><Package Id='2' Name='Npp'>" + Version(21, "2024-01-01") + "</Package>");
			TestData.RunPass(thread);
			Assert.Equal("7-Zip 11 http://lib/11 1,7-Zip 12 http://lib/12 1,Npp 21 http://lib/21 1", Library());

			WriteLibrary(folder, "<Package Id='1' Name='7-Zip x64'>" + Version(13, "2025-01-05") + "</Package>");
			TestData.RunPass(thread);
			// The rename reaches the old versions and version 13 is added, while versions and
			// packages missing from the new file are kept.
			Assert.Equal("7-Zip x64 11 http://lib/11 1,7-Zip x64 12 http://lib/12 1,7-Zip x64 13 http://lib/13 1,Npp 21 http://lib/21 1", Library());

			File.Delete(Path.Combine(folder, "Subscription", "PackageLibrary.xml"));
			TestData.RunPass(thread);
			// With the file gone, the pass keeps the stored library, so four versions remain.
			Assert.Equal(4, DeployDb.Value<int>("select count(*) from LibraryPackageVersions"));
		}
	}
}
