/*
 * Holds one SQL Server connection, with an optional transaction and a read-only flag, for the
 * Table objects of the two key-value tables to run their SQL on. Disposing closes the connection
 * only when this object was told it owns it.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SmartGrocer.Data.AppDb {
	public class AppDb : IDisposable {
		readonly bool _ownsConnection;

		public SqlConnection Connection { get; }
		public SqlTransaction Transaction { get; }
		public bool ReadOnly { get; }
		public Table<SystemPropertySet> SystemPropertySet { get; }
		public Table<SystemOption> SystemOption { get; }

		public AppDb(SqlConnection connection, string applicationName, SqlTransaction transaction, bool readOnly, bool ownsConnection) {
			// Only a closed connection can be tagged with the application name, since an open
			// connection's string can't be changed.
			if (connection.State == ConnectionState.Closed) {
				connection.ConnectionString = new SqlConnectionStringBuilder(connection.ConnectionString) { ApplicationName = applicationName }.ConnectionString;
				connection.Open();
			}
			Connection = connection;
			Transaction = transaction;
			ReadOnly = readOnly;
			_ownsConnection = ownsConnection;
			SystemPropertySet = new Table<SystemPropertySet>(this, "system_property_set", "prop_set_name", "prop_set_value");
			SystemOption = new Table<SystemOption>(this, "system_option", "option_name", "option_value");
		}

		public void Dispose() {
			if (_ownsConnection)
				Connection.Dispose();
		}
	}
}
