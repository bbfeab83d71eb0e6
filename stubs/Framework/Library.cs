// Stand-in for the package library's request sources.
namespace QuabeNix.Library
{
	public enum LibraryRequestSource
	{
		Agent
	}
}
