/*
 * A row of the system_option table, mapped by column name.
 */
namespace SmartGrocer.Data.AppDb {
	public class SystemOption {
		public string option_name { get; set; }
		public string option_value { get; set; }
	}
}
