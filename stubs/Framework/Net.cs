// Stand-in for the framework's networking settings and helpers (QuabeNix.Net).
using System.Net;
using QuabeNix.Data;

namespace QuabeNix.Net
{
	public sealed class MailServerSettings : SettingsBase<MailServerSettings>
	{
		public string HostName
		{
			get => Get<string>(null);
			set => Set(value);
		}

		public bool IsConfigured => !string.IsNullOrEmpty(HostName);
	}

	public static class Network
	{
		public static string MakeUncName(string hostName) => hostName;

		public static string MakeDownLevelLogonName(string userName, string hostName) =>
			string.IsNullOrEmpty(userName) || userName.Contains("\\") || userName.Contains("@") ? userName : hostName + "\\" + userName;

		public static string GetLocalHostName() => Dns.GetHostName();
	}
}
