/*
 * Drives the library update thread and the auto-deploy approval thread one pass at a time and
 * checks which library version the auto-download package ends up approved on. package() returns
 * "version definition" for the single package: "11 " means version 11 with no definition yet.
 * approved(id) builds the same text from the definition that version id was given. The run goes
 * through the approval modes in order: Manual, then Delayed, then Immediate. Each mode is checked
 * against versions 12 and 13 as the library file adds them.
 */
using System;
using QuabeNix.ZALVOTODeploy;
using Xunit;
using static ZALVOTODeploy.Tests.UpdatePackageLibraryTests;

namespace ZALVOTODeploy.Tests
{
	public class AutoDeployVersionApprovalTests
	{
		[Fact]
		public void NewLibraryVersionIsApprovedByTheApprovalMode()
		{
			var folder = TestData.NewDataFolder();
			var server = new Server();
			server.Start();
			try
			{
				var library = "<Package Id='1' Name='7-Zip'>" + Version(11, "2023-06-20") + Version(12, "2024-08-11");
				WriteLibrary(folder, library + "</Package>");
				TestData.RunPass(Thread<UpdatePackageLibrary>());
				// The package starts on library version 11 with auto-download on and no
				// definition.
				DeployDb.Execute("insert into Packages (Name, LibraryPackageId, LibraryPackageVersionId, IsAutoDownload) values ('7-Zip', 1, 11, 1)");
				var approval = Thread<AutoDeployVersionApproval>();
				Func<string> package = () => DeployDb.Value<string>("select LibraryPackageVersionId || ' ' || ifnull(PackageDefinitionId, '') from Packages");
				Func<int, string> approved = id => id + " " + DeployDb.Value<int>("select PackageDefinitionId from LibraryPackageVersions where LibraryPackageVersionId = @0", id);

				// Manual (the default) never approves.
				TestData.RunPass(approval);
				Assert.Equal("11 ", package());

				var settings = AutoDeployDefaultSettings.Current;
				settings.ApprovalMode = AutoDeployApprovalMode.Delayed;
				settings.DelayedApprovalTimeSpan = TimeSpan.FromHours(1);
				TestData.RunPass(approval);
				// Delayed mode with a one-hour delay: version 12 was only just created, so nothing
				// is approved yet.
				Assert.Equal("11 ", package());
				// Backdating Created by two hours puts every version past the one-hour delay, so
				// the next pass moves the package to 12.
				DeployDb.Execute("update LibraryPackageVersions set Created = @0", DateTime.Now.AddHours(-2));
				TestData.RunPass(approval);
				Assert.Equal(approved(12), package());

				WriteLibrary(folder, library + Version(13, "2025-01-05") + "</Package>");
				TestData.RunPass(Thread<UpdatePackageLibrary>());
				TestData.RunPass(approval);
				// Version 13 was created just now and is still inside the delay, so the package
				// stays on 12.
				Assert.Equal(approved(12), package());
				settings.ApprovalMode = AutoDeployApprovalMode.Immediate;
				// Immediate mode approves 13 on the very next pass, without waiting for the delay.
				TestData.RunPass(approval);
				Assert.Equal(approved(13), package());

				// A version whose definition is not made yet is left for a later pass.
				DeployDb.Execute("insert into LibraryPackageVersions (LibraryPackageVersionId, LibraryPackageId, Released) values (14, 1, '2025-06-01')");
				TestData.RunPass(approval);
				Assert.Equal(approved(13), package());
			}
			finally
			{
				server.Stop();
			}
		}
	}
}
