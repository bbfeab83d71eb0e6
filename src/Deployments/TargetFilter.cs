/*
 * Holds host filters read from TargetFilters and tests a resolved host against them; the data
 * manager reads all the filters into a list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	// Pattern is a host name or address with * and ? wildcards, matched without case.
	public sealed class TargetFilter
	{
		public string Pattern { get; set; }
		public bool IsInclude { get; set; }

		public bool Matches(IPHostEntry entry)
		{
			var regex = new Regex("^" + Regex.Escape(Pattern ?? "").Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
			// Tests the host name and every address as text; null names are skipped.
			return new[] { entry.HostName }.Concat((entry.AddressList ?? new IPAddress[0]).Select(item => item.ToString()))
				.Any(name => name != null && regex.IsMatch(name));
		}
	}

	public sealed class TargetFilterDataManager
	{
		public static TargetFilterDataManager Current { get; } = new TargetFilterDataManager();

		public IEnumerable<TargetFilter> OpenAll() => DeployDb.Rows("select Pattern, IsInclude from TargetFilters")
			.Select(row => new TargetFilter { Pattern = row.Get<string>("Pattern"), IsInclude = row.Get<bool>("IsInclude") }).ToList();
	}
}
