// Stand-in for the framework's QA application: runs QA commands dropped into <data>/ZALVOTO Deploy/QA/ in QA mode.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using QuabeNix.Diagnostics;
using QuabeNix.Server.QA;

namespace QuabeNix.QA
{
	public enum QAApplicationModuleType
	{
		Services
	}

	public abstract class QAServiceCommand
	{
		protected abstract void Execute();
		internal void Run() => Execute();
	}

	public class QAApplication<TCommand> where TCommand : QAServiceCommand
	{
		QARequestFolderListener _listener;

		protected QAApplication(string productCode, QAApplicationModuleType moduleType)
		{
		}

		public void StartListening()
		{
			if (!AppInfo.IsQAMode || _listener != null)
			{
				return;
			}
			_listener = new QARequestFolderListener(Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "ZALVOTO Deploy", "QA"), Run);
			_listener.Start();
		}

		void Run(string name, string json)
		{
			var command = ProgramInfo.Current.ResolveAll<TCommand>().FirstOrDefault(c => c.GetType().Name == name)
				?? throw new InvalidOperationException($"No QA command {name}");
			if (!string.IsNullOrWhiteSpace(json))
			{
				JsonConvert.PopulateObject(json, command);
			}
			command.Run();
			Log.Current.Info($"QA command {name} ran");
		}
	}
}
