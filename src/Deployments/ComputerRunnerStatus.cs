/*
 * Holds an immutable snapshot of one computer's progress in a deployment: its status, error, start
 * and finish times and per-step states. The first constructor builds a starting snapshot with no
 * steps. The second builds the next snapshot from the previous one and a runner status, matching
 * steps by position. Equality compares all content, including steps, so a caller can tell whether
 * anything changed. Save writes the computer row, then saves only the steps that differ from the
 * prior snapshot at the same index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	internal sealed class ComputerRunnerStatus : IEquatable<ComputerRunnerStatus>
	{
		private readonly DeploymentComputerId _computerId;
		private readonly DeploymentId _deploymentId;
		private readonly DeploymentComputerStepId _errorStepId;
		private readonly IReadOnlyList<ComputerRunnerStep> _steps;
		private readonly DateTime? _finished;

		public ComputerRunnerStatus(
			DeploymentComputerId computerId,
			DeploymentId deploymentId,
			DeploymentComputerStatus status,
			Exception error = null
		)
		{
			_computerId = computerId;
			_deploymentId = deploymentId;
			Error = error;
			Status = status;
			_steps = EmptyArray<ComputerRunnerStep>.Instance;
			// A finish time is stamped only when the starting status is already Failed or
			// Successful, so IsFinished is true from the start in those cases.
			if (IsFailed || IsSuccessful)
			{
				_finished = DateTime.Now;
			}
		}

		public ComputerRunnerStatus(ComputerRunnerStatus source, Runner.IRunnerStatus status)
		{
			_computerId = source._computerId;
			_deploymentId = source._deploymentId;
			Error = status.Error;
			Started = status.Started;
			// A stage of 0 keeps the previous status; any other value is cast directly, so stage
			// numbers must line up with DeploymentComputerStatus values.
			Status = status.Stage == 0 ? source.Status : (DeploymentComputerStatus) status.Stage;
			_finished = status.Finished;
			// Each runner step is paired with the previous snapshot's step at the same index; if
			// the source has 2 steps and the runner reports 3, the third is built with null.
			_steps = status.Steps.Select((item, i) => new ComputerRunnerStep(source._steps.Skip(i).FirstOrDefault(), item, _computerId, _deploymentId)).ToArray();
			// Only the first failed step is recorded, and the id stays null when no step has
			// failed.
			_errorStepId = _steps.FirstOrDefault(item => item.IsFailed)?.Id;
		}

		public Exception Error { get; }
		public DeploymentComputerStatus Status { get; }
		public DateTime? Started { get; }

		public bool IsNotFinished
		{
			get {
				return !IsFinished;
			}
		}

		public bool IsFinished
		{
			get {
				return _finished != null;
			}
		}

		public bool IsSuccessful
		{
			get {
				return Status == DeploymentComputerStatus.Successful;
			}
		}

		public bool IsFailed
		{
			get {
				return Status == DeploymentComputerStatus.Failed;
			}
		}

		public bool Equals(ComputerRunnerStatus other)
		{
			if (other == null)
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			// _errorStepId is not compared here because it is derived from _steps, which are
			// compared element by element.
			return _computerId == other._computerId
				&& _deploymentId == other._deploymentId
				&& object.Equals(Error, other.Error)
				&& Status == other.Status
				&& Started.Equals(other.Started)
				&& _finished.Equals(other._finished)
				&& _steps.SequenceEqual(other._steps);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			return obj is ComputerRunnerStatus c && Equals(c);
		}

		public override int GetHashCode()
		{
			unchecked {
				var hashCode = (_errorStepId != null ? _errorStepId.GetHashCode() : 0);
				// Equals compares steps by content, so only their count is hashed.
				hashCode = (hashCode * 397) ^ (_steps != null ? _steps.Count : 0);
				hashCode = (hashCode * 397) ^ _finished.GetHashCode();

				hashCode = (hashCode * 397) ^ (_computerId != null ? _computerId.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (_deploymentId != null ? _deploymentId.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (Error != null ? Error.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (int)Status;
				hashCode = (hashCode * 397) ^ Started.GetHashCode();
				return hashCode;
			}
		}

		public void Save(Data.SQLite.SqliteConnection db, ComputerRunnerStatus priorStatus, Authentication.Credentials credentials, Runner.TargetHostName resolvedHostName)
		{
			db.Execute(
				"update DeploymentComputers set Status = @1, Error = @2, Started = @3, Ended = @4, " +
				" ErrorStepId = @5, DeploymentUser = @6, HostName = @7 where DeploymentComputerId = @0",
				_computerId,
				Status,
				QuabeNix.Error.Create(Error),
				Started,
				_finished,
				_errorStepId,
				credentials,
				resolvedHostName
			);

			for (var i = 0; i < _steps.Count; i++)
			{
				var step = _steps[i];
				// FirstOrDefault gives null once i passes the prior snapshot's step count, so
				// steps that are new since then are compared against null.
				var priorStep = priorStatus._steps.Skip(i).FirstOrDefault();
				if (!step.Equals(priorStep))
				{
					step.Save(db);
				}
			}
		}
	}
}
