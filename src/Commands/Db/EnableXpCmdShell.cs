/*
 * Turns on the xp_cmdshell server option on the SQL Server that hosts the app database.
 */
using CliSharp;
using Dapper;
using SmartGrocer;
using System.Data.SqlClient;
using NLog;


namespace SgCli.Commands.Db {
	[CliCommand("xpcmdshellon", "Enable use of XP_CMDSHELL")]
	public class EnableXpCmdShell : ICliCommand {
		static Logger _log = LogManager.GetCurrentClassLogger();

		public int Execute() {
			var csb = new SqlConnectionStringBuilder(App.Instance.Connection.AppConnectString);
			csb.InitialCatalog = "master";
			csb.ConnectTimeout = 5;

			using (var conn = new SqlConnection(csb.ConnectionString)) {
				conn.Open();
				// xp_cmdshell is an advanced option, so advanced options are shown and applied
				// first, then hidden again once the change is in effect.
				conn.Execute("sp_configure 'show advanced options', 1");
				conn.Execute("RECONFIGURE");
				conn.Execute("sp_configure 'xp_cmdshell', 1;");
				conn.Execute("RECONFIGURE");
				conn.Execute("sp_configure 'show advanced options', 0");
				conn.Execute("RECONFIGURE");
			}

			return 0;
		}
	}
}
