// Stand-in for the framework's network helpers (QuabeNix.NetLib): name resolution and ping for target checks.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace QuabeNix.NetLib
{
	public static class HostProbe
	{
		// Never throws: an unresolvable name gives an entry without addresses; no name means this machine.
		public static IPHostEntry Resolve(string hostName)
		{
			if (string.IsNullOrEmpty(hostName))
			{
				return Entry(Dns.GetHostName(), IPAddress.Loopback);
			}
			if (IPAddress.TryParse(hostName, out IPAddress address))
			{
				return Entry(hostName, address);
			}
			try
			{
				return Dns.GetHostEntry(hostName);
			}
			catch (Exception)
			{
				return Entry(hostName);
			}
		}

		static IPHostEntry Entry(string hostName, params IPAddress[] addresses) =>
			new IPHostEntry { HostName = hostName, AddressList = addresses, Aliases = new string[0] };

		public static bool Ping(IPHostEntry entry, int timeoutMs)
		{
			foreach (IPAddress address in entry?.AddressList ?? new IPAddress[0])
			{
				try
				{
					if (IPAddress.IsLoopback(address) || Dns.GetHostAddresses(Dns.GetHostName()).Contains(address))
					{
						return true;
					}
					using (var ping = new Ping())
					{
						if (ping.Send(address, Math.Max(timeoutMs, 1)).Status == IPStatus.Success)
						{
							return true;
						}
					}
				}
				catch (Exception)
				{
					// An address that cannot be pinged counts as not answering.
				}
			}
			return false;
		}
	}
}
