// Stand-in for the framework's SQLite access, over Mono.Data.Sqlite with positional @0, @1 ... parameters.
using System;
using System.Data;
using System.Linq;
using Sql = Mono.Data.Sqlite;

namespace QuabeNix.Data.SQLite
{
	public interface ISqliteTransaction : IDisposable
	{
		void Commit();
	}

	public interface ISqliteConnection : IDisposable
	{
		bool QueryBoolean(string sql, params object[] args);
	}

	public sealed class SqliteConnection : ISqliteConnection
	{
		readonly Sql.SqliteConnection _connection;

		public SqliteConnection(string databaseFile)
		{
			_connection = new Sql.SqliteConnection($"Data Source={databaseFile};Version=3;Pooling=False;Default Timeout=60");
			_connection.Open();
			Execute("PRAGMA busy_timeout=60000");
		}

		public static ISqliteConnection OpenFile(string path) => new SqliteConnection(path);

		Sql.SqliteCommand Command(string sql, object[] args)
		{
			var command = new Sql.SqliteCommand(sql, _connection) { CommandTimeout = 60 };
			for (var i = 0; i < (args?.Length ?? 0); i++)
			{
				command.Parameters.AddWithValue("@" + i, DbValue.ToDb(args[i]));
			}
			return command;
		}

		public int Execute(string sql, params object[] args)
		{
			using (var command = Command(sql, args))
			{
				return command.ExecuteNonQuery();
			}
		}

		public void Insert(string table, string columns, params object[] values) =>
			Execute($"INSERT INTO {table}({columns}) VALUES({string.Join(", ", values.Select((v, i) => "@" + i))})", values);

		public T GetLastInsertId<T>() => QueryValue<T>("SELECT last_insert_rowid()");

		public DataTable Query(string sql, params object[] args)
		{
			var table = new DataTable();
			using (var command = Command(sql, args))
			using (var reader = command.ExecuteReader())
			{
				for (var i = 0; i < reader.FieldCount; i++)
				{
					var name = reader.GetName(i);
					table.Columns.Add(table.Columns.Contains(name) ? name + i : name, typeof(object));
				}
				var values = new object[reader.FieldCount];
				while (reader.Read())
				{
					reader.GetValues(values);
					table.Rows.Add(values);
				}
			}
			return table;
		}

		public T QueryValue<T>(string sql, params object[] args)
		{
			using (var command = Command(sql, args))
			{
				var value = DbValue.To(command.ExecuteScalar(), typeof(T));
				return value == null ? default(T) : (T) value;
			}
		}

		public bool QueryBoolean(string sql, params object[] args) => QueryValue<bool>(sql, args);

		// BEGIN IMMEDIATE takes the write lock up front, so two writers wait for each other instead of failing.
		public ISqliteTransaction BeginTransaction()
		{
			Execute("BEGIN IMMEDIATE");
			return new Transaction(this);
		}

		public void Dispose() => _connection.Dispose();

		sealed class Transaction : ISqliteTransaction
		{
			readonly SqliteConnection _db;
			bool _done;

			public Transaction(SqliteConnection db)
			{
				_db = db;
			}

			public void Commit()
			{
				_db.Execute("COMMIT");
				_done = true;
			}

			public void Dispose()
			{
				if (!_done)
				{
					_done = true;
					_db.Execute("ROLLBACK");
				}
			}
		}
	}
}
