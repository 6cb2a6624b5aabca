/*
 * Converts the older encrypted profiles.json connection store into the newer connections.json. It
 * also carries the machine's last user and default profile into the Windows user state.
 * DataConnection and ConnectionProfile only give the JSON deserializer the old shape to fill.
 * Execute runs ConvertConnections first and stops on a non-zero result; otherwise it runs
 * ConvertDefaultConnection.
 */
using System;
using CliSharp;
using System.IO;
using WELVANIX.Common.Serialization;
using WELVANIX.UI;
using Newtonsoft.Json;
using ServiceStack;
using ServiceStack.Text;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using SgUtils;
using App = SmartGrocer.App;
using Connection = SmartGrocer.Data.Connection;

namespace SgCli.Commands.Config {
	#region profiles.json type classes
	/// <summary>
	/// Holds one named connect string from the old format. DbName is parsed from ConnectString each
	/// time it is read, not stored.
	/// </summary>
	class DataConnection {
		string name = string.Empty;
		public string Name {
			get { return this.name; }
			set { this.name = value; }
		}


		public string DbName => SmartGrocer.Data.SqlHelper.ParseDatabaseFromConnectString(ConnectString);

		string connectionString = string.Empty;
		public string ConnectString {
			get {
				return this.connectionString;
			}
			set { this.connectionString = value; }
		}

		public DataConnection(string connectionName, string connectString) {
			Name = connectionName;
			ConnectString = connectString;
		}
	}

	class ConnectionProfile {
		string name;
		string defaultConnectionName;
		Dictionary<string, DataConnection> _connections = new Dictionary<string, DataConnection>();

		public string Name {
			get { return this.name; }
			set { this.name = value; }
		}

		public string DefaultConnectionName {
			get { return defaultConnectionName; }
			set { this.defaultConnectionName = value; }
		}

		public Dictionary<string, DataConnection> Connections {
			get {
				return this._connections;
			}
			set { this._connections = value; }
		}

		/// <summary>
		/// Returns null when the profile has no name, has no connections, or has no entry keyed by
		/// DefaultConnectionName; otherwise it returns that entry.
		/// </summary>
		public DataConnection DefaultConnection {
			get {
				if (string.IsNullOrEmpty(Name))
					return null;

				if (Connections.Count == 0)
					return null;

				if (!Connections.ContainsKey(DefaultConnectionName))
					return null;

				return Connections[DefaultConnectionName];
			}
		}

		public ConnectionProfile() { }

		public ConnectionProfile(string name) : this() {
			Name = name;
		}  
	}
	#endregion


	[CliCommand("migrate-connections", "Migrate pre-19.1 connections")]
	class MigrateConnections : CliSharp.ICliCommand {
		[CliCommandParameter("o", "backup and overwrite existing connections.json", false)]
		public bool Overwrite { get; set; }

		public int Execute() {
			int n = ConvertConnections();
			if (n != 0)
				return n;

			n = ConvertDefaultConnection();
			return n;
		}

		int ConvertConnections() {
			var connFile = Path.Combine(App.Instance.Directories.InstanceData, "connections.json");

			// An existing connections.json is never touched without -o. With -o it is copied aside
			// first, and it is then replaced only if profiles.json is found.
			if (File.Exists(connFile)) {
				if (!Overwrite) {
					Console.WriteLine("ERROR: " + connFile + " exists but not overwritten.");
					Console.WriteLine("Use -o to overwrite");
					return -1;
				}

				// The backup name is connections.<yyyyMMdd>.<tick count>.json. The tick count
				// separates runs on the same day, and File.Copy without overwrite would fail on a
				// repeated name.
				var saveName = Path.Combine(App.Instance.Directories.InstanceData, $"connections.{DateTime.Now:yyyyMMdd.}{Environment.TickCount}.json");
				File.Copy(connFile, saveName);
				Console.WriteLine("saved copy of existing connections to " + saveName);
			}

			// Get the legacy profiles.json file.  if it exists, convert it to a new connections.json file
			var profileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			profileDir = Path.Combine(profileDir, "Example Vendor");
			profileDir = Path.Combine(profileDir, "SmartGrocer");
			// An optional privateConfigName app setting adds one more folder level, so separate
			// configurations read their own profiles.json.
			if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["privateConfigName"]))
				profileDir = Path.Combine(profileDir, ConfigurationManager.AppSettings["privateConfigName"]);

			var profileFile = Path.Combine(profileDir, "profiles.json");

			if (File.Exists(profileFile)) {
				string buf = File.ReadAllText(profileFile);
				string json = Crypto.Decrypt(buf);
				// The profiles are read into a sorted dictionary keyed by profile name, so the new
				// list comes out in key order.
				var oldConnections = JsonConvert.DeserializeObject<SortedDictionary<string, ConnectionProfile>>(json);
				var list = new List<Connection>();

				foreach (var key in oldConnections.Keys) {
					var oldConn = oldConnections[key];

					Connection conn = new Connection();
					conn.Name = oldConn.Name;

					Console.WriteLine($"convert connection '{conn.Name}'");

					foreach (var element in oldConn.Connections) {
						// Store and Hq both map to the app connect string, and Dw maps to the data
						// warehouse one; any other key is dropped. If a profile holds both Store
						// and Hq, whichever is enumerated last is kept.
						switch (element.Key) {
							case "Store":
							case "Hq":
								conn.AppConnectString = element.Value.ConnectString;
								break;

							case "Dw":
								conn.DwConnectString = element.Value.ConnectString;
								break;
						}
					}

					list.Add(conn);
				}

				File.WriteAllText(connFile, list.ToJson().IndentJson(), Encoding.UTF8);
				Console.WriteLine("saved " + connFile);
			}

			return 0;
		}

		int ConvertDefaultConnection() {
			// This path is fixed rather than taken from CommonApplicationData. If the file is
			// absent, this step succeeds silently with 0.
			string machineSettings = Path.Combine("C:\\ProgramData\\Example Vendor\\SmartGrocer", "WinAppMachineSettings.settings.xml");
			if (File.Exists(machineSettings)) {
				using (var xmlDeSer = new XmlDeserializer {
					IgnoreCreationErrors = true
				}) {
					var fi = new FileInfo(machineSettings);
					var settings = xmlDeSer.Deserialize(fi);

					var props = App.Instance.ReadWindowsUserState();
					props.LastAppUser = WELVANIX.UI.WinAppMachineSettings.LastUser;
					props.DefaultConnection = WELVANIX.UI.WinAppMachineSettings.DefaultProfile;

					App.Instance.SaveWindowsUserState(props);
				}
			}

			return 0;
		}
	}
}
