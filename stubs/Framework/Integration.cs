// Stand-in for the framework's integration layer: integration commands, the sibling installation and the agent AppDomain session.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Data;
using QuabeNix.Diagnostics;

namespace QuabeNix.Integration
{
	public abstract class IntegrationCommand
	{
		public abstract Transfer Execute(Transfer request);
	}

	public sealed class IntegrationServer
	{
		private static readonly byte[] SiblingEntropy = { 0x51, 0x4E, 0x2D, 0x53, 0x69, 0x62, 0x6C, 0x69, 0x6E, 0x67 };
		private readonly ConcurrentDictionary<string, Func<IntegrationCommand>> _commands = new ConcurrentDictionary<string, Func<IntegrationCommand>>(StringComparer.OrdinalIgnoreCase);

		public static IntegrationServer Current { get; } = new IntegrationServer();

		public void Register(string name, Func<IntegrationCommand> factory) => _commands[name] = factory;

		public Transfer Execute(string name, Transfer request)
		{
			if (!_commands.TryGetValue(name ?? "", out var factory))
			{
				throw new InvalidOperationException($"Unknown integration command '{name}'");
			}
			return factory().Execute(request);
		}

		// What the product hands the sibling is protected for this user, as the real sibling channel does.
		public byte[] EncryptForSibling(byte[] data) => ProtectedData.Protect(data, SiblingEntropy, DataProtectionScope.CurrentUser);

		public byte[] DecryptFromSibling(byte[] data) => ProtectedData.Unprotect(data, SiblingEntropy, DataProtectionScope.CurrentUser);
	}

	public interface ISiblingFeatures
	{
	}

	public interface ISiblingInstallation
	{
		bool IsInstalled { get; }
		bool IsEnterpriseMode { get; }
		bool IsCompatibleMode { get; }
		Version Version { get; }
		ISiblingFeatures Features { get; }
		Transfer Execute(string command, Transfer request);
	}

	public abstract class ZALVOTOSiblingInstallation : ISiblingInstallation
	{
		protected ZALVOTOSiblingInstallation()
		{
			SiblingInventory.Current.StartDropFolder();
		}

		public static ZALVOTOSiblingInstallation Current { get; protected set; }

		public bool IsInstalled => SiblingInventory.Current.IsInstalled;
		public bool IsEnterpriseMode => IsInstalled && string.Equals(SiblingInventory.Current.Mode, "Enterprise", StringComparison.OrdinalIgnoreCase);
		public bool IsNotFreeMode => IsInstalled && !string.Equals(SiblingInventory.Current.Mode, "Free", StringComparison.OrdinalIgnoreCase);
		public bool IsCompatibleMode => IsInstalled && SiblingInventory.Current.IsCompatible;
		public Version Version => SiblingInventory.Current.Version;
		public abstract ISiblingFeatures Features { get; }

		public Transfer Execute(string command, Transfer request) => SiblingInventory.Current.Execute(command, request);
	}

	public static class AppDomainIntegration
	{
		internal const string MarkerKey = "IsCurrentAppDomain", ChannelKey = "AgentHostChannel", ErrorFileKey = "ErrorFile";

		public static bool IsCurrentAppDomain => AppDomain.CurrentDomain.GetData(MarkerKey) is bool marker && marker;

		public static int WriteErrorFile(Exception exception)
		{
			Log.Current.Error(exception);
			string file = AppDomain.CurrentDomain.GetData(ErrorFileKey) as string ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppDomainError.txt");
			File.WriteAllText(file, Error.Create(exception.StripWrapperExceptions()).EncodeAsString());
			return -1;
		}

		public static ISession CreateResponseSession(Func<Transfer, Transfer> messageHandler)
		{
			var channel = AppDomain.CurrentDomain.GetData(ChannelKey) as Channel ?? throw new InvalidOperationException("This AppDomain has no agent host");
			return new ResponseSession(channel, messageHandler);
		}

		internal static Transfer Parse(string json) => TransferFormat.Json.ParseOrDefault(json) ?? new TransferNull();

		public interface ISession
		{
			Version SiblingVersion { get; }
			ManualResetEventSlim Closed { get; }
			void Close();
			bool IsClosed { get; }
			void Open();
			Task<Transfer> SendMessageAsync(Transfer data);
			Transfer SendMessage(Transfer data);
			void StartReading();
		}

		// Lives in the host's domain; the agent's domain reaches it through a proxy. Transfers cross as JSON text.
		public sealed class Channel : MarshalByRefObject
		{
			private readonly Func<string, string> _fromAgent;
			private readonly ManualResetEventSlim _attached = new ManualResetEventSlim();

			internal Channel(Func<string, string> fromAgent, string siblingVersion)
			{
				_fromAgent = fromAgent;
				SiblingVersion = siblingVersion;
			}

			public string SiblingVersion { get; }
			internal Endpoint Endpoint { get; private set; }
			internal WaitHandle Attached => _attached.WaitHandle;

			public override object InitializeLifetimeService() => null;

			public void Attach(Endpoint endpoint)
			{
				Endpoint = endpoint;
				_attached.Set();
			}

			public string FromAgent(string json)
			{
				try
				{
					return _fromAgent(json);
				}
				catch (Exception ex)
				{
					// Only BCL exceptions are sure to deserialize in the other domain.
					throw new InvalidOperationException(ex.StripWrapperExceptions().Message);
				}
			}
		}

		// Lives in the agent's domain; the host calls it through a proxy.
		public sealed class Endpoint : MarshalByRefObject
		{
			private readonly ResponseSession _session;

			internal Endpoint(ResponseSession session) => _session = session;

			public override object InitializeLifetimeService() => null;

			public string Handle(string json)
			{
				try
				{
					return (_session.Handler(Parse(json)) ?? throw new NullReferenceException()).AsJson;
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException(ex.StripWrapperExceptions().Message);
				}
			}

			public void Close() => _session.Close();
		}

		internal sealed class ResponseSession : ISession
		{
			private readonly Channel _channel;
			internal readonly Func<Transfer, Transfer> Handler;

			public ResponseSession(Channel channel, Func<Transfer, Transfer> handler)
			{
				_channel = channel;
				Handler = handler;
				SiblingVersion = Version.TryParse(channel.SiblingVersion, out var version) ? version : new Version(1, 0);
			}

			public Version SiblingVersion { get; }
			public ManualResetEventSlim Closed { get; } = new ManualResetEventSlim();
			public bool IsClosed => Closed.IsSet;

			public void Close() => Closed.Set();

			public void Open() => _channel.Attach(new Endpoint(this));

			public Task<Transfer> SendMessageAsync(Transfer data) => Task.Run(() => SendMessage(data));

			public Transfer SendMessage(Transfer data)
			{
				data.ThrowOnArgumentIsNull("data");
				return Parse(_channel.FromAgent(data.AsJson));
			}

			// The host pushes requests through the Endpoint, so there is nothing to read.
			public void StartReading()
			{
			}
		}
	}
}
