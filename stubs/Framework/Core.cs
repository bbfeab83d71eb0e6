// Stand-in for the framework's core types (QuabeNix root namespace): app info, errors, program registry, helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Text;
using QuabeNix.Diagnostics;
using Newtonsoft.Json;

namespace QuabeNix
{
	public static class AppInfo
	{
		public const bool IsDebug = false;
		public static bool IsQAMode => Environment.GetEnvironmentVariable("QUABENIX_QA") == "1";
		public static bool IsTesting { get; }
		public static System.Diagnostics.Process Process => System.Diagnostics.Process.GetCurrentProcess();

		public static class Entry
		{
			static Assembly Assembly => System.Reflection.Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;

			public static string CompanyCommonAppDataFolder
			{
				get
				{
					var folder = Environment.GetEnvironmentVariable("QUABENIX_PROGRAMDATA");
					return string.IsNullOrEmpty(folder)
						? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuabeNix") : folder;
				}
			}

			public static string AssemblyDirectory => Path.GetDirectoryName(Assembly.Location) is string d && d.Length > 0 ? d : AppDomain.CurrentDomain.BaseDirectory;
			public static Version Version => Assembly.GetName().Version;
		}
	}

	public static class ContractPreconditions
	{
		public static void ThrowOnArgumentIsNull<T>(this T value, string paramName) where T : class
		{
			if (value == null)
			{
				throw new ArgumentNullException(paramName);
			}
		}
	}

	public static class EmptyArray<T>
	{
		public static readonly T[] Instance = new T[0];
	}

	[Serializable]
	public sealed class Error : IEquatable<Error>
	{
		public static readonly Error Empty = new Error(null, null);

		public Error(string type, string message)
		{
			Type = type;
			Message = message;
		}

		public string Type { get; }
		public string Message { get; }
		public bool IsEmpty => Type == null && Message == null;

		public static Error Create(Exception exception) => exception == null ? null : new Error(exception.GetType().FullName, exception.Message);

		public static Error Create(string encoded)
		{
			if (string.IsNullOrEmpty(encoded))
			{
				return Empty;
			}
			try
			{
				var e = JsonConvert.DeserializeObject<Error>(encoded);
				if (e != null)
				{
					return e;
				}
			}
			catch (JsonException)
			{
			}
			return new Error(null, encoded);
		}

		public string EncodeAsString() => IsEmpty ? null : JsonConvert.SerializeObject(this);
		public static implicit operator Error(Exception exception) => Create(exception);
		public bool Equals(Error other) => other != null && Type == other.Type && Message == other.Message;
		public override bool Equals(object obj) => Equals(obj as Error);
		public override int GetHashCode() => (Type ?? "").GetHashCode() ^ (Message ?? "").GetHashCode();
		public override string ToString() => Message;
	}

	[Serializable]
	public class ErrorException : Exception
	{
		public ErrorException(Error error) : base(error?.Message)
		{
			Error = error;
		}

		protected ErrorException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public Error Error { get; }
	}

	public static class FileSystem
	{
		public static DirectoryInfo GetFolder(this DirectoryInfo folder, string name) => new DirectoryInfo(Path.Combine(folder.FullName, name));
		public static FileInfo GetFileInfo(this DirectoryInfo folder, string name) => new FileInfo(Path.Combine(folder.FullName, name));
		public static string ReadAllText(this FileInfo file) => File.ReadAllText(file.FullName);
		public static bool SafeDirectoryExists(string path) => Try(() => Directory.Exists(path));
		public static bool IsUncSharePath(string path) => path != null && (path.StartsWith(@"\\") || path.StartsWith("//"));
		// No SMB shares here: a local path stays as it is.
		public static string PathToUnc(string path) => path;

		public static void TryDelete(this DirectoryInfo folder, bool recursive) => Try(() => { folder.Delete(recursive); return true; });
		public static void TryDelete(this FileInfo file) => Try(() => { file.Delete(); return true; });

		public static void EmptyDirectory(string path)
		{
			var folder = new DirectoryInfo(path);
			if (!folder.Exists)
			{
				return;
			}
			folder.GetFiles().ForEach(f => f.Delete());
			folder.GetDirectories().ForEach(d => d.Delete(true));
		}

		public static IEnumerable<string> GetAllFiles(string path, Func<string, bool> filter) =>
			Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : new string[0];

		static bool Try(Func<bool> action)
		{
			try
			{
				return action();
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	public interface IProgramInfo
	{
		void Register<TService, TImpl>() where TImpl : TService;
		void Register<T>(Func<T> factory);
		void Register<TArg, TService>(Func<TArg, TService> factory);
		void ReplaceRegistration<T>(Func<T> factory);
		void ReplaceRegistration<TArg, TService>(Func<TArg, TService> factory);
		T Resolve<T>();
		TResult Resolve<TArg, TResult>(TArg arg);
		IEnumerable<T> ResolveAll<T>();
		ITracer Tracer { get; }
		string ProductCode { get; }
	}

	public class ProgramInfo : IProgramInfo
	{
		// A factory without an argument makes one instance, on first use.
		readonly Dictionary<(Type, Type), List<Func<object, object>>> _registrations = new Dictionary<(Type, Type), List<Func<object, object>>>();

		public ProgramInfo()
		{
			// The framework's defaults, resolved before anyone registers them.
			Register<ILogManager>(() => new LogManager());
			Register<Cloud.IPublicZALVOTOCloud>(() => new Cloud.PublicZALVOTOCloud());
			Register<Runner.IRunner, Runner.IRunnerStatus>(runner => new Runner.RunnerStatus());
			Register<Runner.IRunner, Runner.ITargetInfo>(runner => new Runner.RunnerTargetInfo());
		}

		public static IProgramInfo Current { get; private set; }

		public static void Initialize<T>(bool isService) where T : ProgramInfo, new() => Current = new T();

		public ITracer Tracer => null;
		public string ProductCode => GetType().Name;

		public void Register<TService, TImpl>() where TImpl : TService => Add(null, typeof(TService), _ => Activator.CreateInstance(typeof(TImpl), true), false);
		public void Register<T>(Func<T> factory) => Add(null, typeof(T), _ => factory(), false);
		public void Register<TArg, TService>(Func<TArg, TService> factory) => Add(typeof(TArg), typeof(TService), a => factory((TArg) a), false);
		public void ReplaceRegistration<T>(Func<T> factory) => Add(null, typeof(T), _ => factory(), true);
		public void ReplaceRegistration<TArg, TService>(Func<TArg, TService> factory) => Add(typeof(TArg), typeof(TService), a => factory((TArg) a), true);

		void Add(Type arg, Type service, Func<object, object> factory, bool replace)
		{
			if (arg == null)
			{
				var create = factory;
				var instance = new OnDemand<object>(() => create(null));
				factory = _ => instance.Value;
			}
			lock (_registrations)
			{
				if (!_registrations.TryGetValue((arg, service), out var list) || replace)
				{
					_registrations[(arg, service)] = list = new List<Func<object, object>>();
				}
				list.Add(factory);
			}
		}

		List<Func<object, object>> Find(Type arg, Type service)
		{
			lock (_registrations)
			{
				if (_registrations.TryGetValue((arg, service), out var list))
				{
					return list.ToList();
				}
			}
			return new List<Func<object, object>>();
		}

		public T Resolve<T>() => (T) Resolve(typeof(T));
		internal object Resolve(Type service) => (Find(null, service).LastOrDefault() ?? throw new InvalidOperationException($"Nothing registered for {service}"))(null);
		public TResult Resolve<TArg, TResult>(TArg arg) => (TResult) (Find(typeof(TArg), typeof(TResult)).LastOrDefault() ?? throw new InvalidOperationException($"Nothing registered for {typeof(TArg)} -> {typeof(TResult)}"))(arg);

		public IEnumerable<T> ResolveAll<T>() => Factories(typeof(T)).Select(f => (T) f()).ToList();

		internal IEnumerable<Func<object>> Factories(Type service) => Find(null, service).Select(f => (Func<object>) (() => f(null))).ToList();
	}

	public class OnDemand<T>
	{
		readonly Func<T> _factory;
		readonly object _lock = new object();
		T _value;
		volatile bool _created;

		public OnDemand() : this(() => (T) Activator.CreateInstance(typeof(T), true))
		{
		}

		public OnDemand(Func<T> factory)
		{
			_factory = factory;
		}

		public T Value => GetOrCreate();

		public T GetOrCreate()
		{
			if (_created)
			{
				return _value;
			}
			lock (_lock)
			{
				if (!_created)
				{
					_value = _factory();
					_created = true;
				}
				return _value;
			}
		}

		public bool Reset(out T value)
		{
			lock (_lock)
			{
				value = _value;
				var wasCreated = _created;
				_created = false;
				_value = default(T);
				return wasCreated;
			}
		}

		public void Reset() => Reset(out _);
		public static implicit operator T(OnDemand<T> onDemand) => onDemand.Value;
	}

	public static class TempFolder
	{
		public static readonly TempLocation User = new TempLocation();
	}

	public sealed class TempLocation
	{
		public TempLocation Process => this;

		public TempFile GetTempFileName(string extension, bool create)
		{
			var file = new TempFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension));
			File.WriteAllBytes(file.FullName, new byte[0]);
			return file;
		}
	}

	public sealed class TempFile : IDisposable
	{
		public TempFile(string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; }
		public void Dispose() => new FileInfo(FullName).TryDelete();
	}

	public sealed class ReflectedValue
	{
		readonly object _value;

		public ReflectedValue(object value)
		{
			_value = value;
		}

		public int AsInt() => _value == null || _value is DBNull ? 0 : Convert.ToInt32(_value, CultureInfo.InvariantCulture);
	}

	public static class Extensions
	{
		public static TimeSpan Elapsed(this DateTime value) => (value.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now) - value;
		public static TimeSpan? Elapsed(this DateTime? value) => value?.Elapsed();
		public static bool IsEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
		public static bool IsNotEmpty<T>(this IEnumerable<T> items) => !items.IsEmpty();
		public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);
		public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);
		public static List<T> AsList<T>(this IEnumerable<T> items) => items as List<T> ?? items.ToList();

		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items.ToList())
			{
				action(item);
			}
		}

		public static void RemoveItems<T>(this ICollection<T> collection, IEnumerable<T> items) => items.ToList().ForEach(i => collection.Remove(i));
		public static string AsString(this object value) => value == null || value is DBNull ? null : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
		public static int AsInt(this string value, int defaultValue) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
		public static ReflectedValue Reflect(this object value) => new ReflectedValue(value);
		public static Guid AsGuid(this string value) => Guid.TryParse(value, out var g) ? g : Guid.Empty;
		public static DateTime AsDateTime(this string value) => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		public static T AsEnum0<T>(this string value) where T : struct => Enum.TryParse(value, true, out T result) ? result : default(T);
		public static bool HasProperty(this PropertyChangedEventArgs e, params string[] names) => string.IsNullOrEmpty(e.PropertyName) || names.Contains(e.PropertyName);
		public static bool HasProperty(this PropertyChangedEventArgs e, params Data.SettingProperty[] properties) => e.HasProperty(properties.Select(p => p.Name).ToArray());
		public static string JoinWith(this IEnumerable<string> items, string separator) => string.Join(separator, items);

		public static Exception StripWrapperExceptions(this Exception exception)
		{
			while ((exception is AggregateException || exception is TargetInvocationException || exception is TypeInitializationException) && exception.InnerException != null)
			{
				exception = exception.InnerException;
			}
			return exception;
		}

		public static void Rethrow(this Exception exception) => ExceptionDispatchInfo.Capture(exception).Throw();
		public static bool IsWin32Error(this Exception exception, int code) => exception is System.ComponentModel.Win32Exception w && w.NativeErrorCode == code || exception?.HResult == code;
		public static bool IsNot<T>(this T value, T other) => !EqualityComparer<T>.Default.Equals(value, other);
		public static bool IsNotOneOf<T>(this T value, params T[] values) => !values.Contains(value);
		public static TValue GetValue<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var v) ? v : default(TValue);
		public static DateTime AsLocalTime(this DateTime value) => value.Kind == DateTimeKind.Local ? value : value.ToLocalTime();

		public static Guid ReadGuid(this Stream stream) => new Guid(stream.ReadBytes(16));
		public static int ReadLength(this Stream stream) => BitConverter.ToInt32(stream.ReadBytes(4), 0);
		public static string ReadString(this Stream stream) => Encoding.UTF8.GetString(stream.ReadBytes(stream.ReadLength()));
		public static void WriteGuid(this Stream stream, Guid value) => stream.WriteFullBuffer(value.ToByteArray());
		public static void WriteLength(this Stream stream, int length) => stream.WriteFullBuffer(BitConverter.GetBytes(length));
		public static void WriteFullBuffer(this Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);

		public static void WriteString(this Stream stream, string value)
		{
			var bytes = Encoding.UTF8.GetBytes(value ?? "");
			stream.WriteLength(bytes.Length);
			stream.WriteFullBuffer(bytes);
		}

		public static void ReadFullBuffer(this Stream stream, byte[] buffer)
		{
			for (int read = 0, n; read < buffer.Length; read += n)
			{
				if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
				{
					throw new EndOfStreamException();
				}
			}
		}

		static byte[] ReadBytes(this Stream stream, int count)
		{
			var buffer = new byte[count];
			stream.ReadFullBuffer(buffer);
			return buffer;
		}
	}
}
