// Stand-in for the vendor's desktop machine settings: the two values that SgCli reads.
namespace WELVANIX.UI {
	public class WinAppMachineSettings {
		public static string LastUser { get; set; }
		public static string DefaultProfile { get; set; }
	}
}
