// Stands in for SQL Server: each database is an in-memory SQLite database; master holds the catalog that
// statements naming sys. read, and the server statements that SQLite lacks are done here.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SqlServer {
	public class Server : IDisposable {
		readonly Dictionary<string, SqliteConnection> _databases = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
		TcpListener _listener;

		public string BackupDirectory { get; set; } = ".";
		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

		public Server() {
			CreateDatabase("master", "CREATE TABLE databases (name TEXT COLLATE NOCASE PRIMARY KEY, compatibility_level INT);"
				+ "CREATE TABLE configurations (name TEXT PRIMARY KEY, value INT, value_in_use INT, is_advanced INT);"
				+ "INSERT INTO configurations VALUES ('show advanced options', 0, 0, 0), ('xp_cmdshell', 0, 0, 1);");
		}

		public void Start(int port) {
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			Task.Run(() => {
				while (true) {
					var client = _listener.AcceptTcpClient();
					Task.Run(() => new Session(this, client).Run());
				}
			});
		}

		public void CreateDatabase(string name, string script) {
			lock (_databases) {
				var db = new SqliteConnection("Data Source=:memory:");
				db.Open();
				_databases.Add(name, db);
				if (script != null)
					Run(name, script, null);
				// Every database starts at compatibility level 150 here, whereas SQL Server gives
				// a new database the level of the model database.
				Run("master", "INSERT INTO databases VALUES (@name, 150)", new Dictionary<string, object> { ["@name"] = name });
			}
		}

		// a result set's column names and rows, or the count of rows a statement changed
		public (string[] Columns, List<object[]> Rows, int Affected) Execute(string database, string sql, Dictionary<string, object> parameters) {
			lock (_databases) {
				Match m;
				if ((m = Match(sql, @"^\s*CREATE DATABASE \[?([^\];]+)")).Success) {
					CreateDatabase(m.Groups[1].Value.Trim(), null);
					return (new string[0], null, 0);
				}
				// Answers 1 for an existing database and 0 for a missing one, while SQL Server's
				// DB_ID gives the database id or NULL.
				if ((m = Match(sql, @"\bDB_ID\((@\w+)\)")).Success)
					return (new[] { "" }, new List<object[]> { new object[] { _databases.ContainsKey((string)parameters[m.Groups[1].Value]) ? 1L : 0L } }, 1);
				// A database that does not exist changes no row here and raises no error, unlike
				// SQL Server, which refuses the statement.
				if ((m = Match(sql, @"^\s*ALTER DATABASE \[((?:[^\]]|\]\])+)\] SET COMPATIBILITY_LEVEL = (\d+)")).Success)
					return Run("master", "UPDATE databases SET compatibility_level = @level WHERE name = @name", new Dictionary<string, object> { ["@name"] = m.Groups[1].Value.Replace("]]", "]"), ["@level"] = int.Parse(m.Groups[2].Value) });
				// Writes a SQLite database file, not a SQL Server backup.
				if ((m = Match(sql, @"^\s*BACKUP DATABASE \[((?:[^\]]|\]\])+)\] TO\s+DISK = N'((?:[^']|'')+)'")).Success)
					return Backup(m.Groups[1].Value.Replace("]]", "]"), m.Groups[2].Value.Replace("''", "'"));
				if ((m = Match(sql, @"^\s*(?:EXEC\s+)?sp_configure '([^']+)', (\d+)")).Success)
					return Configure(m.Groups[1].Value, int.Parse(m.Groups[2].Value));
				if (Match(sql, @"^\s*RECONFIGURE\b").Success)
					return Run("master", "UPDATE configurations SET value_in_use = value", null);
				if (Match(sql, @"\bsys\.").Success)
					return Run("master", Regex.Replace(sql, @"\bsys\.", "", RegexOptions.IgnoreCase), parameters);
				return Run(database, sql, parameters);
			}
		}

		static Match Match(string sql, string pattern) {
			return Regex.Match(sql, pattern, RegexOptions.IgnoreCase);
		}

		(string[], List<object[]>, int) Backup(string database, string file) {
			if (!_databases.ContainsKey(database))
				throw new InvalidOperationException($"Database '{database}' does not exist.");
			using (var backup = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(BackupDirectory, file), Pooling = false }.ConnectionString)) {
				backup.Open();
				_databases[database].BackupDatabase(backup);
			}
			return (new string[0], null, 0);
		}

		// as SQL Server does, an advanced option is refused unless 'show advanced options' is in use
		(string[], List<object[]>, int) Configure(string name, int value) {
			var option = new Dictionary<string, object> { ["@name"] = name, ["@value"] = value };
			var rows = Run("master", "SELECT is_advanced, (SELECT value_in_use FROM configurations WHERE name = 'show advanced options') FROM configurations WHERE name = @name", option).Rows;
			if (rows.Count == 0 || ((long)rows[0][0] == 1 && (long)rows[0][1] == 0))
				throw new InvalidOperationException($"The configuration option '{name}' does not exist, or it may be an advanced option.");
			return Run("master", "UPDATE configurations SET value = @value WHERE name = @name", option);
		}

		(string[] Columns, List<object[]> Rows, int Affected) Run(string database, string sql, Dictionary<string, object> parameters) {
			if (!_databases.TryGetValue(database, out var db))
				throw new InvalidOperationException($"Database '{database}' does not exist.");
			using (var command = db.CreateCommand()) {
				command.CommandText = sql;
				foreach (var p in parameters ?? new Dictionary<string, object>())
					command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
				using (var reader = command.ExecuteReader()) {
					var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
					var rows = new List<object[]>();
					while (reader.Read()) {
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row);
					}
					return (columns, rows, reader.RecordsAffected);
				}
			}
		}

		public void Dispose() {
			_listener?.Stop();
			foreach (var db in _databases.Values)
				db.Dispose();
		}
	}
}
