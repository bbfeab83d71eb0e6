/*
 * Defines the package model that is stored, streamed and turned into runner steps: typed ids, copy
 * and condition modes, PackageDefinition with its steps and collection conditions, and the step
 * classes. Each PackageStep subtype chooses its runner step in GetRunnerStep. The runner step
 * keeps a reference to its step, so conditions added later are still seen. Collection conditions
 * resolve through Program.Info into an ICondition; on the server that is
 * ServerCollectionCondition, which asks the inventory sibling whether the target is a member.
 */
using System;
using System.Collections.Generic;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Runner;
using QuabeNix.Serialization;
using QuabeNix.ZALVOTODeploy.Integration;

namespace QuabeNix.ZALVOTODeploy.Packages
{
	[Serializable] public sealed class PackageId : TypedId { public PackageId(int value) : base(value) { } }
	[Serializable] public sealed class PackageDefinitionId : TypedId { public PackageDefinitionId(int value) : base(value) { } }
	[Serializable] public sealed class PackageStepId : TypedId { public PackageStepId(int value) : base(value) { } }

	// PackageDefault lets the server run the files from the repository share.
	public enum CopyMode { PackageDefault = 0, CopyToTarget = 1 }

	/// <summary>
	/// DisableCondition makes the tester report IsEnabled false.
	/// </summary>
	public enum CollectionConditionMode { DisableCondition = 0, OnlyDeployWhenMembershipIs = 1, DoNotDeployWhenMembershipIs = 2 }

	public interface ICollectionCondition
	{
		CollectionConditionMode ConditionMode { get; }
		ZALVOTOInventoryCollectionId InventoryCollectionId { get; }
	}

	public interface IConvertiblePackageStep
	{
		PackageStepId Id { get; }
		IStep GetRunnerStep();
		void AddRuntimeCondition(ICondition condition);
	}

	public interface IPackageDefinitionRepository
	{
		PackageDefinition Open(PackageDefinitionId id);
		RunAsUser? GetRunAs(PackageDefinitionId id);
	}

	[Streamable]
	public sealed class PackageDefinition
	{
		/// <summary>
		/// Used whenever Timeout is zero or negative.
		/// </summary>
		const int DefaultTimeout = 60;
		/// <summary>
		/// Published by the data managers after a new definition and the row that owns it are
		/// written.
		/// </summary>
		public static readonly NotifyPublisher<PackageDefinition> Inserted = new NotifyPublisher<PackageDefinition>();
		public static readonly NotifyPublisher<PackageDefinition> Updated = new NotifyPublisher<PackageDefinition>();

		[Streamable] public PackageDefinitionId Id { get; set; }
		[Streamable] public int Timeout { get; set; }
		[Streamable] public CopyMode ActualCopyMode { get; set; }
		[Streamable] public bool ActualScanAfterDeployment { get; set; }
		[Streamable] public InventoryScanProfileId ActualInventoryScanProfileId { get; set; }
		[Streamable] public RunAsUser? RunAs { get; set; }
		[Streamable] public bool HasBeenModified { get; set; }
		[Streamable] public List<IConvertiblePackageStep> Steps { get; set; } = new List<IConvertiblePackageStep>();
		[Streamable] public List<PackageCondition> Conditions { get; set; } = new List<PackageCondition>();

		/// <summary>
		/// Timeout 0 gives 60; Timeout 120 gives 120.
		/// </summary>
		public int ActualTimeout => Timeout > 0 ? Timeout : DefaultTimeout;

		/// <summary>
		/// Null when no definition row has this id.
		/// </summary>
		[CanBeNull] public static PackageDefinition Open(PackageDefinitionId id) => PackageDefinitionDataManager.Current.Open(id);

		// Takes everything but the id, e.g. the definition of a downloaded library package.
		public void UpdateFrom(PackageDefinition source)
		{
			// HasBeenModified is left as it was, as well as the id.
			Timeout = source.Timeout;
			ActualCopyMode = source.ActualCopyMode;
			ActualScanAfterDeployment = source.ActualScanAfterDeployment;
			ActualInventoryScanProfileId = source.ActualInventoryScanProfileId;
			RunAs = source.RunAs;
			// Both lists are taken by reference, so the two definitions then share them, and a
			// step added to one appears in the other.
			Steps = source.Steps;
			Conditions = source.Conditions;
		}
	}

	[Streamable]
	public sealed class PackageCondition : ICollectionCondition
	{
		[Streamable] public CollectionConditionMode ConditionMode { get; set; }
		[Streamable] public ZALVOTOInventoryCollectionId InventoryCollectionId { get; set; }
		/// <summary>
		/// Resolves the registered ICondition for an ICollectionCondition, passing this condition
		/// in.
		/// </summary>
		public ICondition ConditionTester => Program.Info.Resolve<ICollectionCondition, ICondition>(this);
	}

	// The server's tester of a collection condition, registered by DeployProgramInfo as the ICondition made from
	// an ICollectionCondition (an agent registers its own): asks the inventory whether the target is a member.
	[Streamable]
	public sealed class ServerCollectionCondition : ICondition
	{
		[UsedImplicitly] ServerCollectionCondition() { }
		/// <summary>
		/// Mode and collection id are copied here, so later changes to the source condition do not
		/// reach this tester.
		/// </summary>
		public ServerCollectionCondition(ICollectionCondition condition) => (Mode, CollectionId) = (condition.ConditionMode, condition.InventoryCollectionId);
		[Streamable] CollectionConditionMode Mode { get; set; }
		[Streamable] ZALVOTOInventoryCollectionId CollectionId { get; set; }
		public bool IsEnabled => Mode != CollectionConditionMode.DisableCondition;
		public bool RequiresTarget => true;

		public ITestResult Test(ITargetInfo target)
		{
			try
			{
				// A null reply, meaning the sibling is missing, is turned into an exception so it
				// falls into the catch below.
				bool memberOf = ZALVOTOInventoryInstallation.Send("GetComputerIsMemberOfCollection", new { CollectionId = CollectionId?.Value, target.HostName })?.BoolValue
					?? throw new InvalidOperationException("ZALVOTO Inventory is not installed");
				// OnlyDeployWhenMembershipIs passes only for a member; DoNotDeployWhenMembershipIs
				// compares against false, so it passes only for a non-member. For host pc1 the
				// failure text reads "pc1 is member…" or "pc1 is not member…".
				return memberOf == (Mode == CollectionConditionMode.OnlyDeployWhenMembershipIs) ? TestResult.Passed()
					: TestResult.Failed(DeployAppStrings.Condition_Display_Collection_Membership, $"{target.HostName} is {(memberOf ? "" : "not ")}member of the Inventory collection");
			}
			catch (Exception ex)
			{
				// Any failure becomes a failed result instead of escaping; unwrapping makes the
				// message show the inner cause.
				ex = ex.StripWrapperExceptions();
				Log.Current.Warning(ex);
				return TestResult.Failed("Unable to Verify Collection Membership Condition", ex.Message);
			}
		}
	}

	// A plain PackageStep is a command step.
	[Streamable]
	public class PackageStep : IConvertiblePackageStep
	{
		[Streamable] public PackageStepId Id { get; set; }
		[Streamable] public string Title { get; set; }
		[Streamable] public string FilePath { get; set; }
		[Streamable] public string CommandText { get; set; }
		/// <summary>
		/// A live list: runtime conditions are appended here and read by the runner step through
		/// its reference.
		/// </summary>
		[Streamable] public List<ICondition> Conditions { get; set; } = new List<ICondition>();

		public virtual IStep GetRunnerStep() => new PackageRunnerStep(this);
		public void AddRuntimeCondition(ICondition condition) => Conditions.Add(condition);
		/// <summary>
		/// A null id returns null without touching the database.
		/// </summary>
		[CanBeNull] public static PackageStep Open(PackageStepId id) => id == null ? null : PackageDefinitionDataManager.Current.OpenStep(id);
	}

	[Streamable]
	public sealed class InstallStep : PackageStep
	{
		public override IStep GetRunnerStep() => new InstallRunnerStep(this);
	}

	[Streamable]
	public sealed class NestedPackageStep : PackageStep
	{
		[Streamable] public PackageDefinitionId TargetPackageDefinitionId { get; set; }
		/// <summary>
		/// Filled only when the step is read from the database; steps built from files or requests
		/// leave it null.
		/// </summary>
		[Streamable] public PackageId TargetPackageId { get; set; }

		/// <summary>
		/// Loads the target definition fresh through the registered repository; null when that
		/// definition is gone.
		/// </summary>
		public IEnumerable<IConvertiblePackageStep> GetNestedSteps() => Program.Info.Resolve<IPackageDefinitionRepository>().Open(TargetPackageDefinitionId)?.Steps;
		public override IStep GetRunnerStep() => new NestedPackageRunnerStep(this);
	}

	// Conditions reads the package step's live list: the converter adds skip conditions after this
	// object is made.
	[Streamable]
	public class PackageRunnerStep : IStep
	{
		[UsedImplicitly] protected PackageRunnerStep() { }
		public PackageRunnerStep(PackageStep step) => Step = step;

		[Streamable] public PackageStep Step { get; private set; }
		[Streamable] public INestingStep NestedStepContainer { get; set; }
		/// <summary>
		/// An untitled install step with FilePath "setup.exe" shows "setup.exe"; CommandText is the
		/// last fallback.
		/// </summary>
		public string Title => Step.Title ?? Step.FilePath ?? Step.CommandText;
		public IEnumerable<ICondition> Conditions => Step.Conditions;
		public override string ToString() => Title;
	}

	[Streamable]
	public sealed class InstallRunnerStep : PackageRunnerStep
	{
		[UsedImplicitly] InstallRunnerStep() { }
		public InstallRunnerStep(InstallStep step) : base(step) { }
	}

	[Streamable]
	public sealed class NestedPackageRunnerStep : PackageRunnerStep, INestingStep
	{
		[UsedImplicitly] NestedPackageRunnerStep() { }
		/// <summary>
		/// The target package id is captured when the runner step is made.
		/// </summary>
		public NestedPackageRunnerStep(NestedPackageStep step) : base(step) => PackageId = step.TargetPackageId;
		[Streamable] public PackageId PackageId { get; private set; }
	}
}
