/*
 * An empty, sealed attribute type visible only within this assembly.
 */
namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : System.Attribute { }
}
