/*
 * Raises the database compatibility level to 100 where it is lower. On CS this applies to the app
 * database; on HQ and SS it applies to both the app and data warehouse databases. Any other
 * instance type changes nothing.
 */
using System;
using CliSharp;
using System.Data.SqlClient;
using Dapper;
using SmartGrocer;
using NLog;
using System.Linq;

namespace SgCli.Commands.Db {
	[CliCommand("setcompat100", "Set COMPATIBILITY_LEVEL = 100 if below 100")]
	public class SetDbCompat100 : ICliCommand {
		static Logger _log = LogManager.GetCurrentClassLogger();

		public int Execute() {
			var inst = App.Instance.InstanceType;

			switch (inst) {
				case InstanceType.CS:
					SetCompatToAtLeast100(App.Instance.Connection.AppConnectString);
					break;

				case InstanceType.HQ:
				case InstanceType.SS:
					SetCompatToAtLeast100(App.Instance.Connection.AppConnectString);
					SetCompatToAtLeast100(App.Instance.Connection.DwConnectString);
					break;
			}
			return 0;
		}

		/// <summary>
		/// Works from master. A missing database is logged and skipped, and a level of 100 or more
		/// is left alone, so 110 stays 110. A lower level such as 90 is altered to 100 and then
		/// read back for the log.
		/// </summary>
		void SetCompatToAtLeast100(string connectString) {
			var csb = new SqlConnectionStringBuilder(connectString);
			string dbName = csb.InitialCatalog;
			csb.InitialCatalog = "master";
			csb.ConnectTimeout = 5;

			using (var conn = new SqlConnection(csb.ConnectionString)) {
				conn.Open();

				// check if database exists
				var dbExists = conn.Query<bool>("IF (DB_ID(@p1) IS NOT NULL) BEGIN\r\n\tSELECT CAST(1 AS BIT)\r\nEND ELSE BEGIN\r\n\tSELECT CAST(0 AS BIT)\r\nEND", new { p1 = dbName }).SingleOrDefault();
				if (!dbExists) {
					_log.Error("database '{0}' does not exist", dbName);
					return ;
				}

				// get COMPATIBILITY_LEVEL
				var compat = conn.Query<int>("select compatibility_level from sys.databases where name = @p1", new { p1 = dbName }).Single();
				if (compat >= 100) {
					_log.Debug("{0} compatibility_level is already {1}, no change needed", dbName, compat);
					return ;
				}

				_log.Debug("{0} compatibility_level={1}, changing to 100", dbName, compat);

				// Bracketing the name, with any ] doubled, keeps a database name that contains ]
				// valid in the ALTER statement.
				var sql = "ALTER DATABASE [" + dbName.Replace("]", "]]") + "] SET COMPATIBILITY_LEVEL = 100";
				conn.Execute(sql);
				compat = conn.Query<int>("select compatibility_level from sys.databases where name = @p1", new { p1 = dbName }).Single();
				_log.Debug("{0} compatibility_level is now {1}", dbName, compat);
			}
		}
	}
}
