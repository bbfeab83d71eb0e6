// Stand-in for the framework's Win32 interop (QuabeNix.Win32): IPC$ connections succeed when the host resolves and answers a ping.
using QuabeNix.NetLib;

namespace QuabeNix
{
	public static class Win32
	{
		public enum ResourceType
		{
			Any
		}

		public enum Win32Error
		{
			NO_ERROR = 0,
			ERROR_BAD_NETPATH = 53,
			ERROR_INVALID_PARAMETER = 87
		}

		public struct NetResource
		{
			public ResourceType ResourceType;
			public string LocalName;
			public string RemoteName;
		}

		public static int WNetAddConnection2(ref NetResource resource, string password, string userName, int flags)
		{
			string host = (resource.RemoteName ?? "").TrimStart('\\').Split('\\')[0];
			if (host.Length == 0)
			{
				return (int) Win32Error.ERROR_INVALID_PARAMETER;
			}
			return (int) (HostProbe.Ping(HostProbe.Resolve(host), 2000) ? Win32Error.NO_ERROR : Win32Error.ERROR_BAD_NETPATH);
		}
	}
}
