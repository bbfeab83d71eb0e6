// Stand-in for the framework's IO helpers.
using System;

namespace QuabeNix.IO
{
	public static class IOExtensions
	{
		public static bool StartsWithIgnoreCase(this string value, string prefix) => value != null && prefix != null && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
	}
}
