// Stand-in for the framework's QA tool channel: a polled request folder instead of the QA tool's pipe.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuabeNix.Diagnostics;

namespace QuabeNix.Server.QA
{
	public sealed class QARequestFolderListener
	{
		readonly string _folder;
		readonly Action<string, string> _handler;
		Timer _timer;

		// handler(commandName, json) runs for each <CommandName>.json dropped into the folder, which is then deleted.
		public QARequestFolderListener(string folder, Action<string, string> handler)
		{
			_folder = folder;
			_handler = handler;
		}

		public void Start()
		{
			Directory.CreateDirectory(_folder);
			Log.Current.Info($"QA requests are read from {_folder}");
			_timer = _timer ?? new Timer(_ => Poll(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(500));
		}

		void Poll()
		{
			if (!Monitor.TryEnter(this))
			{
				return;
			}
			try
			{
				foreach (var file in Directory.GetFiles(_folder, "*.json").OrderBy(File.GetLastWriteTimeUtc))
				{
					try
					{
						var json = File.ReadAllText(file);
						File.Delete(file);
						_handler(Path.GetFileNameWithoutExtension(file), json);
					}
					catch (Exception exception)
					{
						Log.Current.Error(exception, $"QA request {Path.GetFileName(file)} failed");
					}
				}
			}
			catch (Exception exception)
			{
				Log.Current.Warning(exception);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
	}
}
