// Stand-in for the framework's console protocol server: console users, server mode and protocol errors.
using System;
using QuabeNix.Data;
using QuabeNix.Serialization;
using QuabeNix.Stats;

namespace QuabeNix.Protocol
{
	public static class ConsoleUser
	{
		// No directory to resolve accounts against here: the stored names (the product's ConsoleUsers table) are only normalized.
		public static void UpdateUserNames()
		{
			using (var db = FrameworkTables.Connect())
			{
				db.Execute("update or ignore ConsoleUsers set Name = trim(Name) where Name <> trim(Name)");
			}
		}
	}

	public static class ProductProtocolServer
	{
		// Set by the row ProductProtocolServer.IsServerMode = True in Settings (the console serving other machines).
		public static bool IsServerMode => bool.TryParse(DatabaseManager.Current?.ReadSetting("ProductProtocolServer.IsServerMode"), out bool value) && value;
	}

	[Streamable]
	public sealed class ProtocolError
	{
		[UsedImplicitly]
		private ProtocolError()
		{
		}

		public ProtocolError(Exception exception)
		{
			Message = exception.Message;
			Type = exception.GetType().FullName;
		}

		[Streamable] public string Message { get; private set; }
		[Streamable] public string Type { get; private set; }

		public Exception AsException() => new InvalidOperationException($"{Type}: {Message}");
	}
}
