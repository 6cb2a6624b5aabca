/*
 * Prints the time since the system started, taken from the 64-bit tick count.
 */
using CliSharp;
using System;
using System.Text;

namespace SgCli.Commands.System {
	[CliCommand("uptime", "How long since the last reboot")]
	class UptimeCommand : ICliCommand {
		[CliCommandParameter("m", "show milliseconds", false)]
		public bool ShowMilliseconds { get; set; }

		public int Execute() {
			var span = TimeSpan.FromMilliseconds(Environment.TickCount64);
			var uptime = new StringBuilder("Uptime: ");

			// Each of the day, hour and minute parts is left out when it is zero. For example, 1
			// day 0 hours 5 minutes 3 seconds prints as 1 days, 5 minutes, 3 seconds.
			if (span.Days > 0) uptime.AppendFormat("{0} days, ", span.Days);
			if (span.Hours > 0) uptime.AppendFormat("{0} hours, ", span.Hours);
			if (span.Minutes > 0) uptime.AppendFormat("{0} minutes, ", span.Minutes);

			// With -m, 1 second and 50 ms shows as 1.050s.
			if (ShowMilliseconds) uptime.AppendFormat("{0}.{1:000}s", span.Seconds, span.Milliseconds);
			else uptime.AppendFormat("{0} seconds", span.Seconds);

			Console.WriteLine(uptime);

			return 0;
		}
	}
}
