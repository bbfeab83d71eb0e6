/*
 * Keeps file details in step with the repository folder by combining a FileSystemWatcher with the
 * base refresh loop. Watcher events only queue the changed full paths. Each Execute drains that
 * queue and enqueues every matching file detail for an exists and a details refresh. It then
 * checks whether the repository folder appeared or vanished and runs the base Execute.
 * PostInitialize wires the settings handlers and watcher events and starts the watcher on a
 * background thread. A repository path change restarts the watcher, and a copy-mode change
 * requests a refresh of all exists states.
 */
using QuabeNix.ComponentModel;
using QuabeNix.Containers;
using QuabeNix.FileDetail;
using QuabeNix.IO;
using QuabeNix.Threading;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace QuabeNix.ZALVOTODeploy
{
	internal class FileDetailsRefresh : FileDetailRefreshThreadBase
	{
		protected readonly FileSystemWatcher RepositoryWatcher = new FileSystemWatcher();
		private readonly ConcurrentQueue<string> RepositoryChangedQueue = new ConcurrentQueue<string>();
		/// <summary>
		/// Last seen existence of the repository folder; a change between checks triggers one
		/// refresh of all exists states.
		/// </summary>
		bool RepositoryExists;

		private void CopyModeChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.HasProperty(PerformanceSettings.ActualCopyModeProperty.Name))
			{
				FileDetailServer.Current.RequestRefreshAllExists();
			}
		}

		protected override void Execute()
		{
			ProcessRepositoryChangeQueue();

			// _lastQueueRefill is declared in the base; the folder existence test runs only once
			// more than 10 seconds have passed since it.
			if (_lastQueueRefill.Elapsed().TotalSeconds > 10)
			{
				var repoExists = Directory.Exists(RepositorySettings.Current.ExpandedPath);
				if (repoExists != RepositoryExists)
				{
					FileDetailServer.Current.RequestRefreshAllExists();
					RepositoryExists = repoExists;
				}
			}

			base.Execute();
		}

		private void ProcessRepositoryChangeQueue()
		{
			// Duplicates are removed because one file can raise Created and several Changed events
			// between runs.
			var paths = RepositoryChangedQueue.DequeueAll().Distinct().ToList();
			if (paths.IsEmpty())
			{
				return;
			}

			foreach (var detail in FileDetailServer.Current.OpenAll().AsList())
			{
				foreach (var path in paths)
				{
					// This is a case-insensitive prefix match, so a changed folder path also
					// matches every file detail beneath it.
					if (detail.GetExpandedFilePath().StartsWithIgnoreCase(path))
					{
						ExistsEnqueue(detail);
						DetailsEnqueue(detail);
					}
				}
			}
		}

		private void RepositoryFileChanged(object sender, FileSystemEventArgs e)
		{
			// The queue is capped at 100000 entries; further events are dropped until Execute
			// drains it.
			if (RepositoryChangedQueue.Count < 100000)
			{
				RepositoryChangedQueue.Enqueue(e.FullPath);
			}
		}

		private void RepositorySettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.HasProperty(RepositorySettings.ExpandedPathProperty))
			{
				StartRepositoryWatcher();
			}
		}

		private void StartRepositoryWatcher()
		{
			Threads.StartBackgroundThread(StartRepositoryWatcherBackground, nameof(StartRepositoryWatcherBackground));
		}

		private void StartRepositoryWatcherBackground()
		{
			// The lock serializes watcher restarts, which each run on their own background thread,
			// with PostInitialize's setup of the same watcher.
			lock (RepositoryWatcher)
			{
				try
				{
					// Events are disabled first, so if the new path does not exist the watcher
					// stays off instead of reporting on the old folder.
					RepositoryWatcher.EnableRaisingEvents = false;
					string path = RepositorySettings.Current.ExpandedPath;

					if (Directory.Exists(path))
					{
						RepositoryWatcher.Path = path;
						RepositoryWatcher.EnableRaisingEvents = true;
					}
				}
				catch (System.Exception x)
				{
					QuabeNix.Diagnostics.Log.Current.Warning(x);
				}
			}
		}

		protected override void PostInitialize()
		{
			PerformanceSettings.Current.PropertyChanged.Published += CopyModeChanged;
			RepositorySettings.Current.PropertyChanged.Published += RepositorySettingsChanged;
			lock (RepositoryWatcher)
			{
				RepositoryWatcher.Created += RepositoryFileChanged;
				RepositoryWatcher.Changed += RepositoryFileChanged;
				RepositoryWatcher.Deleted += RepositoryFileChanged;
				// The background start blocks on this same lock, so IncludeSubdirectories and
				// NotifyFilter set below are in place before it enables events.
				StartRepositoryWatcher();
				RepositoryExists = Directory.Exists(RepositorySettings.Current.ExpandedPath);

				RepositoryWatcher.IncludeSubdirectories = true;
				RepositoryWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
			}

			// Initialize those that are in use
			foreach (var includedFile in FileDetail.FileDetail.GetAllFilesInUse().AsList())
			{
				// Every file currently in use gets a file detail opened or created, so it is
				// tracked from startup.
				FileDetailServer.Current.OpenOrCreate(includedFile.FilePath, includedFile.IncludeDirectory, includedFile.FileDetailType);
			}
		}
	}
}
