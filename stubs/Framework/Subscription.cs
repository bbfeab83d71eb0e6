// Stand-in for the vendor's subscription web service: serves <data>/Subscription/<name>.xml.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace QuabeNix.Subscription
{
	public sealed class SubscriptionServer
	{
		public static SubscriptionServer Current { get; } = new SubscriptionServer();

		// A missing file is the service being unreachable. "PackageVersionId=<id>" picks the element of that version:
		// one with a DownloadUrl and that id as an Id or PackageVersionId attribute or child element.
		public XElement GetXml(string name, string query)
		{
			string file = Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "Subscription", name + ".xml");
			if (!File.Exists(file))
			{
				throw new InvalidOperationException($"The subscription service is unreachable ({file} not found)");
			}
			XElement root = XElement.Load(file);
			string versionId = (query ?? "").Split('&').Select(part => part.Split(new[] { '=' }, 2))
				.Where(pair => pair.Length == 2 && pair[0] == "PackageVersionId").Select(pair => pair[1]).FirstOrDefault();
			if (versionId == null)
			{
				return root;
			}
			bool IsVersion(XElement e) => e.Element("DownloadUrl") != null && new[] { "Id", "PackageVersionId" }.Any(key => (string) e.Attribute(key) == versionId || (string) e.Element(key) == versionId);
			return root.Descendants().FirstOrDefault(IsVersion) ?? throw new InvalidOperationException($"Package version {versionId} is not in the subscription");
		}
	}
}
