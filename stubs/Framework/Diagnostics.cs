// Stand-in for the framework's diagnostics: logging to stdout and <data>/ZALVOTO Deploy/Deploy.log.
using System;
using System.IO;

namespace QuabeNix.Diagnostics
{
	public static class Assertion
	{
		public static T NotNull<T>(T value) => value == null ? throw new ArgumentNullException(typeof(T).Name) : value;
	}

	public sealed class EventId
	{
		readonly string _text;

		public EventId(int id, string name)
		{
			_text = $"{name}({id})";
		}

		public override string ToString() => _text;
	}

	public static class CommonEventIds
	{
		public static class System
		{
			public static readonly EventId LoadWrongAssembly = new EventId(1001, nameof(LoadWrongAssembly));
		}

		public static class Debug
		{
			public static readonly EventId PackageLibraryRepo = new EventId(2001, nameof(PackageLibraryRepo));
		}
	}

	public interface ITracer
	{
	}

	public interface ILogManager
	{
		void SetDebugLogFile(FileInfo file);
		string ErrorInfoFileName { get; }
	}

	public sealed class LogManager : ILogManager
	{
		public void SetDebugLogFile(FileInfo file) => Log.Current.FileName = file.FullName;
		public string ErrorInfoFileName => Path.Combine(AppInfo.Entry.AssemblyDirectory, "ErrorInfo.txt");
	}

	public static class Log
	{
		public static Logger Current { get; } = new Logger();
	}

	public sealed class Logger
	{
		readonly object _lock = new object();
		string _fileName;

		public string FileName
		{
			get => _fileName ?? Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "ZALVOTO Deploy", "Deploy.log");
			set => _fileName = value;
		}

		public void Error(Exception exception, string message = null) => Write("ERROR", null, message, exception);
		public void Error(EventId id, string message) => Write("ERROR", id, message, null);
		public void Warning(Exception exception, string message = null) => Write("WARN", null, message, exception);
		public void Warning(EventId id, string message) => Write("WARN", id, message, null);
		public void Info(string message) => Write("INFO", null, message, null);
		public void Debug(Exception exception, string message = null) => Write("DEBUG", null, message, exception);
		public void Debug(EventId id, string format, params object[] args) => Write("DEBUG", id, Format(format, args), null);
		public void Debug(string format, params object[] args) => Write("DEBUG", null, Format(format, args), null);
		public void Ignore(Exception exception) => Write("IGNORE", null, null, exception);

		static string Format(string format, object[] args) => args == null || args.Length == 0 ? format : string.Format(format, args);

		void Write(string level, EventId id, string message, Exception exception)
		{
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {(id == null ? "" : id + " ")}{message}{(message != null && exception != null ? " " : "")}{exception}";
			lock (_lock)
			{
				Console.WriteLine(line);
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(FileName));
					File.AppendAllText(FileName, line + Environment.NewLine);
				}
				catch (Exception)
				{
					// The log file is best effort; stdout still has the line.
				}
			}
		}
	}
}
