// Stand-in for the framework's plugin lookup cache.
using System.Collections.Generic;
using System.Reflection;

namespace QuabeNix.ComponentModel
{
	public static class ReflectCache
	{
		static readonly HashSet<Assembly> Assemblies = new HashSet<Assembly>();

		public static void IncludePluginAssembly(Assembly assembly)
		{
			lock (Assemblies)
			{
				Assemblies.Add(assembly);
			}
		}
	}
}
