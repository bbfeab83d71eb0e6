// Stand-in for the remote runner: resolves the target, tests conditions and walks the steps without executing anything remotely.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuabeNix.Diagnostics;
using QuabeNix.Serialization;

namespace QuabeNix.Runner
{
	internal sealed class RunnerStandIn : IRunner
	{
		readonly object _sync = new object();
		readonly RunnerStatus _status;
		RunnerStatus _snapshot;
		int _snapshotRevision = -1;
		volatile bool _cancelled;

		public RunnerStandIn(RunnerConfig config)
		{
			Config = config;
			IRunnerStatus status = config.CreateStatus(this);
			_status = status as RunnerStatus;
			if (_status == null)
			{
				_status = new RunnerStatus();
				_status.UpdateFrom(status);
			}
		}

		public RunnerConfig Config { get; }
		IRunnerConfig IRunner.Config => Config;
		public string ExecPath => null;
		public ITargetInfo TargetInfo { get; private set; } = new RunnerTargetInfo();
		public IOperatingSystemInfo TargetOsInfo => TargetInfo.OperatingSystem;

		public IRunnerStatus GetStatus()
		{
			lock (_sync)
			{
				if (_snapshotRevision != _status.Revision)
				{
					_snapshot = _status.Copy();
					_snapshotRevision = _status.Revision;
				}
				return _snapshot;
			}
		}

		public void Cancel()
		{
			_cancelled = true;
			Change(() => _status.IsAborting = !_status.IsFinished);
		}

		public void Dispose()
		{
		}

		void Change(Action change)
		{
			lock (_sync)
			{
				change();
				_status.Changed();
			}
		}

		public void Process()
		{
			if (_status.IsFinished)
			{
				return;
			}
			DateTime started = DateTime.Now;
			// The runner logs under the instance name the caller sets (SetLogInfo).
			string name = $"{Config.Diagnostics.InstanceName} {Config.ResolvedHostName}";
			Log.Current.Info(name + ": started");
			try
			{
				Change(() => _status.Stage = RunnerStage.Running);
				// Conditions that need no target (a failed ping or wake) are tested before the host is reached.
				TestConditions(Config.Conditions.LocalConditions, started);
				if (Config.HostEntry == null || Config.HostEntry.AddressList.Length == 0)
				{
					throw new HostNotResolvedException(Config.ResolvedHostName);
				}
				TargetInfo = new RunnerTargetInfo { OperatingSystem = OperatingSystemInfo.Local, HostName = Config.ResolvedHostName };
				TestConditions(Config.Conditions.TargetConditions, started);
				WalkSteps(started);
				Change(_status.FinishSuccess);
			}
			catch (Exception ex)
			{
				// A thread abort is rethrown after this block; the status still records it.
				Change(() => _status.FinishError(ex is ThreadAbortException ? new AbortedException() : ex));
				// A target that cannot be reached also fails Process itself: the retry queue's run (RetryQueueComputerDeployment) learns it so.
				if (RunnerException.IsOfflineException(ex))
				{
					throw;
				}
			}
			Log.Current.Info($"{name}: {_status}");
		}

		void TestConditions(IEnumerable<ICondition> conditions, DateTime started)
		{
			foreach (ICondition condition in conditions.Where(item => item.IsEnabled))
			{
				Check(null, started);
				ITestResult result = condition.Test(TargetInfo);
				if (result != null && !result.IsPassed)
				{
					throw new RunnerException(result.Message);
				}
			}
			Check(null, started);
		}

		void Check(IStep step, DateTime started)
		{
			if (_cancelled)
			{
				throw new AbortedException();
			}
			if (Config.Timeout > TimeSpan.Zero && DateTime.Now - started > Config.Timeout)
			{
				throw Errors.GetTimeoutException(step);
			}
		}

		void WalkSteps(DateTime started)
		{
			List<IStep> steps = Config.Steps;
			Change(() =>
			{
				// A continued status keeps the steps it has already finished.
				if (_status.StepList.Count != steps.Count)
				{
					_status.StepList = steps.Select(item => new StepStatus { Title = item.Title, IsEnabled = true }).ToList();
				}
				var children = new int[steps.Count];
				var top = 0;
				for (var i = 0; i < steps.Count; i++)
				{
					int parent = IndexOf(steps, steps[i].NestedStepContainer, i);
					_status.StepList[i].DefinitionField = steps[i];
					_status.StepList[i].Number = parent < 0 ? (++top).ToString() : _status.StepList[parent].Number + "." + ++children[parent];
				}
			});
			for (var i = 0; i < steps.Count; i++)
			{
				IStep step = steps[i];
				StepStatus status = _status.StepList[i];
				if (status.Finished != null)
				{
					continue;
				}
				Check(step, started);
				int parent = IndexOf(steps, step.NestedStepContainer, i);
				string note = null;
				try
				{
					if (parent >= 0 && !_status.StepList[parent].StepRan)
					{
						note = "Skipped: its container did not run.";
					}
					else if (step.Conditions?.OfType<SkipStepCondition>().Any() == true)
					{
						note = "Skipped";
					}
					else
					{
						note = (step.Conditions ?? Enumerable.Empty<ICondition>()).Where(item => item.IsEnabled).Select(item => item.Test(TargetInfo))
							.FirstOrDefault(item => item != null && !item.IsPassed)?.Message;
					}
				}
				catch (Exception ex)
				{
					Change(() =>
					{
						status.Started = status.Finished = DateTime.Now;
						status.IsFailed = true;
						status.Error = ex;
					});
					throw;
				}
				Change(() =>
				{
					status.Note = note;
					status.StepRan = note == null;
					status.RunAs = Config.Authentication.RunAs;
					if (status.StepRan)
					{
						status.Started = DateTime.Now;
						status.ReturnCode = 0;
					}
					status.Finished = DateTime.Now;
				});
			}
		}

		static int IndexOf(List<IStep> steps, IStep step, int before) => step == null ? -1 : steps.FindIndex(0, before, item => ReferenceEquals(item, step));
	}

	[Streamable]
	public sealed class RunnerStatus : IRunnerStatus
	{
		public RunnerStatus()
		{
			Started = DateTime.Now;
		}

		internal int Revision { get; private set; }
		[Streamable] public Exception Error { get; private set; }
		[Streamable] public DateTime? Finished { get; private set; }
		[Streamable] public bool IsAborting { get; internal set; }
		[Streamable] public RunnerStage Stage { get; internal set; } = RunnerStage.Pending;
		[Streamable] public DateTime Started { get; private set; }
		[Streamable] internal List<StepStatus> StepList { get; set; } = new List<StepStatus>();
		public bool IsFailed => Stage == RunnerStage.Failed;
		public bool IsFinished => Finished != null;
		public IReadOnlyList<IStepStatus> Steps => StepList;

		internal void Changed() => Revision++;

		internal RunnerStatus Copy()
		{
			var copy = new RunnerStatus();
			copy.UpdateFrom(this);
			return copy;
		}

		public void UpdateFrom(IRunnerStatus source)
		{
			Error = source.Error;
			Finished = source.Finished;
			IsAborting = source.IsAborting;
			Stage = source.Stage;
			Started = source.Started;
			StepList = (source.Steps ?? EmptyArray<IStepStatus>.Instance).Select(item => new StepStatus(item)).ToList();
			Changed();
		}

		public void FinishError(Exception ex)
		{
			Error = ex;
			Stage = ex is AbortedException ? RunnerStage.Aborted : RunnerStage.Failed;
			Finish();
		}

		public void FinishSuccess()
		{
			Stage = RunnerStage.Successful;
			Finish();
		}

		void Finish()
		{
			IsAborting = false;
			Finished = DateTime.Now;
			Changed();
		}

		public override string ToString() => $"{Stage} {Error?.Message}".Trim();
	}

	[Streamable]
	public sealed class StepStatus : IStepStatus
	{
		public StepStatus()
		{
		}

		internal StepStatus(IStepStatus source)
		{
			DefinitionField = source.Definition;
			Number = source.Number;
			Title = source.Title;
			Output = source.Output;
			CopyPercent = source.CopyPercent;
			CopyBytesPerSecond = source.CopyBytesPerSecond;
			Error = source.Error;
			Started = source.Started;
			Finished = source.Finished;
			IsEnabled = source.IsEnabled;
			Note = source.Note;
			StepRan = source.StepRan;
			IsFailed = source.IsFailed;
			ReturnCode = source.ReturnCode;
			RunAs = source.RunAs;
		}

		// Not streamed (no backing field for the streamer): the definitions are each side's own step objects.
		internal IStep DefinitionField;
		public IStep Definition => DefinitionField;
		[Streamable] public string Number { get; internal set; }
		[Streamable] public string Title { get; internal set; }
		[Streamable] public string Output { get; internal set; }
		[Streamable] public int CopyPercent { get; internal set; }
		[Streamable] public int CopyBytesPerSecond { get; internal set; }
		[Streamable] public Exception Error { get; internal set; }
		[Streamable] public DateTime? Started { get; internal set; }
		[Streamable] public DateTime? Finished { get; internal set; }
		[Streamable] public bool IsEnabled { get; internal set; }
		[Streamable] public string Note { get; internal set; }
		[Streamable] public bool StepRan { get; internal set; }
		[Streamable] public bool IsFailed { get; internal set; }
		[Streamable] public int? ReturnCode { get; internal set; }
		[Streamable] public RunAsUser? RunAs { get; internal set; }
		public void ClearOutput() => Output = null;
	}

	[Streamable]
	public sealed class RunnerTargetInfo : ITargetInfo
	{
		[Streamable] public IOperatingSystemInfo OperatingSystem { get; internal set; }
		[Streamable] public string HostName { get; internal set; }

		public void UpdateFrom(ITargetInfo source)
		{
			OperatingSystem = source?.OperatingSystem ?? OperatingSystem;
			HostName = source?.HostName ?? HostName;
		}
	}

	[Streamable]
	public sealed class OperatingSystemInfo : IOperatingSystemInfo
	{
		internal static readonly OperatingSystemInfo Local = new OperatingSystemInfo
		{
			Version = Environment.OSVersion.VersionString,
			Architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
			Type = Environment.OSVersion.Platform.ToString()
		};

		[Streamable] public string Version { get; private set; }
		[Streamable] public string Architecture { get; private set; }
		[Streamable] public string Type { get; private set; }
	}
}
