// Stand-in for the inventory agent that hosts the agent-side deploy service in an AppDomain of ZALVOTODeploy.exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Threading;

namespace QuabeNix.Integration
{
	public sealed class AgentHost
	{
		private static readonly Dictionary<string, AgentHost> Hosts = new Dictionary<string, AgentHost>(StringComparer.OrdinalIgnoreCase);
		private readonly AppDomainIntegration.Channel _channel;
		private readonly ManualResetEventSlim _exited = new ManualResetEventSlim();
		private readonly Thread _thread;

		// The product points this at DeployResponseFromAgent.Response: every message the agent sends back lands here.
		public static Action<Transfer> ResponseSink { get; set; }

		// Defaults to the loaded ZALVOTODeploy assembly, else the entry assembly.
		public static string ExecutablePath { get; set; }

		// One agent per computer, started on its first message and again after its domain ended.
		public static AgentHost For(string hostName)
		{
			lock (Hosts)
			{
				return Hosts.TryGetValue(hostName ?? "", out var host) && host.IsRunning ? host : Hosts[hostName ?? ""] = new AgentHost(hostName ?? "");
			}
		}

		public static void StopAll()
		{
			List<AgentHost> hosts;
			lock (Hosts)
			{
				hosts = Hosts.Values.ToList();
			}
			hosts.ForEach(host => host.Stop());
		}

		private AgentHost(string hostName)
		{
			HostName = hostName;
			Folder = Directory.CreateDirectory(Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "ZALVOTO Inventory Agent", hostName)).FullName;
			string exe = ExecutablePath ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "ZALVOTODeploy")?.Location ?? Assembly.GetEntryAssembly().Location;
			string statusFile = Path.Combine(Folder, "CurrentAgentStatus.txt");
			string status = SiblingInventory.Current.AgentStatus;
			if (status.IsEmpty())
			{
				File.Delete(statusFile);
			}
			else
			{
				File.WriteAllText(statusFile, status);
			}
			_channel = new AppDomainIntegration.Channel(FromAgent, SiblingInventory.Current.Version?.ToString());
			var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe), ConfigurationFile = exe + ".config" };
			Domain = AppDomain.CreateDomain("Agent " + hostName, null, setup);
			Domain.SetData(AppDomainIntegration.MarkerKey, true);
			Domain.SetData(AppDomainIntegration.ChannelKey, _channel);
			Domain.SetData(AppDomainIntegration.ErrorFileKey, Path.Combine(Folder, "AppDomainError.txt"));
			Domain.SetData("PendingDeployWithAgentRequestFile", PendingFile);
			Domain.SetData("AgentDatabaseFolder", Folder);
			Domain.SetData("AgentDatabaseFile", Path.Combine(Folder, "Agent.db"));
			Domain.SetData("CurrentAgentStatusFile", statusFile);
			_thread = Threads.StartBackgroundThread(() => Run(exe), "AgentHost " + hostName);
			// An agent restarted with a saved deployment resumes it, as the real agent does.
			if (File.Exists(PendingFile))
			{
				ThreadPool.QueueUserWorkItem(_ => Try(() => Send(new TransferBinary(File.ReadAllBytes(PendingFile)))));
			}
		}

		public string HostName { get; }
		public string Folder { get; }
		public AppDomain Domain { get; }
		public string PendingFile => Path.Combine(Folder, "DeployWithAgentRequest.db");
		public bool IsRunning => !_exited.IsSet;

		private static void Try(Action action)
		{
			try
			{
				action();
			}
			catch (Exception)
			{
			}
		}

		private void Run(string exe)
		{
			try
			{
				int exitCode = Domain.ExecuteAssembly(exe);
				Log.Current.Debug($"Agent domain for {HostName} ended with {exitCode}");
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex, "Agent domain for " + HostName + " failed");
			}
			finally
			{
				lock (Hosts)
				{
					if (Hosts.TryGetValue(HostName, out var host) && host == this)
					{
						Hosts.Remove(HostName);
					}
				}
				_exited.Set();
				Try(() => AppDomain.Unload(Domain));
			}
		}

		// Hands a message to the agent's deploy service once its session is open.
		public Transfer Send(Transfer message)
		{
			if (WaitHandle.WaitAny(new[] { _channel.Attached, _exited.WaitHandle }, TimeSpan.FromSeconds(60)) != 0)
			{
				throw new InvalidOperationException($"The agent on {HostName} is not running");
			}
			return AppDomainIntegration.Parse(_channel.Endpoint.Handle(message.AsJson));
		}

		// Binary messages are the agent's status replies, protected for the server like the real sibling does;
		// maps are integration requests the agent asks of the sibling.
		private string FromAgent(string json)
		{
			Transfer message = AppDomainIntegration.Parse(json);
			if (message.IsMap)
			{
				return SiblingInventory.Current.ExecuteForAgent(HostName, message.TypeName, message["Data"]).AsJson;
			}
			ResponseSink?.Invoke(new TransferBinary(IntegrationServer.Current.EncryptForSibling(message.BinaryValue)));
			return new TransferNull().AsJson;
		}

		// Closing the session ends the agent's Main; the domain is then unloaded.
		public void Stop()
		{
			if (WaitHandle.WaitAny(new[] { _channel.Attached, _exited.WaitHandle }, TimeSpan.FromSeconds(60)) == 0)
			{
				Try(() => _channel.Endpoint.Close());
			}
			if (!_thread.Join(TimeSpan.FromSeconds(30)))
			{
				Try(() => AppDomain.Unload(Domain));
			}
		}
	}
}
