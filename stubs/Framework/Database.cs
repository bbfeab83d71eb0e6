// Stand-in for the framework's database configuration helpers.
using System.IO;
using QuabeNix.Data;

namespace QuabeNix.Database
{
	public enum DatabaseEncryptionMethod
	{
		None
	}

	public static class DatabaseManagerSettingServer
	{
		public static void Initialize()
		{
		}
	}

	public sealed class ProductDatabaseConfig
	{
		public static ProductDatabaseConfig Current { get; } = new ProductDatabaseConfig();

		public void VerifyWriteAccessToDatabaseDirectory()
		{
			var folder = Path.GetDirectoryName(((SqliteDatabaseManager) DatabaseManager.Current).ConnectionString.DatabaseFile.FullName);
			var probe = Path.Combine(folder, ".write-test");
			File.WriteAllText(probe, "");
			File.Delete(probe);
		}

		public void ThrowIfApplicationRequiresUpgrade()
		{
		}
	}
}
