// Stand-in for the framework's credentials store (QuabeNix.Authentication), read from the product's Credentials table.
using System;
using System.Data;
using System.Net;
using System.Security;
using QuabeNix.Data;

namespace QuabeNix.Authentication
{
	[Serializable]
	public sealed class CredentialsId : TypedId
	{
		public CredentialsId(int value) : base(value)
		{
		}
	}

	public sealed class Credentials
	{
		public Credentials(string userName, string password)
		{
			UserName = userName;
			Password = new NetworkCredential("", password ?? "").SecurePassword;
		}

		public string UserName { get; }
		public SecureString Password { get; }
	}

	public sealed class CredentialsServer
	{
		public static CredentialsServer Current { get; } = new CredentialsServer();

		public Credentials Open(CredentialsId id) => id == null ? null : Read("CredentialsId = @0", id);

		public Credentials OpenDefault() => Read("IsDefault = 1");

		static Credentials Read(string where, params object[] args)
		{
			if (DatabaseManager.Current == null)
			{
				return null;
			}
			using (var db = DatabaseManager.Current.Connect())
			{
				DataRowCollection rows = db.Query("select UserName, Password from Credentials where " + where + " order by CredentialsId limit 1", args).Rows;
				return rows.Count == 0 ? null : new Credentials(rows[0]["UserName"] as string, rows[0]["Password"] as string);
			}
		}
	}

	public static class SecureStrings
	{
		public static string ToUnsecureString(this SecureString value) => value == null ? null : new NetworkCredential("", value).Password;
	}
}
