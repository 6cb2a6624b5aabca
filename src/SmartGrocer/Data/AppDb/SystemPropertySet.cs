/*
 * A row of the system_property_set table, mapped by column name.
 */
namespace SmartGrocer.Data.AppDb {
	public class SystemPropertySet {
		public string prop_set_name { get; set; }
		public string prop_set_value { get; set; }
	}
}
