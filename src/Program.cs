/*
 * Sets up the console application and lets the command framework run the command named in the
 * arguments. The command's return code becomes the exit code, or -1 after any exception is
 * handled.
 */
using System;
using System.Reflection;
using SmartGrocer;
using CliSharp;

namespace SgCli {
	class Program {
		static int Main(string[] args) {
			try {
				using (new ConsoleApp(Assembly.GetEntryAssembly(), args)) {
					var rc = CliApp.Instance.Execute(args);
					// Waits for a key only when a debugger is attached, so the output stays
					// visible.
					if (System.Diagnostics.Debugger.IsAttached) {
						Console.WriteLine($"\npress any key (rc={rc})");
						Console.ReadKey(false);
					}
					return rc;
				}
			} catch (Exception ex) {
				ExceptionHandler.Handle(ex);
				return -1;
			}
		}
	}
}
