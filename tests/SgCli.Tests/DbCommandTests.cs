using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SqlServer;
using Xunit;

namespace SgCli.Tests {
	public class DbCommandTests : IDisposable {
		readonly SgCliProcess _sgcli = new SgCliProcess();
		readonly Server _server = new Server();

		public DbCommandTests() {
			_server.BackupDirectory = Path.Combine(_sgcli.Folder, "backup");
			Directory.CreateDirectory(_server.BackupDirectory);
			_server.CreateDatabase("AppDb", File.ReadAllText(Path.Combine(SgCliProcess.Output, "../../../SmartGrocer/Data/AppDb/AppDb.sql")));
			_server.CreateDatabase("DwDb", null);
			// Port 0 lets the OS pick a free port; Port then reads it back for the connect
			// strings.
			_server.Start(0);
			Connections("AppDb", "DwDb");
		}

		public void Dispose() {
			_server.Dispose();
			_sgcli.Dispose();
		}

		string ConnectString(string database) {
			return $"Data Source=127.0.0.1,{_server.Port};Initial Catalog={database};User ID=sa;Password=x";
		}

		void Connections(string app, string dw) {
			Directory.CreateDirectory(_sgcli.InstanceData);
			File.WriteAllText(Path.Combine(_sgcli.InstanceData, "connections.json"), $"[{{\"Name\":\"Main\",\"AppConnectString\":\"{ConnectString(app)}\",\"DwConnectString\":\"{ConnectString(dw)}\"}}]");
		}

		object Query(string database, string sql) {
			return _server.Execute(database, sql, null).Rows.Single()[0];
		}

		void SetInstanceType(string type) {
			File.WriteAllText(Path.Combine(_sgcli.Folder, "global.config"), $"<appSettings><add key=\"InstanceType\" value=\"{type}\" /></appSettings>");
		}

		[Fact]
		public void MigrateConnectionsConvertsTheProfilesForAppConnection() {
			// Main's Store connection points at DwDb and its Dw connection at AppDb, while Other
			// has only an Hq connection, to AppDb.
			var profiles = $"{{\"Main\":{{\"Name\":\"Main\",\"Connections\":{{\"Store\":{{\"Name\":\"Store\",\"ConnectString\":\"{ConnectString("DwDb")}\"}},\"Dw\":{{\"Name\":\"Dw\",\"ConnectString\":\"{ConnectString("AppDb")}\"}}}}}},"
				+ $"\"Other\":{{\"Name\":\"Other\",\"Connections\":{{\"Hq\":{{\"Name\":\"Hq\",\"ConnectString\":\"{ConnectString("AppDb")}\"}}}}}}}}";
			Directory.CreateDirectory(_sgcli.InstanceData);
			File.WriteAllText(Path.Combine(_sgcli.InstanceData, "connections.json"), "[]");
			File.WriteAllText(Path.Combine(_sgcli.InstanceData, "profiles.json"), Encrypt(profiles));
			// Path.Combine returns a rooted second path as it is, so on Windows this is the real
			// machine folder; elsewhere that path is not rooted and lands under the test folder.
			var machineSettings = Path.Combine(_sgcli.Folder, @"C:\ProgramData\Example Vendor\SmartGrocer");
			Directory.CreateDirectory(machineSettings);
			File.WriteAllText(Path.Combine(machineSettings, "WinAppMachineSettings.settings.xml"),
				"<WinAppMachineSettings type=\"WELVANIX.UI.WinAppMachineSettings, WELVANIX.UI\"><LastUser>alice</LastUser><DefaultProfile>Other</DefaultProfile></WinAppMachineSettings>");

			// With connections.json already present, the run without -o must fail and the one with
			// -o succeed, leaving exactly one connections.*.json file and a user file holding
			// alice from the machine settings.
			Assert.Equal(SgCliProcess.Failed, _sgcli.Run("migrate-connections").Code);
			Assert.Equal(0, _sgcli.Run("migrate-connections", "-o").Code);
			Assert.Single(Directory.GetFiles(_sgcli.InstanceData, "connections.*.json"));
			Assert.Contains("\"alice\"", File.ReadAllText(Directory.GetFiles(_sgcli.InstanceData, "*.user.json").Single()));

			// the user's default connection is Other, whose Hq connection is the app database
			Assert.Equal(0, _sgcli.Run("backup", "-app").Code);
			Assert.Single(Directory.GetFiles(_server.BackupDirectory, "AppDb_*.BAK"));
			Assert.Empty(Directory.GetFiles(_server.BackupDirectory, "DwDb_*.BAK"));
		}

		static string Encrypt(string json) {
			using (var aes = Aes.Create()) {
				aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("SgUtils.Crypto profiles"));
				// Produces what Crypto.Decrypt reads: the random IV from Aes.Create, then the CBC
				// ciphertext, all in Base64, keyed by SHA-256 of the same passphrase.
				return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(json), aes.IV)).ToArray());
			}
		}

		[Fact]
		public void BackupWritesEachDatabaseAppFirstAndSkipsAMissingOne() {
			Assert.Equal(SgCliProcess.Failed, _sgcli.Run("backup").Code);

			var (code, output) = _sgcli.Run("backup", "-app", "-dw");
			Assert.Equal(0, code);
			Assert.True(output.IndexOf("database AppDb") < output.IndexOf("database DwDb"));
			Assert.Single(Directory.GetFiles(_server.BackupDirectory, "DwDb_*.BAK"));

			// A DW connect string naming a database the server lacks must be reported by name
			// while the run still exits 0.
			Connections("AppDb", "Missing");
			(code, output) = _sgcli.Run("backup", "-dw");
			Assert.Equal(0, code);
			Assert.Contains("'Missing' not found", output);
		}

		[Fact]
		public void XpCmdShellOnLeavesAdvancedOptionsHidden() {
			// xp_cmdshell is advanced, so the tool must turn on show advanced options and
			// RECONFIGURE before setting it, then turn that option off and RECONFIGURE again, for
			// the values in use to end as 1 and 0.
			Assert.Equal(0, _sgcli.Run("xpcmdshellon").Code);
			Assert.Equal(1L, Query("master", "select value_in_use from sys.configurations where name = 'xp_cmdshell'"));
			Assert.Equal(0L, Query("master", "select value_in_use from sys.configurations where name = 'show advanced options'"));
		}

		[Fact]
		public void SetCompat100RaisesOnlyLevelsBelow100OfTheTypesDatabases() {
			// Under the starting instance type only a level below 100 is raised, so AppDb goes
			// from 90 to 100 and DwDb stays at 110; after switching to CS, DwDb at 80 is left
			// alone.
			_server.Execute("master", "ALTER DATABASE [AppDb] SET COMPATIBILITY_LEVEL = 90", null);
			_server.Execute("master", "ALTER DATABASE [DwDb] SET COMPATIBILITY_LEVEL = 110", null);
			Assert.Equal(0, _sgcli.Run("setcompat100").Code);
			Assert.Equal(100L, Query("master", "select compatibility_level from sys.databases where name = 'AppDb'"));
			Assert.Equal(110L, Query("master", "select compatibility_level from sys.databases where name = 'DwDb'"));

			SetInstanceType("CS");
			_server.Execute("master", "ALTER DATABASE [DwDb] SET COMPATIBILITY_LEVEL = 80", null);
			Assert.Equal(0, _sgcli.Run("setcompat100").Code);
			Assert.Equal(80L, Query("master", "select compatibility_level from sys.databases where name = 'DwDb'"));
		}

		[Fact]
		public void SetPathSavesThePathOnceInTheOptionAndSettings() {
			// The first run has an option row but no Shared settings row, and must replace 'old'
			// with the path.
			_server.Execute("AppDb", "insert into system_option values ('client_update_path', 'old')", null);
			Assert.Equal(0, _sgcli.Run("setpath").Code);
			var path = (string)Query("AppDb", "select option_value from system_option");
			Assert.EndsWith(@"SG\ClientUpdate", path);

			_server.Execute("AppDb", "delete from system_option", null);
			// A Shared settings row without ClientUpdatePath, into which the second run must write
			// the same path it stores in the option.
			_server.Execute("AppDb", "insert into system_property_set values ('SmartGrocer.Settings.Shared', '<Shared type=\"SmartGrocer.Settings.Shared, SgCli\" />')", null);
			Assert.Equal(0, _sgcli.Run("setpath").Code);
			Assert.Equal(path, Query("AppDb", "select option_value from system_option"));
			Assert.Contains(path, (string)Query("AppDb", "select prop_set_value from system_property_set"));

			// Now the Shared row holds the path, so the third run must report 'already set' and
			// leave 'kept' untouched.
			_server.Execute("AppDb", "update system_option set option_value = 'kept'", null);
			Assert.Contains("already set", _sgcli.Run("setpath").Output);
			Assert.Equal("kept", Query("AppDb", "select option_value from system_option"));
		}

		[Fact]
		public void RefreshCopiesTheClientFilesToThePath() {
			// With no Shared settings row, refresh must fail and name the unset ClientUpdatePath.
			var (code, output) = _sgcli.Run("refresh");
			Assert.Equal(SgCliProcess.Failed, code);
			Assert.Contains("ClientUpdatePath has not been configured", output);

			var dest = Path.Combine(_sgcli.Folder, "ClientUpdate");
			Directory.CreateDirectory(dest);
			File.WriteAllText(Path.Combine(dest, "stale.dll"), "");
			// Client files beside the tool: for an HQ instance the HQ ones are expected in the
			// destination, SS.exe must not be there, and stale.dll must be gone.
			foreach (var file in new[] { "HQ.exe", "HQ.pdb", "HQ.exe.config", "SS.exe" })
				File.WriteAllText(Path.Combine(_sgcli.Folder, file), "");
			SetInstanceType("HQ");
			_server.Execute("AppDb", $"insert into system_property_set values ('SmartGrocer.Settings.Shared', '<Shared type=\"SmartGrocer.Settings.Shared, SgCli\"><ClientUpdatePath>{dest}</ClientUpdatePath></Shared>')", null);

			Assert.Equal(0, _sgcli.Run("refresh").Code);
			var copied = Directory.GetFiles(dest).Select(Path.GetFileName).ToList();
			Assert.Subset(copied.ToHashSet(), new HashSet<string> { "SgCli.dll", "SgCli.pdb", "WELVANIX.Common.dll", "HQ.exe", "HQ.pdb", "HQ.exe.config" });
			Assert.DoesNotContain("CliSharp.dll", copied);
			Assert.DoesNotContain("SS.exe", copied);
			Assert.DoesNotContain("stale.dll", copied);
		}
	}
}
