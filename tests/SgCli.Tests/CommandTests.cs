/*
 * Runs the tool's commands that need no database as a separate process through SgCliProcess,
 * checking exit codes, printed output and the config files they rewrite. xUnit makes a new
 * instance for each test, so each test gets its own SgCliProcess, disposed afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace SgCli.Tests {
	public class CommandTests : IDisposable {
		readonly SgCliProcess _sgcli = new SgCliProcess();

		public void Dispose() {
			_sgcli.Dispose();
		}

		[Fact]
		public void NoOrUnknownCommandListsTheCommands() {
			// An empty argument list and an unknown command must both fail and print the usage
			// listing of commands and their parameters.
			foreach (var args in new[] { new string[0], new[] { "nosuch" } }) {
				var (code, output) = _sgcli.Run(args);
				Assert.Equal(SgCliProcess.Failed, code);
				Assert.Contains("migrate-connections", output);
				Assert.Contains("-o", output);
			}
		}

		[Fact]
		public void UptimeShowsSecondsOrMilliseconds() {
			var (code, output) = _sgcli.Run("uptime");
			Assert.Equal(0, code);
			Assert.Matches(@"^Uptime: .*\d+ seconds", output);
			// With -m the time must show three decimals of seconds, as in 12.345s.
			Assert.Matches(@"^Uptime: .*\d+\.\d{3}s", _sgcli.Run("uptime", "-m").Output);
		}

		[Fact]
		public void InstanceTypeChangesTheConfigsOfTheServicesItRuns() {
			var store = WebConfig("SgStoreService", "<add key=\"InstanceType\" value=\"SS\" />");
			var hq = WebConfig("SgHqService", "<add key=\"InstanceType\" value=\"SS\" />");
			var cron = WebConfig("SgCronDService", "");

			// Only the store service keeps SS; the HQ and cron configs must take HQ, cron's by
			// gaining the entry it lacked, and the missing SgDwService config must only be
			// reported.
			var (code, output) = _sgcli.Run("instancetype", "-t", "hq");
			Assert.Equal(0, code);
			Assert.Contains("value=\"HQ\"", File.ReadAllText(Path.Combine(_sgcli.Folder, "global.config")));
			Assert.Contains("value=\"HQ\"", File.ReadAllText(hq));
			Assert.Contains("value=\"HQ\"", File.ReadAllText(cron));
			Assert.Contains("value=\"SS\"", File.ReadAllText(store));
			Assert.Contains(Path.Combine("SgDwService", "web.config") + " not found", output);
		}

		[Fact]
		public void InstanceTypeRefusesAMissingOrInvalidType() {
			Assert.Equal(SgCliProcess.Failed, _sgcli.Run("instancetype").Code);
			Assert.Equal(SgCliProcess.Failed, _sgcli.Run("instancetype", "-t", "xx").Code);
			Assert.Contains("value=\"SS\"", File.ReadAllText(Path.Combine(_sgcli.Folder, "global.config")));
		}

		string WebConfig(string service, string settings) {
			var file = Path.Combine(_sgcli.Folder, service, "web.config");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, $"<configuration><appSettings>{settings}</appSettings></configuration>");
			return file;
		}
	}
}
