// Stand-in for the framework's file details of repository files, kept in a FileDetails table.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using QuabeNix.Containers;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Service;
using QuabeNix.Stats;
using QuabeNix.Variables;

namespace QuabeNix.FileDetail
{
	public sealed class FileDetail
	{
		public int Id { get; internal set; }
		public string FilePath { get; internal set; }
		public bool IncludeDirectory { get; internal set; }
		public string FileDetailType { get; internal set; }
		public bool Exists { get; internal set; }
		public long? Size { get; internal set; }
		public DateTime? Modified { get; internal set; }

		public string GetExpandedFilePath() => VariableExpander.Expand(FilePath);

		// The files the product's package steps point at.
		public static IEnumerable<FileDetail> GetAllFilesInUse()
		{
			try
			{
				using (var db = DatabaseManager.Current.Connect())
				{
					return db.Query("select distinct FilePath from PackageSteps where FilePath is not null and FilePath <> ''").Rows.Cast<DataRow>()
						.Select(row => new FileDetail { FilePath = (string) row[0], FileDetailType = "PackageStep" }).ToList();
				}
			}
			catch (Exception ex)
			{
				Log.Current.Warning(ex, "Files in use");
				return Enumerable.Empty<FileDetail>();
			}
		}
	}

	public sealed class FileDetailServer
	{
		private const string Table = "FileDetails(FileDetailId INTEGER PRIMARY KEY, Path TEXT NOT NULL UNIQUE, IncludeDirectory INTEGER NOT NULL DEFAULT 0, Type TEXT, [Exists] INTEGER NOT NULL DEFAULT 0, Size INTEGER, Modified DATETIME)";
		private volatile bool _refreshAllExists = true;

		public static FileDetailServer Current { get; } = new FileDetailServer();

		public void RequestRefreshAllExists() => _refreshAllExists = true;

		internal bool TakeRefreshAllExists()
		{
			bool requested = _refreshAllExists;
			_refreshAllExists = false;
			return requested;
		}

		public IEnumerable<FileDetail> OpenAll() => FrameworkTables.Rows(Table, "select * from FileDetails").Select(Read).ToList();

		public FileDetail OpenOrCreate(string path, bool includeDirectory, string fileDetailType)
		{
			using (var db = FrameworkTables.Connect(Table))
			{
				db.Execute("insert or ignore into FileDetails(Path, IncludeDirectory, Type) values (@0, @1, @2)", path, includeDirectory, fileDetailType);
			}
			FileDetail detail = Read(FrameworkTables.Rows(Table, "select * from FileDetails where Path = @0", path).Single());
			if (detail.Size == null && !detail.Exists)
			{
				Refresh(detail);
			}
			return detail;
		}

		// Exists, size and modified time of the file, or of every file under it for a directory detail.
		internal void Refresh(FileDetail detail)
		{
			string path = detail.GetExpandedFilePath();
			FileInfo[] files = detail.IncludeDirectory && Directory.Exists(path) ? new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories)
				: File.Exists(path) ? new[] { new FileInfo(path) } : null;
			detail.Exists = files != null;
			detail.Size = files?.Sum(f => f.Length);
			detail.Modified = files?.Select(f => (DateTime?) f.LastWriteTime).Max();
			using (var db = FrameworkTables.Connect(Table))
			{
				db.Execute("update FileDetails set [Exists] = @0, Size = @1, Modified = @2 where FileDetailId = @3", detail.Exists, detail.Size, detail.Modified, detail.Id);
			}
		}

		private static FileDetail Read(DataRow row) => new FileDetail
		{
			Id = Convert.ToInt32(row["FileDetailId"]),
			FilePath = (string) row["Path"],
			IncludeDirectory = Convert.ToInt64(row["IncludeDirectory"]) != 0,
			FileDetailType = row["Type"] as string,
			Exists = Convert.ToInt64(row["Exists"]) != 0,
			Size = row["Size"] is DBNull ? (long?) null : Convert.ToInt64(row["Size"]),
			Modified = row["Modified"] is DBNull ? (DateTime?) null : Convert.ToDateTime(row["Modified"])
		};
	}

	public abstract class FileDetailRefreshThreadBase : ServiceThread
	{
		private readonly ConcurrentQueue<FileDetail> _queue = new ConcurrentQueue<FileDetail>();
		protected DateTime _lastQueueRefill;

		protected FileDetailRefreshThreadBase() : base(TimeSpan.FromSeconds(2))
		{
		}

		protected void ExistsEnqueue(FileDetail detail) => _queue.Enqueue(detail);

		protected void DetailsEnqueue(FileDetail detail) => _queue.Enqueue(detail);

		// Every detail is refreshed every 5 minutes or on request; queued ones on each pass.
		protected override void Execute()
		{
			if (FileDetailServer.Current.TakeRefreshAllExists() || _lastQueueRefill.Elapsed() > TimeSpan.FromMinutes(5))
			{
				_lastQueueRefill = DateTime.Now;
				foreach (FileDetail detail in FileDetailServer.Current.OpenAll())
				{
					ExistsEnqueue(detail);
				}
			}
			foreach (FileDetail detail in _queue.DequeueAll().GroupBy(d => d.Id).Select(g => g.First()))
			{
				try
				{
					FileDetailServer.Current.Refresh(detail);
				}
				catch (Exception ex)
				{
					Log.Current.Debug(ex);
				}
			}
		}
	}
}
