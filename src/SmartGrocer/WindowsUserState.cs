/*
 * Per-Windows-user state that App saves as JSON in a file named after the user.
 */
namespace SmartGrocer {
	public class WindowsUserState {
		public string LastAppUser { get; set; }
		public string DefaultConnection { get; set; }
	}
}
