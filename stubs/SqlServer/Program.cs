// Stands in for SQL Server: SqlServer -port N [-backup DIR] [-db NAME[=SCRIPT.sql]]...
using System;
using System.IO;
using System.Threading;

namespace SqlServer {
	class Program {
		static void Main(string[] args) {
			var server = new Server();
			int port = 1433;
			for (int i = 0; i + 1 < args.Length; i += 2) {
				var value = args[i + 1].Split('=', 2);
				switch (args[i]) {
					case "-port": port = int.Parse(args[i + 1]); break;
					case "-backup": server.BackupDirectory = args[i + 1]; break;
					case "-db": server.CreateDatabase(value[0], value.Length > 1 ? File.ReadAllText(value[1]) : null); break;
				}
			}
			server.Start(port);
			Console.WriteLine($"listening on 127.0.0.1,{server.Port}");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
