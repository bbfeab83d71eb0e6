/*
 * Integration commands, each taking a Transfer request and returning a Transfer reply. They use
 * DeployDb or the data managers to list a computer's deployments and to create packages and
 * deployments. They also keep the ConsoleUsers table and the RBAC setting in step with role
 * changes, and pass scan notices on to a static event. Commands that only record something reply
 * with TransferNull.
 */
using System;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Integration;
using QuabeNix.Performance;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Packages;

namespace QuabeNix.ZALVOTODeploy.Integration
{
	// {Computer} -> [{DeploymentId, PackageName, Status, ComputerStatus}]
	public sealed class GetComputerDeployments : IntegrationCommand
	{
		/// <summary>
		/// Name and HostName use NOCASE, so the computer matches in any case; statuses are sent as
		/// enum names.
		/// </summary>
		public override Transfer Execute(Transfer request) => TransferJson.From(DeployDb.Rows(@"select d.DeploymentId, d.PackageName, d.Status, c.Status as ComputerStatus
				from DeploymentComputers c join Deployments d on d.DeploymentId = c.DeploymentId where c.Name = @0 or c.HostName = @0 order by d.DeploymentId",
				request["Computer"].StringValue)
			.Select(row => new
			{
				DeploymentId = row.Get<int>("DeploymentId"), PackageName = row.Get<string>("PackageName"),
				Status = row.Get<DeploymentStatus>("Status").ToString(), ComputerStatus = row.Get<DeploymentComputerStatus>("ComputerStatus").ToString(),
			}));
	}

	// {Name, Path?, Steps: [{Type: Install|Command|NestedPackage, Title, FilePath, CommandText, TargetPackageDefinitionId}]} -> {PackageId}
	public sealed class CreatePackage : IntegrationCommand
	{
		public override Transfer Execute(Transfer request)
		{
			var definition = new PackageDefinition();
			// A missing Steps list gives a package with no steps; each step's fields are looked up
			// by name in its item.
			definition.Steps.AddRange((request["Steps"]?.ListItems ?? Enumerable.Empty<Transfer>()).Select(item => PackageDefinitionDataManager.CreateStep(name => item[name]?.StringValue)));
			var name = request["Name"].StringValue;
			// Path defaults to Name when it is absent.
			return TransferJson.From(new { PackageId = PackageDataManager.Current.Create(name, request["Path"]?.StringValue ?? name, definition).Value });
		}
	}

	// {PackageId, Computers: [names]} -> {DeploymentId}; the deployment runs as any queued one.
	public sealed class Deploy : IntegrationCommand
	{
		readonly IDeploymentDataManager _deployments;

		public Deploy(IDeploymentDataManager deployments) => _deployments = deployments;

		public override Transfer Execute(Transfer request)
		{
			// int.Parse throws on a non-numeric PackageId.
			var packageId = new PackageId(int.Parse(request["PackageId"].StringValue));
			// Passes no schedule, so there is no schedule id or credentials; Create drops names
			// repeated in another case.
			var deployment = _deployments.Create(null, packageId, request["Computers"].ListItems.Select(item => new TargetComputer(item.StringValue)).ToList());
			// Save sets deployment.Id and notifies Inserted subscribers, so the reply carries the
			// new id.
			_deployments.Save(deployment);
			return TransferJson.From(new { DeploymentId = deployment.Id.Value });
		}
	}

	// A list of {HostName} the sibling scanned.
	public sealed class NotifyScanFinished : IntegrationCommand
	{
		public static event Action<Transfer> ScanFinished;

		public override Transfer Execute(Transfer request)
		{
			// Hands the raw request to every subscriber; with none, the notice goes nowhere.
			ScanFinished?.Invoke(request);
			return new TransferNull();
		}
	}

	// The console users and groups this product knows, with their roles: ConsoleUsers(Name, IsGroup, Role).
	public sealed class GetConsoleUserNames : IntegrationCommand
	{
		public override Transfer Execute(Transfer request) => Names(false);

		/// <summary>
		/// false lists users and true lists groups, sorted by name.
		/// </summary>
		internal static Transfer Names(bool groups) => TransferJson.From(DeployDb.Rows("select Name from ConsoleUsers where IsGroup = @0 order by Name", groups).Select(row => row.Get<string>("Name")));
	}

	public sealed class GetConsoleUserGroups : IntegrationCommand
	{
		public override Transfer Execute(Transfer request) => GetConsoleUserNames.Names(true);
	}

	// {Name, IsGroup, Role}; no role removes the user or group.
	public sealed class NotifyRBACUserRoleChanged : IntegrationCommand
	{
		public override Transfer Execute(Transfer request)
		{
			var role = request["Role"]?.StringValue;
			// Insert or replace keys on Name, which is NOCASE, so an existing name given in any
			// case has its row replaced; IsGroup defaults to false.
			if (role.IsEmpty())
				DeployDb.Execute("delete from ConsoleUsers where Name = @0", request["Name"].StringValue);
			else
				DeployDb.Execute("insert or replace into ConsoleUsers (Name, IsGroup, Role) values (@0, @1, @2)", request["Name"].StringValue, request["IsGroup"]?.BoolValue ?? false, role);
			return new TransferNull();
		}
	}

	// {Role, NewRole}: a renamed role, or without NewRole a deleted one, whose users and groups go with it.
	public sealed class NotifyRoleChanged : IntegrationCommand
	{
		public override Transfer Execute(Transfer request)
		{
			var newRole = request["NewRole"]?.StringValue;
			// Both statements take the same arguments; the delete uses only @0.
			DeployDb.Execute(newRole.IsEmpty() ? "delete from ConsoleUsers where Role = @0" : "update ConsoleUsers set Role = @1 where Role = @0", request["Role"].StringValue, newRole);
			return new TransferNull();
		}
	}

	// {IsEnabled}
	public sealed class NotifyRBACStateChanged : IntegrationCommand
	{
		public override Transfer Execute(Transfer request)
		{
			// Stores True or False as text, which GetRBACIsEnabled parses back.
			DatabaseManager.Current.WriteSetting(GetRBACIsEnabled.Setting, request["IsEnabled"].BoolValue.ToString());
			return new TransferNull();
		}
	}

	public sealed class GetRBACIsEnabled : IntegrationCommand
	{
		internal const string Setting = "RBAC.IsEnabled";

		/// <summary>
		/// A missing or unparsable setting reads as disabled.
		/// </summary>
		public override Transfer Execute(Transfer request) => TransferJson.From(bool.TryParse(DatabaseManager.Current.ReadSetting(Setting), out var enabled) && enabled);
	}

	public sealed class GetPerformanceSnapshot : IntegrationCommand
	{
		/// <summary>
		/// Resolves the provider on every call.
		/// </summary>
		public override Transfer Execute(Transfer request) => Program.Info.Resolve<IPerformanceSnapshotProvider>().GetSnapshot();
	}
}
