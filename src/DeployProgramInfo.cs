/*
 * Program information for the deploy service. Its constructor registers a factory that wraps an
 * ICondition in a ServerCollectionCondition, and it gives the path of the console executable that
 * sits beside the running program.
 */
using System;
using System.IO;
using QuabeNix.Runner;
using QuabeNix.ZALVOTODeploy.Packages;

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
		public DeployProgramInfo()
		{
			Register<ICollectionCondition, ICondition>(condition => new ServerCollectionCondition(condition));
		}

		/// <summary>
		/// Casts the shared Current, so it throws if the running program information is not an
		/// IDeployProgramInfo.
		/// </summary>
		public static IDeployProgramInfo Root => (IDeployProgramInfo) Current;

		public string ConsoleExecutable => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALVOTODeployNotifications.exe");
	}
}
