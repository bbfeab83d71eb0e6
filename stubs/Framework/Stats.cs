// Stand-in for the framework's usage statistics store: a Stats(Key, At, Values) table.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;

namespace QuabeNix.Stats
{
	public sealed class StatsServer
	{
		public static StatsServer Current { get; } = new StatsServer();

		public void Save(string key, DateTime at, params object[] values)
		{
			using (var db = FrameworkTables.Connect("Stats(Key TEXT NOT NULL, At DATETIME NOT NULL, [Values] TEXT)"))
			{
				db.Execute("insert into Stats(Key, At, [Values]) values (@0, @1, @2)", key, at, JsonConvert.SerializeObject(values));
			}
		}
	}

	// The framework's own tables live in the product database and are created on first use.
	internal static class FrameworkTables
	{
		public static SqliteConnection Connect(params string[] tables)
		{
			var db = DatabaseManager.Current.Connect();
			foreach (string table in tables)
			{
				db.Execute("CREATE TABLE IF NOT EXISTS " + table);
			}
			return db;
		}

		public static List<DataRow> Rows(string table, string sql, params object[] args)
		{
			using (var db = Connect(table))
			{
				return db.Query(sql, args).Rows.Cast<DataRow>().ToList();
			}
		}
	}
}
