/*
 * Holds a snapshot of one step of a deployment on one computer, built from the runner's
 * IStepStatus and an optional earlier snapshot, and persists it to the DeploymentComputerSteps
 * table. The earlier snapshot supplies the database Id, nested package and output file so they
 * carry across updates, while every other value comes from the live step. The first Save inserts a
 * row and records its Id, and later Saves update that row. Equality compares every stored value.
 */
using System;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.Runner;


namespace QuabeNix.ZALVOTODeploy.Deployments
{
    internal class ComputerRunnerStep : IEquatable<ComputerRunnerStep>
    {
        readonly DeploymentComputerId _computerId;
        readonly DeploymentId _deploymentId;
        /// <summary>
        /// Id, NestedPackageId and Output are taken from source when it is given. Otherwise
        /// NestedPackageId comes from a nested package step definition, and Output is created only
        /// when the step has output. A non-empty Output from source is kept, so newer step output
        /// does not replace it.
        /// </summary>
        public ComputerRunnerStep([CanBeNull] ComputerRunnerStep source, IStepStatus step, DeploymentComputerId computerId,
                                  DeploymentId deploymentId)
        {
            _computerId = computerId;
            _deploymentId = deploymentId;
            Id = source?.Id;
            NestedPackageId = source?.NestedPackageId;
            if (NestedPackageId == null && step.Definition is NestedPackageRunnerStep nestedPackageRunnerStep)
            {
                NestedPackageId = nestedPackageRunnerStep.PackageId;
            }
            Number = step.Number;
            Output = source?.Output ?? StepOutputFile.Empty;
            if (Output.IsEmpty && step.Output.IsNotEmpty())
            {
                Output = new StepOutputFile(_computerId, step.Output);
            }
            CopyPercent = step.CopyPercent;
            Error = (Error) step.Error;
            CopyBytesPerSecond = step.CopyBytesPerSecond;
            Finished = step.Finished;
            IsEnabled = step.IsEnabled;
            Note = step.Note;
            StepRan = step.StepRan;
            IsFailed = step.IsFailed;
            ReturnCode = step.ReturnCode;
            RunAs = step.RunAs;
            Started = step.Started;
            Title = step.Title;
        }

        int CopyBytesPerSecond { get; }

        int CopyPercent { get; }

        Error Error { get; }

        DateTime? Finished { get; }

        public DeploymentComputerStepId Id { get; private set; }

        bool IsEnabled { get; }

        internal bool IsFailed { get; }

        PackageId NestedPackageId { get; }

        string Note { get; }

        bool StepRan { get; }

        string Number { get; }

        StepOutputFile Output { get; }

        int? ReturnCode { get; }

        RunAsUser? RunAs { get; }

        DateTime? Started { get; }

        string Title { get; }

        /// <summary>
        /// Compares every field, including both ids. Nullable dates and ReturnCode match when both
        /// are null.
        /// </summary>
        public bool Equals(ComputerRunnerStep other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return _computerId == other._computerId && _deploymentId == other._deploymentId && CopyBytesPerSecond == other.CopyBytesPerSecond
                   && CopyPercent == other.CopyPercent && Equals(Error, other.Error) && Finished.Equals(other.Finished) && Equals(Id, other.Id)
                   && IsEnabled == other.IsEnabled && IsFailed == other.IsFailed && Equals(NestedPackageId, other.NestedPackageId)
                   && string.Equals(Note, other.Note) && StepRan.Equals(other.StepRan) && string.Equals(Number, other.Number)
                   && Equals(Output, other.Output) && ReturnCode == other.ReturnCode && RunAs == other.RunAs && Started.Equals(other.Started)
                   && string.Equals(Title, other.Title);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ComputerRunnerStep) obj);
        }

        public override int GetHashCode()
        {
            // Hashes on Number alone. This stays consistent with Equals, because equal steps
            // always have equal Numbers.
            return Number.GetHashCode();
        }

        internal void Save(SqliteConnection db)
        {
            if (Id != null)
            {
                db.Execute(@"update DeploymentComputerSteps set ReturnCode = @1, Started = @2, Finished = @3,
                                     Error = @4, IsFailed = @5, OutputFile = @6, CopyBytesPerSecond = @7, CopyPercent = @8, Note = @9,
                                     NestedPackageId = @10, RunAs = @11, StepRan = @12
                                 where DeploymentComputerStepId = @0", Id, ReturnCode, Started, Finished, Error, IsFailed, Output.FileName,
                           CopyBytesPerSecond, CopyPercent, Note, NestedPackageId, RunAs, StepRan);
            }
            else
            {
                db.Insert("DeploymentComputerSteps",
                          @"DeploymentComputerId, Number, Title, ReturnCode, Started, Finished, Error, IsFailed, OutputFile, CopyBytesPerSecond, CopyPercent, Note, NestedPackageId, RunAs, StepRan",
                          _computerId, Number, Title, ReturnCode, Started, Finished, Error, IsFailed, Output.FileName, CopyBytesPerSecond,
                          CopyPercent, Note, NestedPackageId, RunAs, StepRan);
                Id = db.GetLastInsertId<DeploymentComputerStepId>();
                if (NestedPackageId != null && IsEnabled)
                {
                    DeploymentServer.Current.InsertNestedPackage(db, _deploymentId, NestedPackageId);
                }
            }
        }

        public override string ToString()
        {
            // Trim removes the separating space when Number or Title is empty.
            return (Number + " " + Title).Trim();
        }
    }
}
