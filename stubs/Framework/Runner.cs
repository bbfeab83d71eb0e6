// Stand-in for the framework's remote runner contracts (QuabeNix.Runner): steps, conditions, config, statuses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using QuabeNix.Authentication;
using QuabeNix.License;
using QuabeNix.NetLib;
using QuabeNix.Serialization;

namespace QuabeNix.Runner
{
	public enum RunAsUser
	{
		LocalSystem,
		DeployUser,
		LoggedOnUser
	}

	// Numbers shared with DeploymentComputerStatus; 0 = not reported.
	public enum RunnerStage
	{
		Pending = 1,
		Running = 4,
		Successful = 5,
		Failed = 6,
		Aborted = 7,
		// Only a started agent run without inner status reports it: that run is in progress.
		Finished = Running
	}

	public interface IStep
	{
		string Title { get; }
		IEnumerable<ICondition> Conditions { get; }
		INestingStep NestedStepContainer { get; set; }
	}

	public interface INestingStep : IStep
	{
	}

	public interface IFileCopy
	{
	}

	public interface IStepVerificationContext
	{
	}

	public interface IRemoteStep
	{
		int? CodePage { get; }
		string CommandText { get; }
		void PrepareCopy(IFileCopy c);
		void Verify(IStepVerificationContext c);
		bool IgnoreOutput { get; }
	}

	public interface ICondition
	{
		bool IsEnabled { get; }
		bool RequiresTarget { get; }
		ITestResult Test(ITargetInfo target);
	}

	public interface ITestResult
	{
		bool IsPassed { get; }
		string Message { get; }
	}

	public interface IOperatingSystemInfo
	{
		string Version { get; }
		string Architecture { get; }
		string Type { get; }
	}

	public interface ITargetInfo
	{
		IOperatingSystemInfo OperatingSystem { get; }
		string HostName { get; }
		void UpdateFrom(ITargetInfo source);
	}

	public interface IStepStatus
	{
		IStep Definition { get; }
		string Number { get; }
		string Title { get; }
		string Output { get; }
		int CopyPercent { get; }
		int CopyBytesPerSecond { get; }
		Exception Error { get; }
		DateTime? Started { get; }
		DateTime? Finished { get; }
		bool IsEnabled { get; }
		string Note { get; }
		bool StepRan { get; }
		bool IsFailed { get; }
		int? ReturnCode { get; }
		RunAsUser? RunAs { get; }
		void ClearOutput();
	}

	public interface IRunnerStatus
	{
		Exception Error { get; }
		DateTime? Finished { get; }
		bool IsAborting { get; }
		bool IsFailed { get; }
		bool IsFinished { get; }
		RunnerStage Stage { get; }
		DateTime Started { get; }
		IReadOnlyList<IStepStatus> Steps { get; }
		void UpdateFrom(IRunnerStatus source);
		void FinishError(Exception ex);
		void FinishSuccess();
	}

	public interface IRunnerConfig
	{
		IPHostEntry HostEntry { get; }
		ConditionCollection Conditions { get; }
	}

	public interface IRunner : IDisposable
	{
		IRunnerConfig Config { get; }
		string ExecPath { get; }
		ITargetInfo TargetInfo { get; }
		IOperatingSystemInfo TargetOsInfo { get; }
		IRunnerStatus GetStatus();
		void Process();
		void Cancel();
	}

	public interface ITargetHostNameService
	{
		(IPHostEntry HostEntry, TargetHostName HostName) Lookup(string hostName);
	}

	public interface ITargetServiceSettings
	{
	}

	public interface IWorkLoadArguments
	{
		string HostName { get; }
	}

	public interface ITargetWork
	{
		int ActualTimeout { get; set; }
		List<IStep> Steps { get; }
		ConditionCollection Conditions { get; }
	}

	[Streamable]
	public sealed class ConditionCollection
	{
		[Streamable]
		List<ICondition> Items { get; } = new List<ICondition>();

		public IEnumerable<ICondition> Conditions => Where(item => true);
		public IEnumerable<ICondition> LocalConditions => Where(item => !item.RequiresTarget);
		public IEnumerable<ICondition> TargetConditions => Where(item => item.RequiresTarget);

		ICondition[] Where(Func<ICondition, bool> filter)
		{
			lock (Items)
			{
				return Items.Where(filter).ToArray();
			}
		}

		public void Add(ICondition condition) => AddRange(new[] { condition });

		public void AddRange(IEnumerable<ICondition> conditions)
		{
			lock (Items)
			{
				Items.AddRange(conditions.Where(item => item != null));
			}
		}
	}

	public sealed class TestResult : ITestResult
	{
		TestResult(bool passed, string message)
		{
			IsPassed = passed;
			Message = message;
		}

		public bool IsPassed { get; }
		public string Message { get; }
		public static ITestResult Passed() => new TestResult(true, null);
		public static ITestResult Failed(string testName, string message) => new TestResult(false, message);
	}

	public sealed class SkipStepCondition : ICondition
	{
		public bool IsEnabled => true;
		public bool RequiresTarget => false;
		public ITestResult Test(ITargetInfo target) => TestResult.Failed("Skip", "Skipped");
	}

	public class CommandStep
	{
	}

	public class RunnerStepRemote : IStep
	{
		public RunnerStepRemote(CommandStep step)
		{
		}

		public string Title => "Command";
		public IEnumerable<ICondition> Conditions => Enumerable.Empty<ICondition>();
		public INestingStep NestedStepContainer { get; set; }
	}

	[Serializable]
	public sealed class TargetHostName : IEquatable<TargetHostName>
	{
		readonly string _name;

		public TargetHostName(string name)
		{
			_name = name ?? "";
		}

		public string FullyQualifiedName => _name;
		public static explicit operator string(TargetHostName name) => name?._name;
		public bool Equals(TargetHostName other) => other != null && Equals(other._name);
		public bool Equals(string name) => string.Equals(_name, name, StringComparison.OrdinalIgnoreCase);
		public override bool Equals(object obj) => Equals(obj as TargetHostName);
		public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_name);
		public override string ToString() => _name;
	}

	public static class TargetNames
	{
		public static bool PingHostNameOrAddresses(this IPHostEntry entry, int timeoutMs) => HostProbe.Ping(entry, timeoutMs);
	}

	public static class Errors
	{
		public static Exception GetTimeoutException(IStep step) =>
			new TimeoutException(step == null ? "The run timed out." : $"The run timed out in step \"{step.Title}\".");
	}

	public abstract class TargetWorkLoadStrategy<TArgs> where TArgs : IWorkLoadArguments
	{
		readonly ILicenseInfoService _licenseInfoService;

		protected TargetWorkLoadStrategy(ILicenseInfoService licenseInfoService, ITargetHostNameService targetHostNameService)
		{
			_licenseInfoService = licenseInfoService ?? throw new ArgumentNullException(nameof(licenseInfoService));
		}

		protected abstract void LoadConditionsAndSteps(TArgs loadArguments, AALicenseMode licenseMode, ITargetWork targetWork);

		public ITargetWork Load(TArgs loadArguments)
		{
			var work = new TargetWork();
			LoadConditionsAndSteps(loadArguments, _licenseInfoService.Mode, work);
			return work;
		}

		sealed class TargetWork : ITargetWork
		{
			public int ActualTimeout { get; set; }
			public List<IStep> Steps { get; } = new List<IStep>();
			public ConditionCollection Conditions { get; } = new ConditionCollection();
		}
	}

	[Streamable]
	public class RunnerConfig : IRunnerConfig
	{
		[UsedImplicitly]
		RunnerConfig()
		{
		}

		// A named target is looked up through the program's host-name service, the one ComputerRunner resolves its targets with.
		public RunnerConfig(string hostName, string runnerName, TimeSpan timeout) : this(hostName, runnerName, timeout,
			hostName == null || ProgramInfo.Current == null ? HostProbe.Resolve(hostName) : ProgramInfo.Current.Resolve<ITargetHostNameService>().Lookup(hostName).HostEntry)
		{
		}

		public RunnerConfig(string hostName, string runnerName, TimeSpan timeout, IPHostEntry hostEntry)
		{
			HostName = hostName;
			ResolvedHostName = hostName ?? Dns.GetHostName();
			RunnerName = runnerName;
			Timeout = timeout;
			_hostEntry = hostEntry;
		}

		// Not streamed (no backing field for the streamer): a streamed config resolves its host again and the
		// reading side builds its own steps.
		IPHostEntry _hostEntry;
		readonly List<IStep> _steps = new List<IStep>();

		[Streamable] public string HostName { get; }
		[Streamable] public string ResolvedHostName { get; }
		[Streamable] public string RunnerName { get; }
		[Streamable] public TimeSpan Timeout { get; }
		public IPHostEntry HostEntry => _hostEntry ?? (_hostEntry = HostProbe.Resolve(HostName));
		[Streamable] public FileSettings Files { get; } = new FileSettings();
		[Streamable] public TargetPathSettings TargetPaths { get; } = new TargetPathSettings();
		[Streamable] public AuthenticationSettings Authentication { get; } = new AuthenticationSettings();
		[Streamable] public DiagnosticSettings Diagnostics { get; } = new DiagnosticSettings();
		[Streamable] public ConditionCollection Conditions { get; } = new ConditionCollection();
		public List<IStep> Steps => _steps;

		protected internal virtual IRunnerStatus CreateStatus(IRunner runner) => new RunnerStatus();
		public IRunner CreateRunner() => new RunnerStandIn(this);

		[Streamable]
		public sealed class FileSettings
		{
			internal FileSettings()
			{
			}

			[Streamable] public int BandwidthThrottlePercent { get; private set; } = 100;
			[Streamable] public int MaxOutputSize { get; set; }

			public void Set(bool copyToTarget, int bandwidthPercent) => BandwidthThrottlePercent = bandwidthPercent;
		}

		[Streamable]
		public sealed class TargetPathSettings
		{
			internal TargetPathSettings()
			{
			}

			[Streamable] public string LocalShareName { get; private set; } = "ADMIN$";
			[Streamable] public string SubFolder { get; private set; } = "ZALVOTODeployRunner";

			public void Set(string localShareName, string subFolder, string localPath)
			{
				LocalShareName = localShareName;
				SubFolder = subFolder;
			}
		}

		[Streamable]
		public sealed class AuthenticationSettings
		{
			internal AuthenticationSettings()
			{
			}

			[Streamable] public RunAsUser? RunAs { get; set; }
			[Streamable] public string UserName { get; private set; }
			[Streamable] public string Password { get; private set; }

			public void SetCredentials(Credentials credentials, bool useLegacySmbAuth) => SetCredentials(credentials?.UserName, credentials?.Password?.ToUnsecureString());

			public void SetCredentials(string userName, string password)
			{
				UserName = userName;
				Password = password ?? "";
			}
		}

		[Streamable]
		public sealed class DiagnosticSettings
		{
			internal DiagnosticSettings()
			{
			}

			[Streamable] public string InstanceName { get; private set; }
			[Streamable] public ICollection<KeyValuePair<string, string>> ExtraInfo { get; } = new List<KeyValuePair<string, string>>();
			public void SetLogInfo(string instanceName) => InstanceName = instanceName;
		}
	}

	[Serializable]
	public class RunnerException : Exception
	{
		public RunnerException(string message, Exception inner = null) : base(message, inner)
		{
		}

		protected RunnerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public static bool IsOfflineException(Exception ex) => ex is PingBeforeException || ex is WakeOnLanException || ex is HostNotResolvedException;
	}

	[Serializable]
	public class PingBeforeException : RunnerException
	{
		public PingBeforeException(IPAddress[] addresses = null)
			: base("The target did not respond to ping" + (addresses?.Length > 0 ? " at " + string.Join<IPAddress>(", ", addresses) : "") + ".")
		{
		}

		protected PingBeforeException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class WakeOnLanException : RunnerException
	{
		public WakeOnLanException() : base("The target did not come online after Wake-on-LAN.")
		{
		}

		protected WakeOnLanException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class HostNotResolvedException : RunnerException
	{
		public HostNotResolvedException(string hostName) : base($"The host name \"{hostName}\" could not be resolved; the target is offline.")
		{
		}

		protected HostNotResolvedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class ExternalAgentAuthenticationException : RunnerException
	{
		public ExternalAgentAuthenticationException(Exception inner) : base("The agent could not authenticate: " + inner?.Message, inner)
		{
		}

		protected ExternalAgentAuthenticationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class AbortedException : Exception
	{
		public AbortedException() : base("The deployment was aborted.")
		{
		}

		protected AbortedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class TargetExcludedException : Exception
	{
		public TargetExcludedException(string hostName) : base($"The target \"{hostName}\" is excluded by a target filter.")
		{
		}

		protected TargetExcludedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
