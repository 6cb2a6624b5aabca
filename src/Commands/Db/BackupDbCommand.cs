/*
 * Backs up the app database, the data warehouse database or both, as chosen by -app and -dw, to a
 * timestamped .BAK file. BackupDb connects to master on the same server, confirms the target
 * database exists, then runs BACKUP DATABASE and logs how long it took.
 */
using CliSharp;
using System.Data.SqlClient;
using Dapper;
using SmartGrocer;
using NLog;
using System.Linq;
using System;
using System.Diagnostics;

namespace SgCli.Commands.Db {
	[CliCommand("backup", "Backup app & dw databases")]
	public class BackupDbCommand : ICliCommand {
		static Logger _log = LogManager.GetCurrentClassLogger();

		[CliCommandParameter("app", "backup app db", false)]
		public bool App { get; set; }

		[CliCommandParameter("dw", "backup dw db", false)]
		public bool Dw { get; set; }

		public int Execute() {
			if (!App && !Dw) {
				Console.WriteLine("ERROR: at least one of -app or -dw must be specified");
				return -1;
			}

			if (App)
				BackupDb(SmartGrocer.App.Instance.Connection.AppConnectString);

			if (Dw)
				BackupDb(SmartGrocer.App.Instance.Connection.DwConnectString);

			return 0;
		}

		// note this is a relatively fast backup IF you don't have other processes competing for access to the single .BAK file
		void BackupDb(string connectString) {
			var csb = new SqlConnectionStringBuilder(connectString);
			var dbName = csb.InitialCatalog;
			// Connecting to master lets the existence check run even when the target database is
			// missing. The original name is kept in dbName for the check and the backup.
			csb.InitialCatalog = "master";
			csb.ConnectTimeout = 5;

			using (var conn = new SqlConnection(csb.ConnectionString)) {
				conn.Open();

				// check if database exists
				var dbExists = conn.Query<bool>("IF (DB_ID(@p1) IS NOT NULL) BEGIN\r\n\tSELECT CAST(1 AS BIT)\r\nEND ELSE BEGIN\r\n\tSELECT CAST(0 AS BIT)\r\nEND", new { p1 = dbName }).SingleOrDefault();
				// A missing database is logged and skipped, so Execute still returns 0.
				if (!dbExists) {
					_log.Error("db '{0}' not found", dbName);
					return;
				}

				// No folder is given, so SQL Server resolves the bare file name against its
				// default backup directory on the server.
				string backupFileName = $"{dbName}_{DateTime.Now:yyyyMMdd-HHmmss}.BAK";

				_log.Debug("backing up database {0} to {1}", dbName, backupFileName);

				var sw = Stopwatch.StartNew();
				var sql = "BACKUP DATABASE [{{DBNAME}}] TO  \r\n"
					+ "	DISK = N'{{BACKUPFILENAME}}' \r\n"
					+ "	WITH  \r\n"
					+ "		FORMAT, \r\n"
					+ "		INIT,  \r\n"
					+ "		SKIP, \r\n"
					+ "		NOREWIND, \r\n"
					+ "		NOUNLOAD";

				// Doubling ] keeps the name valid inside brackets, and doubling ' keeps the file
				// name valid inside the N'...' literal. For example, a database named a]b becomes
				// [a]]b].
				sql = sql.Replace("{{DBNAME}}", dbName.Replace("]", "]]"))
					.Replace("{{BACKUPFILENAME}}", backupFileName.Replace("'", "''"));


				// A timeout of 0 lets a large backup run with no client-side time limit.
				conn.Execute(sql, commandTimeout: 0);

				sw.Stop();
				_log.Debug("backup took {0}", sw.Elapsed);
			}
		}
	}
}
