/*
 * Resolves the credentials to use for an id, falling back to the default set and finally to an
 * empty user name and password, so OpenOrDefault never returns null.
 */
using QuabeNix.Authentication;

namespace QuabeNix.ZALVOTODeploy
{
	public interface ICredentialsDataManager
	{
		Credentials OpenOrDefault(CredentialsId id);
	}

	// The Credentials table is shared with the framework's CredentialsServer.
	public sealed class CredentialsDataManager : ICredentialsDataManager
	{
		public static CredentialsDataManager Current { get; } = new CredentialsDataManager();

		public Credentials OpenOrDefault(CredentialsId id) => CredentialsServer.Current.Open(id) ?? CredentialsServer.Current.OpenDefault() ?? new Credentials("", "");
	}
}
