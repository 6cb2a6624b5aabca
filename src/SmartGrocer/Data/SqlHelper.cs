/*
 * Gives the Initial Catalog, the database name, of a SQL Server connection string.
 */
using System.Data.SqlClient;

namespace SmartGrocer.Data {
	public static class SqlHelper {
		public static string ParseDatabaseFromConnectString(string connectString) {
			return new SqlConnectionStringBuilder(connectString).InitialCatalog;
		}
	}
}
