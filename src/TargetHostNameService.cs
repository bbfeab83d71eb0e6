using System.Net;
using QuabeNix.NetLib;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTODeploy
{
	/// <summary>
	/// Resolves a target's name; an unresolvable name gives an entry without addresses, which the
	/// runner fails as offline.
	/// </summary>
	internal sealed class TargetHostNameService : ITargetHostNameService
	{
		public (IPHostEntry HostEntry, TargetHostName HostName) Lookup(string hostName) => (HostProbe.Resolve(hostName), new TargetHostName(hostName));
	}
}
