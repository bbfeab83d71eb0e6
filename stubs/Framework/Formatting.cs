// Stand-in for the framework's formatting helpers.
namespace QuabeNix.Formatting
{
	public static class FormattingExtensions
	{
		public static string FormatWith(this string format, params object[] args) => string.Format(format, args);
	}
}
