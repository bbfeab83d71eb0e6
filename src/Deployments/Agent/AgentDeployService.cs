/*
 * Runs deployments on the agent side and talks to a sibling host over a response session. The
 * constructor first resets and opens the local deploy database. It then picks a session: a legacy
 * anonymous-pipe session when the AppDomain data "SafePipeHandle" is a string, otherwise an
 * AppDomainIntegration session. Both sessions route incoming binary messages into MessageHandler,
 * which starts, aborts or forwards integration calls to running deployments. Those deployments are
 * kept in a static dictionary keyed by message Id. Status, integration calls and collection
 * queries go back out through the same session, which Start opens on a background task.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Database;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.Serialization;
using QuabeNix.Threading;
using ISession = QuabeNix.Integration.AppDomainIntegration.ISession;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
	/// <summary>
	/// Carries only an Id and a start time; ToString prints the type name with the Id.
	/// </summary>
	internal class ExternalAgentStartedMessage : Message
	{
		public ExternalAgentStartedMessage(Guid id, DateTime started) : base(id, started)
		{
		}

		public override string ToString()
		{
			return string.Format("{0} {1}", GetType().Name, Id);
		}
	}

	/// <summary>
	/// A streamable integration call sent to the sibling. It records the caller's stack trace,
	/// machine, AppDomain and process when constructed, so the receiver's debug log shows where the
	/// call came from.
	/// </summary>
	[Streamable]
	internal class IntegrationRequest : RequestMessage
	{
		/// <summary>
		/// Parameterless constructor for the Streamer to build instances when deserializing.
		/// </summary>
		[UsedImplicitly]
		private IntegrationRequest()
		{
		}

		public override string ToString()
		{
			return Transfer.TypeName;
		}

		[Streamable]
		public string Command { get; }

		[Streamable]
		public string StackTrace { get; }

		[Streamable]
		public string OriginatingMachine { get; }

		[Streamable]
		public string Appdomain { get; }

		[Streamable]
		public string ProcessName { get; }

		public IntegrationRequest(Guid id, string hostName, string command, Transfer transfer) : base(id, hostName)
		{
			Transfer = transfer;
			Command = command;
			StackTrace = Environment.StackTrace;
			OriginatingMachine = Environment.MachineName;
			Appdomain = AppDomain.CurrentDomain.FriendlyName;
			ProcessName = AppInfo.Process.ProcessName;
		}

		[Streamable]
		public Transfer Transfer { get; }
	}

	public sealed class AgentDeployService
	{
		/// <summary>
		/// Shared by every instance. An entry is added when a StartDeploymentMessage arrives and
		/// removed in that run task's finally block. Abort and integration messages find their
		/// deployment here by Id; an unknown Id is ignored.
		/// </summary>
		private static readonly ConcurrentDictionary<Guid, RunningDeploymentOnAgent> Deployments = Threads.SafeDictionary<Guid, RunningDeploymentOnAgent>();

		/// <summary>
		/// Marker written first by SavePendingDeploymentMessage; MessageHandler compares the first
		/// Guid of each payload against it to spot protected pending messages.
		/// </summary>
		private static readonly Guid PendingDeploymentMessageFileHeader = new Guid("742C78AD-8E28-40D5-A28B-947F929680BC");

		private static ITracer Tracer => Program.Info.Tracer;

		private readonly FileInfo PendingDeployWithAgentRequestFile;

		public readonly ISession Session;

		/// <summary>
		/// Order matters: PendingDeployWithAgentRequestFile must be set before
		/// GetAgentDatabaseFolder, which can fall back to its directory. The folder must be set
		/// before the database and status files, which default into it.
		/// </summary>
		public AgentDeployService()
		{
			InitializeDatabase();
			DatabaseManagerSettingServer.Initialize();
			if (LegacyAppDomainIntegration.IsLegacyRequest)
			{
				Session = LegacyAppDomainIntegration.CreateResponse(MessageHandler);
				PendingDeployWithAgentRequestFile = new FileInfo(Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "ZALVOTO Inventory Agent", "DeployWithAgentRequest.db"));
			}
			else
			{
				Session = AppDomainIntegration.CreateResponseSession(MessageHandler);
				PendingDeployWithAgentRequestFile = new FileInfo(AppDomain.CurrentDomain.GetData("PendingDeployWithAgentRequestFile").AsString());
			}
			AgentDatabaseFolder = GetAgentDatabaseFolder();
			AgentDatabaseFile = GetAgentDatabaseFile();
			LogManager.SetDebugLogFile(AgentDatabaseFolder.GetFileInfo("deploylog.db"));
			CurrentAgentStatusFile = GetCurrentAgentStatusFile();
		}

		private FileInfo AgentDatabaseFile { get; }

		private DirectoryInfo AgentDatabaseFolder { get; }

		private FileInfo CurrentAgentStatusFile { get; }

		private static ILogManager LogManager => Program.Info.Resolve<ILogManager>();

		[NotNull]
		private T Deserialize<T>([NotNull] byte[] data) where T : Message
		{
			data.ThrowOnArgumentIsNull("data");
			return new Streamer().Deserialize<T>(data);
		}

		/// <summary>
		/// Legacy sessions get an IntegrationRequest serialized as binary, carrying the id so the
		/// receiver can match it to a deployment. Otherwise a TransferMap named after the command
		/// wraps the input under "Data", and id is not sent.
		/// </summary>
		public Transfer ExecuteIntegration(string command, Transfer input, Guid id)
		{
			if (LegacyAppDomainIntegration.IsLegacyRequest)
			{
				var request = new IntegrationRequest(id, "localhost", command, input);
				return Session.SendMessage(new TransferBinary(Serialize(request)));
			}
			var map = new TransferMap(command);
			map.Add("Data", input, true);
			return Session.SendMessage(map);
		}

		/// <summary>
		/// An "AgentDatabaseFile" value in the AppDomain data wins; otherwise Agent.db inside
		/// AgentDatabaseFolder.
		/// </summary>
		private FileInfo GetAgentDatabaseFile()
		{
			string value = AppDomain.CurrentDomain.GetData("AgentDatabaseFile").AsString();
			if (value.IsEmpty())
			{
				value = Path.Combine(AgentDatabaseFolder.FullName, "Agent.db");
			}

			return new FileInfo(value);
		}

		/// <summary>
		/// Precedence: the AppDomain's "AgentDatabaseFolder" value, then the pending request file's
		/// directory, then the expanded program-data path.
		/// </summary>
		private DirectoryInfo GetAgentDatabaseFolder()
		{
			string path = AppDomain.CurrentDomain.GetData("AgentDatabaseFolder").AsString();
			if (path.IsEmpty() && PendingDeployWithAgentRequestFile.DirectoryName.IsNotEmpty())
			{
				path = PendingDeployWithAgentRequestFile.DirectoryName;
			}
			if (path.IsEmpty())
			{
				path = Environment.ExpandEnvironmentVariables("%programdata%\\QuabeNix\\ZALVOTO Inventory Agent");
			}
			return new DirectoryInfo(path);
		}

		/// <summary>
		/// Legacy sessions receive the map as is. Otherwise an AddComputerId flag is added and the
		/// map goes through ExecuteIntegration. Its TypeName "GetComputerIsMemberOfCollection"
		/// becomes the command, and the map itself is nested under "Data".
		/// </summary>
		public bool GetComputerIsMemberOfCollection(QuabeNix.ZALVOTODeploy.Integration.ZALVOTOInventoryCollectionId collectionId)
		{
			var request = new TransferMap("GetComputerIsMemberOfCollection");
			request.Add("CollectionId", collectionId);
			if (LegacyAppDomainIntegration.IsLegacyRequest)
			{
				var response = Session.SendMessage(request);
				return response.BoolValue;
			}
			request.Add("AddComputerId", true);
			return ExecuteIntegration(request.TypeName, request, Guid.Empty).BoolValue;
		}

		/// <summary>
		/// Resolution order: a status text file wins and is parsed into the enum. With no agent
		/// database the result is null. Otherwise the result is Red when the Settings row
		/// IsExternalError contains "Error", else Green.
		/// </summary>
		public AgentStatus? GetCurrentAgentStatus()
		{
			CurrentAgentStatusFile.Refresh();
			if (CurrentAgentStatusFile.Exists)
			{
				return CurrentAgentStatusFile.ReadAllText().Trim().AsEnum0<AgentStatus>();
			}
			AgentDatabaseFile.Refresh();
			if (!AgentDatabaseFile.Exists)
			{
				return default(AgentStatus?);
			}
			using (ISqliteConnection sqliteConnection = SqliteConnection.OpenFile(AgentDatabaseFile.FullName))
			{
				// Yields a row only if a matching setting exists, so QueryBoolean is false when
				// the table has no such row.
				const string query = @"select 1 where exists (select * from Settings where Name = 'IsExternalError' and Value like '%Error%')";
				return sqliteConnection.QueryBoolean(query) ? AgentStatus.Red : AgentStatus.Green;
			}
		}

		private FileInfo GetCurrentAgentStatusFile()
		{
			string value = AppDomain.CurrentDomain.GetData("CurrentAgentStatusFile").AsString();
			if (value.IsEmpty())
			{
				value = Path.Combine(AgentDatabaseFolder.FullName, "CurrentAgentStatus.txt");
			}

			return new FileInfo(value);
		}

		/// <summary>
		/// Deletes every subfolder of Data except Backups, then opens an unencrypted Deploy.db,
		/// checks write access and upgrade needs, and updates the schema. On failure it writes the
		/// encoded error to LogManager.ErrorInfoFileName. It then exits with -1 in the default
		/// AppDomain, or rethrows so a hosting domain sees the failure.
		/// </summary>
		private void InitializeDatabase()
		{
			try
			{
				DirectoryInfo folder = new DirectoryInfo(AppInfo.Entry.AssemblyDirectory).GetFolder("Data");
				folder.Create();
				DirectoryInfo[] directories = folder.GetDirectories();
				foreach (DirectoryInfo directoryInfo in directories)
				{
					if (directoryInfo.Name != "Backups")
					{
						directoryInfo.TryDelete(true);
					}
				}
				DatabaseManager.Initialize(new DeploySchema(folder.GetFileInfo("Deploy.db").FullName, DatabaseEncryptionMethod.None));
				ProductDatabaseConfig.Current.VerifyWriteAccessToDatabaseDirectory();
				ProductDatabaseConfig.Current.ThrowIfApplicationRequiresUpgrade();
				DatabaseManager.Current.UpdateSchema();
			}
			catch (Exception exception)
			{
				Log.Current.Error(exception);
				File.WriteAllText(LogManager.ErrorInfoFileName, Error.Create(exception.StripWrapperExceptions()).EncodeAsString());
				if (AppDomain.CurrentDomain.IsDefaultAppDomain())
				{
					Environment.Exit(-1);
				}
				else
				{
					throw;
				}
			}
		}

		[NotNull]
		private Transfer MessageHandler([NotNull] Transfer input)
		{
			input.ThrowOnArgumentIsNull("input");
			Message message;
			try
			{
				byte[] data = input.BinaryValue.ToArray();
				using (MemoryStream memoryStream = new MemoryStream(data))
				{
					// The Guid is only read from a separate stream. When the header does not
					// match, data still holds the whole original payload and is deserialized as a
					// plain message.
					Guid header = memoryStream.ReadGuid();
					if (header == PendingDeploymentMessageFileHeader)
					{
						// A protected payload means the pending request file has been delivered,
						// so the file is removed before unwrapping.
						PendingDeployWithAgentRequestFile.TryDelete();
						byte[] protectedData = new byte[memoryStream.ReadLength()];
						memoryStream.ReadFullBuffer(protectedData);
						byte[] entropy = new byte[memoryStream.ReadLength()];
						memoryStream.ReadFullBuffer(entropy);
						data = Encryption.UnprotectForUser(entropy, protectedData);
					}
				}
				message = Deserialize<Message>(data);
			}
			catch (Exception exception)
			{
				Log.Current.Error(exception, "Error reading message");
				throw;
			}
			switch (message)
			{
			case StartDeploymentMessage startMessage:
				Log.Current.Debug("StartDeploymentMessage");
				try
				{
					// The license from the start message is loaded before the deployment object is
					// built.
					ProductLicense.Current.LoadLicenseInMemory(startMessage.License);
					RunningDeploymentOnAgent deployment = new RunningDeploymentOnAgent(this, startMessage);
					// Added before the task starts, so abort and integration messages arriving
					// during the run can find the deployment.
					Deployments.TryAdd(startMessage.Id, deployment);
					// The handler returns at once; the deployment runs on a background task, and
					// errors from Run are only passed to Log.Current.Ignore.
					Tasks.FireAndForget(Task.Run(delegate
					{
						try
						{
							deployment.Run();
						}
						catch (Exception exception)
						{
							Log.Current.Ignore(exception);
						}
						finally
						{
							PendingDeployWithAgentRequestFile.TryDelete();
							// TryRemove reassigns deployment to the removed entry, or to null if
							// none was found, in which case Dispose is skipped.
							Deployments.TryRemove(startMessage.Id, out deployment);
							deployment?.Dispose();
						}
					}));
				}
				catch (Exception exception)
				{
					Log.Current.Error(exception, "Unable to start Deployment");
					throw;
				}
				break;
			case AbortDeploymentMessage abortMessage:
				Log.Current.Debug("AbortDeploymentMessage");
				if (Deployments.TryGetValue(abortMessage.Id, out RunningDeploymentOnAgent abortedDeployment))
				{
					abortedDeployment.Abort();
				}
				break;
			case IntegrationRequest integrationMessage:
				Log.Current.Debug($"IntegrationRequest - {integrationMessage.Command} - {integrationMessage.Appdomain} - {integrationMessage.ProcessName} - {integrationMessage.OriginatingMachine}{Environment.NewLine}{integrationMessage.StackTrace}");
				// Forwards the call to the matching running deployment; with no match it only logs
				// the Id together with the current keys.
				if (Deployments.TryGetValue(integrationMessage.Id, out RunningDeploymentOnAgent integrationDeployment))
				{
					integrationDeployment.ExecuteIntegration(integrationMessage.Command, integrationMessage.Transfer);
					break;
				}
				Log.Current.Debug($"No deployments found of Id={integrationMessage.Id}. Current deployments='{string.Join(",", Deployments.Keys)}'");
				break;
			}
			return new TransferNull();
		}

		/// <summary>
		/// Serializes the message, protects it for the current user, and writes the header, the
		/// entropy length and bytes, then the payload length and bytes. An IOException is retried
		/// after 250 ms: the sixth failure makes attempts 6, which exceeds 5, so the loop gives up
		/// silently. Other exceptions are not retried and are logged as warnings, except
		/// ThreadAbortException.
		/// </summary>
		internal void SavePendingDeploymentMessage(ContinueDeploymentMessage message)
		{
			int attempts = 0;
			while (true)
			{
				try
				{
					byte[] entropy;
					byte[] bytes = Encryption.ProtectForUser(new Streamer().Serialize(message), out entropy);
					using (FileStream fileStream = PendingDeployWithAgentRequestFile.OpenWrite())
					{
						fileStream.WriteGuid(PendingDeploymentMessageFileHeader);
						fileStream.WriteLength(entropy.Length);
						fileStream.WriteFullBuffer(entropy);
						fileStream.WriteLength(bytes.Length);
						fileStream.WriteFullBuffer(bytes);
					}
				}
				catch (IOException)
				{
					if (++attempts > 5)
					{
						break;
					}
					Thread.Sleep(TimeSpan.FromSeconds(0.25));
					continue;
				}
				catch (Exception exception)
				{
					if (!(exception is ThreadAbortException))
					{
						Log.Current.Warning(exception);
					}
				}
				break;
			}
		}

		public static void SendDeployWithAgent(Message message)
		{
			QuabeNix.ZALVOTODeploy.Integration.ZALVOTOInventoryDatabase.Current.DeployWithAgent(message.PrepareForSibling(new Streamer()));
		}

		/// <summary>
		/// The status is serialized and gzip-compressed, then sent on a fire-and-forget task, so
		/// the caller does not wait for the sibling's reply.
		/// </summary>
		public void SendStatus([NotNull] StatusMessage statusMessage)
		{
			statusMessage.ThrowOnArgumentIsNull("statusMessage");
			byte[] bytes = Serialize(statusMessage);
			byte[] compressed = Compression.CompressToGzip(bytes);
			Tasks.FireAndForget(Task.Run(() => Session.SendMessage(new TransferBinary(compressed))));
		}

		[NotNull]
		private static byte[] Serialize([NotNull] Message message)
		{
			message.ThrowOnArgumentIsNull("message");
			return new Streamer().Serialize(message);
		}

		/// <summary>
		/// Opening runs on a background task; for legacy sessions this is where the pipe handshake
		/// happens and the reader thread starts.
		/// </summary>
		public void Start()
		{
			Tasks.FireAndForget(Task.Run(delegate
			{
				Session.Open();
			}));
		}

		public override string ToString()
		{
			return GetType().Name;
		}

		private static class LegacyAppDomainIntegration
		{
			/// <summary>
			/// Legacy mode is signalled by a "SafePipeHandle" string in AppDomain data, holding the
			/// outgoing and incoming pipe handles separated by ':'.
			/// </summary>
			public static bool IsLegacyRequest => AppDomain.CurrentDomain.GetData("SafePipeHandle") is string;

			public static ISession CreateResponse(Func<Transfer, Transfer> messageHandler)
			{
				return new LegacyResponseSession(messageHandler);
			}

			private sealed class LegacyResponseSession : LegacySession
			{
				public LegacyResponseSession(Func<Transfer, Transfer> messageHandler) : base(AppDomain.CurrentDomain, messageHandler)
				{
				}
			}

			private abstract class LegacySession : ISession
			{
				/// <summary>
				/// Stored as the single type byte in each frame; Success and Failed answer an
				/// earlier Request with the same message Guid.
				/// </summary>
				private enum MessageType : byte
				{
					Request,
					Success,
					Failed
				}

				private readonly Guid HandshakeId;

				private Func<Transfer, Transfer> _messageHandler;

				/// <summary>
				/// Pending outgoing requests keyed by their per-request Guid; the reader thread
				/// completes and removes each entry when the answer arrives.
				/// </summary>
				private readonly ConcurrentDictionary<Guid, TaskCompletionSource<Transfer>> SentMessages = Threads.SafeDictionary<Guid, TaskCompletionSource<Transfer>>();

				public Version SiblingVersion { get; } = new Version("6.4");

				protected LegacySession([NotNull] AppDomain responseDomain, Func<Transfer, Transfer> messageHandler)
				{
					ResponseDomain = responseDomain ?? throw new ArgumentNullException("responseDomain");
					_messageHandler = messageHandler;
					HandshakeId = ResponseDomain.GetData("HandshakeId").AsString().AsGuid();
					string[] pipeHandles = AppDomain.CurrentDomain.GetData("SafePipeHandle").AsString().Split(':');
					// The first handle is the outgoing pipe and the second the incoming one.
					Out = new AnonymousPipeClientStream(PipeDirection.Out, pipeHandles[0]);
					In = new AnonymousPipeClientStream(PipeDirection.In, pipeHandles[1]);
				}

				private PipeStream In { get; }

				private PipeStream Out { get; }

				protected AppDomain ResponseDomain { get; }

				public ManualResetEventSlim Closed => null;

				public void Close()
				{
					Closed?.Set();
				}

				public bool IsClosed => Closed?.IsSet ?? true;

				/// <summary>
				/// Handshake: send version 1 and HandshakeId, read the sibling's version (only
				/// logged when above 1), then require the same Guid back. The reader thread starts
				/// only after a successful handshake, and replies can only be received once it
				/// runs.
				/// </summary>
				public virtual void Open()
				{
					Out.WriteLength(1);
					Out.WriteGuid(HandshakeId);
					int siblingVersion = In.ReadLength();
					if (siblingVersion > 1)
					{
						Log.Current.Debug($"Sibling supports up to version {siblingVersion}");
					}
					if (In.ReadGuid() != HandshakeId)
					{
						throw new InvalidOperationException("Invalid handshake from sibling");
					}
					Threads.StartBackgroundThread(StartReading, "AppDomainIntegration");
				}

				/// <summary>
				/// The completion source is registered before the frame is written, so a reply
				/// arriving immediately still finds its entry.
				/// </summary>
				public Task<Transfer> SendMessageAsync(Transfer data)
				{
					data.ThrowOnArgumentIsNull("data");
					Guid guid = Guid.NewGuid();
					TaskCompletionSource<Transfer> taskCompletionSource = (SentMessages[guid] = new TaskCompletionSource<Transfer>());
					SendMessage(MessageType.Request, guid, data);
					return taskCompletionSource.Task;
				}

				/// <summary>
				/// Blocks for up to 90 seconds. On timeout the pending entry stays in SentMessages
				/// until a late reply or a reader failure removes it.
				/// </summary>
				public Transfer SendMessage(Transfer data)
				{
					data.ThrowOnArgumentIsNull("data");
					Task<Transfer> task = SendMessageAsync(data);
					if (task.Wait(TimeSpan.FromSeconds(90.0)))
					{
						return task.Result;
					}
					throw new TimeoutException("Sibling failed to return in time");
				}

				/// <summary>
				/// Runs the local handler for one incoming request. A null response is treated as
				/// an error. Any exception is sent back as a Failed frame holding the encoded
				/// Error, tagged with the handler's target type, declaring type and method name.
				/// </summary>
				private void HandleMessage(Guid messageId, [NotNull] Transfer transfer, [NotNull] Func<Transfer, Transfer> messageHandler)
				{
					transfer.ThrowOnArgumentIsNull("transfer");
					messageHandler.ThrowOnArgumentIsNull("messageHandler");
					try
					{
						Transfer response = messageHandler(transfer);
						if (response == null)
						{
							throw new NullReferenceException();
						}
						SendMessage(MessageType.Success, messageId, response);
					}
					catch (Exception ex)
					{
						ex.Data["messageHandler"] = string.Format("{0}.{1}.{2}", messageHandler.Target.GetType(), messageHandler.Method.DeclaringType, messageHandler.Method.Name);
						SendMessage(MessageType.Failed, messageId, new TransferString(Error.Create(ex).EncodeAsString()));
					}
				}

				/// <summary>
				/// If the error text cannot be decoded, the decoding exception itself is returned
				/// in place of the sibling's error.
				/// </summary>
				private Error ParseError([NotNull] Transfer result)
				{
					result.ThrowOnArgumentIsNull("result");
					try
					{
						return Error.Create(result.StringValue);
					}
					catch (Exception ex)
					{
						return ex;
					}
				}

				/// <summary>
				/// Frame layout: message Guid, type byte, format type name, JSON body. The lock on
				/// Out keeps frames from concurrent senders from interleaving on the pipe.
				/// </summary>
				private void SendMessage(MessageType type, Guid messageId, [NotNull] Transfer data)
				{
					data.ThrowOnArgumentIsNull("data");
					lock (Out)
					{
						Out.WriteGuid(messageId);
						Out.WriteByte((byte)type);
						Out.WriteString(typeof(TransferFormatJson).ToString());
						Out.WriteString(data.AsJson);
					}
				}

				/// <summary>
				/// Reads frames until the pipe fails or a frame uses an unexpected format. Requests
				/// run on separate tasks so reading never waits on a handler. Replies whose Id is
				/// not pending are dropped.
				/// </summary>
				public void StartReading()
				{
					try
					{
						while (true)
						{
							Guid messageId = In.ReadGuid();
							MessageType messageType = (MessageType)(byte)In.ReadByte();
							string format = In.ReadString();
							if (format != typeof(TransferFormatJson).ToString())
							{
								throw new NotSupportedException($"Incorrect format specified, expected {typeof(TransferFormatJson)} but received {format}");
							}
							// A body that fails to parse becomes TransferNull rather than stopping
							// the loop.
							Transfer transfer = TransferFormat.Json.ParseOrDefault(In.ReadString()) ?? new TransferNull();
							switch (messageType)
							{
							case MessageType.Request:
								Tasks.FireAndForget(Task.Run(delegate
								{
									HandleMessage(messageId, transfer, _messageHandler);
								}));
								break;
							case MessageType.Success:
							{
								if (SentMessages.TryRemove(messageId, out TaskCompletionSource<Transfer> completedMessage))
								{
									completedMessage.SetResult(transfer);
								}
								break;
							}
							case MessageType.Failed:
							{
								if (SentMessages.TryRemove(messageId, out TaskCompletionSource<Transfer> failedMessage))
								{
									failedMessage.SetException(new ErrorException(ParseError(transfer)));
								}
								break;
							}
							}
						}
					}
					catch (Exception exception)
					{
						try
						{
							// Once reading stops, every still-pending request is failed with the
							// same exception, so waiting callers in SendMessage are released
							// instead of waiting for their timeout.
							while (SentMessages.Keys.FirstOrDefault() is Guid key && SentMessages.TryRemove(key, out TaskCompletionSource<Transfer> value))
							{
								value.SetException(exception);
							}
						}
						catch
						{
							// ignored
						}
					}
				}
			}
		}
	}
}
