/*
 * Creates the process-wide App and, if a database connection is configured, loads the Shared
 * settings row from the app database before any command runs; a SQL failure there is only logged
 * as a warning. Disposing flushes NLog.
 */
using System;
using NLog;
using System.Data.SqlClient;
using System.Reflection;
using WELVANIX.Common.Serialization;

namespace SmartGrocer {
	public class ConsoleApp : IDisposable {
		static Logger _log = LogManager.GetCurrentClassLogger();

		public ConsoleApp(Assembly entryAssembly, string[] args) {
			App.Instance = new App(entryAssembly);
			var connection = App.Instance.Connection;
			if (connection != null)
				LoadSharedSettings(connection);
		}

		static void LoadSharedSettings(Data.Connection connection) {
			try {
				// Opened read-only and owning its connection, so leaving the using block closes
				// it.
				using (var adb = new Data.AppDb.AppDb(connection.NewConnection(), "SgCli", null, true, true)) {
					var propSet = adb.SystemPropertySet.Get(typeof(Settings.Shared).FullName);
					if (propSet != null) {
						using (var deserializer = new XmlDeserializer())
							deserializer.Deserialize(propSet.prop_set_value);
					}
				}
			} catch (SqlException ex) {
				// commands that need no database still run
				_log.Warn("shared settings not loaded: {0}", ex.Message);
			}
		}

		public void Dispose() {
			LogManager.Flush();
		}
	}
}
