/*
 * A named entry of connections.json; NewConnection gives an unopened SqlConnection to the app
 * database only.
 */
using System.Data.SqlClient;

namespace SmartGrocer.Data {
	public class Connection {
		public string Name { get; set; }
		public string AppConnectString { get; set; }
		public string DwConnectString { get; set; }

		public SqlConnection NewConnection() {
			return new SqlConnection(AppConnectString);
		}
	}
}
