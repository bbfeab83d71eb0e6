using System.Net;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTODeploy
{
	/// <summary>
	/// Resolves a target's name; an unresolvable name gives an entry without addresses, which the
	/// runner fails as offline.
	/// </summary>
	internal sealed class TargetHostNameService : ITargetHostNameService
	{
		public (IPHostEntry HostEntry, TargetHostName HostName) Lookup(string hostName)
		{
			try
			{
				var entry = Dns.GetHostEntry(hostName);
				return (entry, new TargetHostName(hostName));
			}
			catch (System.Exception)
			{
				return (new IPHostEntry { HostName = hostName, AddressList = new IPAddress[0], Aliases = new string[0] }, new TargetHostName(hostName));
			}
		}
	}
}
