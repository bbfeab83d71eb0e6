// Stand-in for the framework's plugin lookup cache.
using System.Reflection;

namespace QuabeNix.ComponentModel
{
	public static class ReflectCache
	{
		// Nothing here looks types up by plugin assembly, so there is nothing to record.
		public static void IncludePluginAssembly(Assembly assembly)
		{
		}
	}
}
