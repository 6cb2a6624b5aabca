/*
 * Settings kept in the app database; the static property makes a loaded value process-wide.
 */
namespace SmartGrocer.Settings {
	public class Shared {
		public static string ClientUpdatePath { get; set; }
	}
}
