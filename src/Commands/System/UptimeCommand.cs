using CliSharp;
using System;
using System.Text;

namespace SgCli.Commands.System {
	[CliCommand("uptime", "How long since the last reboot")]
	class UptimeCommand : ICliCommand {
		[CliCommandParameter("m", "show milliseconds", false)]
		public bool ShowMilliseconds { get; set; }

		public int Execute() {
			// Environment.TickCount is a signed 32-bit millisecond count, so it wraps after about
			// 24.9 days and the reported uptime is then wrong or negative.
			var span = TimeSpan.FromMilliseconds(Environment.TickCount);
			var uptime = new StringBuilder("Uptime: ");

			// Zero-valued units are omitted, so 0 days 3 hours 0 minutes prints "3 hours, 5
			// seconds".
			if (span.Days > 0) uptime.AppendFormat("{0} days, ", span.Days);
			if (span.Hours > 0) uptime.AppendFormat("{0} hours, ", span.Hours);
			if (span.Minutes > 0) uptime.AppendFormat("{0} minutes, ", span.Minutes);

			// Milliseconds are not zero-padded: 5 s 7 ms prints "5.7s".
			if (ShowMilliseconds) uptime.AppendFormat("{0}.{1}s", span.Seconds, span.Milliseconds);
			else uptime.AppendFormat("{0} seconds", span.Seconds);

			Console.WriteLine(uptime);

			return 0;
		}
	}
}
