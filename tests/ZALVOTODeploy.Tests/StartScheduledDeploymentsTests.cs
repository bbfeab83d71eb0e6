/*
 * Tests the thread that starts time-triggered schedules. Each due schedule is started once, with
 * one deployment per package that carries all of its targets, and a failing save is recorded on
 * the schedule. Run builds the thread, hands it to the test and afterwards unsubscribes it from
 * the schedule events it listens to. The tests run passes by hand around a start time two seconds
 * ahead.
 */
using System;
using System.Threading;
using QuabeNix;
using QuabeNix.Data;
using QuabeNix.ZALVOTODeploy;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class StartScheduledDeploymentsTests
	{
		// Saving a deployment of package 3 fails in the database.
		static void AddPackages() => DeployDb.Execute("insert into PackageDefinitions (PackageDefinitionId) values (1); " +
			"insert into Packages (PackageId, Name, PackageDefinitionId) values (1, 'P1', 1), (2, 'P2', 1), (3, 'P3', 1); " +
			"create trigger Full before insert on Deployments when new.PackageId = 3 begin select raise(abort, 'disk full'); end");

		static void AddSchedule(int id, DateTime start, string targets, params int[] packages)
		{
			// LastError starts filled with an old error, so a clean start must clear it.
			DeployDb.Execute("insert into Schedules (ScheduleId, Name, LastError) values (@0, 'S', @1); insert into ScheduleTriggers (ScheduleId, StartTime) values (@0, @2)",
				id, Error.Create(new Exception("old")), start);
			// targets is a comma-separated list that gives one target row per name.
			foreach (var target in targets.Split(','))
				DeployDb.Execute("insert into ScheduleTargets (ScheduleId, Name) values (@0, @1)", id, target);
			foreach (var package in packages)
				DeployDb.Execute("insert into SchedulePackages (ScheduleId, PackageId) values (@0, @1)", id, package);
		}

		static void Run(Action<StartScheduledDeployments> test)
		{
			var thread = new StartScheduledDeployments(ScheduleDataManager.Current, DeploymentDataManager.Current);
			try
			{
				test(thread);
			}
			finally
			{
				// Binds the thread's private ScheduleChanged by name; removing it from all three
				// events stops the thread reacting to schedule changes in later tests.
				var changed = (Action<ScheduleId>) Delegate.CreateDelegate(typeof(Action<ScheduleId>), thread, "ScheduleChanged");
				ScheduleDataManager.Current.Inserted.Published -= changed;
				ScheduleDataManager.Current.Updated.Published -= changed;
				ScheduleDataManager.Current.Deleted.Published -= changed;
			}
		}

		static int Count(string sql) => DeployDb.Value<int>("select count(*) from " + sql);

		[Fact]
		public void DueScheduleStartsOnceAtItsTimeWithEachPackageAndItsComputers()
		{
			TestData.NewDataFolder();
			AddPackages();
			var due = DateTime.Now.AddSeconds(2);
			AddSchedule(1, due, "PC1,PC2,PC3", 1, 2);
			AddSchedule(2, due, "PC1", 1, 99);
			using (TestData.Enterprise())
				Run(thread =>
				{
					TestData.RunPass(thread);
					// The start time is still two seconds away, so nothing starts yet.
					Assert.Equal(0, Count("Deployments"));

					// Sleeps until 200 ms past the start time.
					Thread.Sleep(due - DateTime.Now + TimeSpan.FromMilliseconds(200));
					TestData.RunPass(thread);
					Assert.Equal(2, Count("Deployments where ScheduleId = 1 and PackageId in (1, 2)"));
					// Two packages times three targets gives six computer rows.
					Assert.Equal(6, Count("DeploymentComputers c join Deployments d using (DeploymentId) where d.ScheduleId = 1 and c.Name in ('PC1', 'PC2', 'PC3')"));
					// Package 99 does not exist, so schedule 2 gets only package 1's deployment.
					Assert.Equal(1, Count("Deployments where ScheduleId = 2 and PackageId = 1"));
					Assert.Equal(0, Count("Schedules where LastError is not null"));

					TestData.RunPass(thread);
					// The total stays at three, because a schedule that has already started is not
					// started again.
					Assert.Equal(3, Count("Deployments"));
				});
		}

		[Fact]
		public void FailingScheduleRecordsItsErrorAndOneInsertedWhileRunningStillStarts()
		{
			TestData.NewDataFolder();
			AddPackages();
			var due = DateTime.Now.AddSeconds(2);
			AddSchedule(1, due, "PC1", 3);
			using (TestData.Enterprise())
				Run(thread =>
				{
					TestData.RunPass(thread);
					// Added after the cache was filled: only the Inserted event (published by whoever writes schedules) brings it in.
					AddSchedule(2, due, "PC2", 1);
					((NotifyPublisher<ScheduleId>) ScheduleDataManager.Current.Inserted).Publish(new ScheduleId(2));

					Thread.Sleep(due - DateTime.Now + TimeSpan.FromMilliseconds(200));
					TestData.RunPass(thread);
					// The trigger aborts the save of package 3, so schedule 1 records the error
					// and gets no deployment.
					Assert.Contains("disk full", DeployDb.Value<string>("select LastError from Schedules where ScheduleId = 1"));
					Assert.Equal(0, Count("Deployments where ScheduleId = 1"));
					Assert.Equal(1, Count("DeploymentComputers c join Deployments d using (DeploymentId) where d.ScheduleId = 2 and c.Name = 'PC2'"));
				});
		}
	}
}
