// Stand-in for the Windows ACL security manager: owner-only POSIX modes set and checked through chmod/stat.
using System;
using System.Diagnostics;
using System.IO;
using QuabeNix.Diagnostics;

namespace QuabeNix.Product.Server.Security
{
	public static class FileSystemSecurityManager
	{
		public static void SecureRepositoryDirectoryOnCreation(string path)
		{
			Directory.CreateDirectory(path);
			Run("chmod", "700", path);
		}

		public static void CheckRepositoryDirectorySecurity(string path) => Check(path);

		public static void SecureDatabaseFileOnInitialization(string path)
		{
			Run("chmod", "700", Path.GetDirectoryName(path));
			Run("chmod", "600", path);
		}

		public static void CheckDatabaseFileSecurity(string path) => Check(path);

		private static void Check(string path)
		{
			if (!File.Exists(path) && !Directory.Exists(path))
			{
				return;
			}
			string mode = Run("stat", "-c", "%a", path).Trim();
			if (mode.Length > 0 && mode.Substring(Math.Max(0, mode.Length - 2)) != "00")
			{
				Log.Current.Warning(new UnauthorizedAccessException($"{path} is open to other users (mode {mode})"));
			}
		}

		private static string Run(string tool, params string[] args)
		{
			if (Path.DirectorySeparatorChar == '\\')
			{
				return "";
			}
			var info = new ProcessStartInfo(tool, string.Join(" ", Array.ConvertAll(args, a => "\"" + a.Replace("\"", "\\\"") + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (var process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new IOException($"{tool} {string.Join(" ", args)}: {process.StandardError.ReadToEnd().Trim()}");
				}
				return output;
			}
		}
	}
}
