// Stand-in for the framework's data layer: SQLite database manager, settings, typed ids, events, encryption.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using QuabeNix.Data.SQLite;

namespace QuabeNix.Data
{
	public abstract class DatabaseSchema
	{
		protected DatabaseSchema(string databasePath)
		{
			DatabasePath = databasePath;
		}

		public string DatabasePath { get; }
		public abstract IEnumerable<string> Statements { get; }
	}

	public abstract class DatabaseManager
	{
		protected DatabaseManager(DatabaseSchema schema)
		{
			Schema = schema;
		}

		public static DatabaseManager Current { get; private set; }
		public DatabaseSchema Schema { get; }

		public static void Initialize(DatabaseSchema schema)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(schema.DatabasePath)));
			var manager = new SqliteDatabaseManager(schema);
			manager.UpdateSchema();
			Current = manager;
		}

		public abstract SqliteConnection Connect();

		public void UpdateSchema()
		{
			using (var db = Connect())
			{
				db.Execute("CREATE TABLE IF NOT EXISTS Settings(Name TEXT PRIMARY KEY, Value TEXT)");
				foreach (var statement in Schema.Statements)
				{
					db.Execute(statement);
				}
			}
		}

		public string ReadSetting(string name)
		{
			using (var db = Connect())
			{
				return db.QueryValue<string>("SELECT Value FROM Settings WHERE Name = @0", name);
			}
		}

		public void WriteSetting(string name, string value)
		{
			using (var db = Connect())
			{
				db.Execute("INSERT OR REPLACE INTO Settings(Name, Value) VALUES(@0, @1)", name, value);
			}
		}

		public void Cleanup()
		{
			using (var db = Connect())
			{
				db.Execute("VACUUM");
			}
		}
	}

	public sealed class SqliteDatabaseManager : DatabaseManager
	{
		public SqliteDatabaseManager(DatabaseSchema schema) : base(schema)
		{
			ConnectionString = new SqliteConnectionString(new FileInfo(Path.GetFullPath(schema.DatabasePath)));
		}

		public SqliteConnectionString ConnectionString { get; }
		public override SqliteConnection Connect() => new SqliteConnection(ConnectionString.DatabaseFile.FullName);
	}

	public sealed class SqliteConnectionString
	{
		public SqliteConnectionString(FileInfo databaseFile)
		{
			DatabaseFile = databaseFile;
		}

		public FileInfo DatabaseFile { get; }
	}

	public static class Encryption
	{
		public static byte[] ProtectForUser(byte[] data, out byte[] entropy)
		{
			entropy = new byte[16];
			using (var random = RandomNumberGenerator.Create())
			{
				random.GetBytes(entropy);
			}
			return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
		}

		public static byte[] UnprotectForUser(byte[] protectedData, byte[] entropy) => ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
	}

	public interface INotifySubscriber<T>
	{
		event Action<T> Published;
	}

	public class NotifyPublisher<T> : INotifySubscriber<T>
	{
		public event Action<T> Published;
		public void Publish(T value) => Published?.Invoke(value);
	}

	public interface IEventSubscriber
	{
		void Subscribe(EventHandler handler);
	}

	public class EventPublisher : IEventSubscriber
	{
		event EventHandler Published;
		public void Subscribe(EventHandler handler) => Published += handler;
		public void Publish(object sender, EventArgs e) => Published?.Invoke(sender, e ?? EventArgs.Empty);
	}

	public class InstanceChangedEventArgs<T, TId>
	{
	}

	[Serializable, TypeConverter(typeof(TypedIdConverter))]
	public abstract class TypedId : IEquatable<TypedId>
	{
		protected TypedId(int value)
		{
			Value = value;
		}

		public int Value { get; }
		public int AsInt() => Value;
		public bool Equals(TypedId other) => !(other is null) && other.GetType() == GetType() && other.Value == Value;
		public override bool Equals(object obj) => Equals(obj as TypedId);
		public override int GetHashCode() => Value;
		public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
		public static bool operator ==(TypedId a, TypedId b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(TypedId a, TypedId b) => !(a == b);

		internal static TypedId Create(Type type, object value) => value == null || value is DBNull || value as string == ""
			? null : (TypedId) Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Convert.ToInt32(value, CultureInfo.InvariantCulture) }, null);
	}

	public sealed class TypedIdConverter : TypeConverter
	{
		readonly Type _type;

		public TypedIdConverter(Type type)
		{
			_type = type;
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || sourceType == typeof(int) || sourceType == typeof(long);
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string);
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) => TypedId.Create(_type, value);
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) => value?.ToString();
	}

	// Conversions between stored values (SQLite cells, setting text) and the typed values the code reads.
	public static class DbValue
	{
		public static object ToDb(object value)
		{
			switch (value)
			{
				case null:
					return DBNull.Value;
				case TypedId id:
					return id.Value;
				case Enum e:
					return Convert.ToInt64(e, CultureInfo.InvariantCulture);
				case Error error:
					return error.IsEmpty ? (object) DBNull.Value : error.EncodeAsString();
				case Authentication.Credentials credentials:
					return (object) credentials.UserName ?? DBNull.Value;
				case Runner.TargetHostName host:
					return (string) host;
				case bool b:
					return b ? 1 : 0;
				case string _:
				case int _:
				case long _:
				case short _:
				case byte _:
				case double _:
				case float _:
				case decimal _:
				case byte[] _:
				case DateTime _:
					return value;
				case TimeSpan t:
					return t.ToString("c", CultureInfo.InvariantCulture);
				default:
					return value.AsString();
			}
		}

		public static string ToText(object value)
		{
			switch (value)
			{
				case null:
					return null;
				case Enum e:
					return e.ToString();
				case DateTime d:
					return d.ToString("o", CultureInfo.InvariantCulture);
				case bool b:
					return b ? "true" : "false";
				default:
					var v = ToDb(value);
					return v is DBNull ? null : v.AsString();
			}
		}

		public static object To(object value, Type type)
		{
			var target = Nullable.GetUnderlyingType(type) ?? type;
			if (value == null || value is DBNull)
			{
				return target == typeof(Error) ? Error.Empty : null;
			}
			if (target.IsInstanceOfType(value))
			{
				return value;
			}
			var text = value as string;
			if (typeof(TypedId).IsAssignableFrom(target))
			{
				return TypedId.Create(target, value);
			}
			if (target.IsEnum)
			{
				return text != null && !int.TryParse(text, out _) ? Enum.Parse(target, text, true) : Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
			}
			if (target == typeof(bool))
			{
				return text != null ? text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
			}
			if (target == typeof(DateTime) && text != null)
			{
				return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			}
			if (target == typeof(TimeSpan))
			{
				return text != null ? TimeSpan.Parse(text, CultureInfo.InvariantCulture) : TimeSpan.FromTicks(Convert.ToInt64(value, CultureInfo.InvariantCulture));
			}
			if (target == typeof(Error))
			{
				return Error.Create(value.AsString());
			}
			if (target == typeof(string))
			{
				return value.AsString();
			}
			if (target == typeof(Guid))
			{
				return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(text);
			}
			var converter = TypeDescriptor.GetConverter(target);
			if (text != null && converter.CanConvertFrom(typeof(string)))
			{
				return converter.ConvertFrom(null, CultureInfo.InvariantCulture, text);
			}
			return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}
	}

	public sealed class PropertyChangedPublisher
	{
		public event PropertyChangedEventHandler Published;
		public void Publish(object sender, string propertyName) => Published?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
	}

	public sealed class SettingProperty
	{
		public SettingProperty(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public sealed class Setting
	{
		public Setting(string name)
		{
			Property = new SettingProperty(name);
		}

		public SettingProperty Property { get; }
	}

	public abstract class SettingsBase<T> where T : SettingsBase<T>, new()
	{
		static readonly Lazy<T> Instance = new Lazy<T>(() => new T());

		public static T Current => Instance.Value;
		public PropertyChangedPublisher PropertyChanged { get; } = new PropertyChangedPublisher();

		// Read from the Settings table on every get, so a row a tester changes is seen at once.
		protected TV Get<TV>(TV defaultValue, [CallerMemberName] string name = null)
		{
			var manager = DatabaseManager.Current;
			if (manager == null)
			{
				return defaultValue;
			}
			var text = manager.ReadSetting(Key(name));
			return text == null ? defaultValue : (TV) DbValue.To(text, typeof(TV));
		}

		protected void Set<TV>(TV value, [CallerMemberName] string name = null)
		{
			var manager = DatabaseManager.Current ?? throw new InvalidOperationException("The database is not initialized");
			var text = DbValue.ToText(value);
			if (manager.ReadSetting(Key(name)) == text)
			{
				return;
			}
			manager.WriteSetting(Key(name), text);
			PropertyChanged.Publish(this, name);
		}

		static string Key(string name) => typeof(T).Name + "." + name;
	}
}
