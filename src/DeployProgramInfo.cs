using System;
using System.IO;

namespace QuabeNix.ZALVOTODeploy
{
	internal interface IDeployProgramInfo : IProgramInfo
	{
		/// <summary>
		/// The console program's executable, which hosts the notification service.
		/// </summary>
		string ConsoleExecutable { get; }
	}

	internal sealed class DeployProgramInfo : ProgramInfo, IDeployProgramInfo
	{
		public static IDeployProgramInfo Root => (IDeployProgramInfo) Current;

		public string ConsoleExecutable => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALVOTODeployNotifications.exe");
	}
}
