// ReSharper disable once CheckNamespace
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
	internal sealed partial class RefSafetyRulesAttribute : Attribute
	{
		/// <summary>
		/// Holds the integer passed to the constructor; the attribute applies once per module and
		/// is not inherited.
		/// </summary>
		public readonly int Version;

		public RefSafetyRulesAttribute(int version)
		{
			Version = version;
		}
	}
}
