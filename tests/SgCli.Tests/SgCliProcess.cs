/*
 * Makes a throwaway copy of the built program in a temp folder, with its config pointed at that
 * copy's own InstanceData folder, then runs it through dotnet and returns the exit code and
 * standard output. Construct it, call Run as often as needed, then Dispose to delete the copy.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SgCli.Tests {
	// a copy of SgCli's output folder with its own InstanceData, run as the program is run
	public class SgCliProcess : IDisposable {
		public const int Failed = 255;  // -1 as a process exit code
		/// <summary>
		/// Swaps the test path segment for "src", so a base directory like
		/// repo/tests/SgCli.Tests/bin/Debug becomes repo/src/bin/Debug.
		/// </summary>
		public static readonly string Output = AppContext.BaseDirectory.Replace(Path.Combine("tests", "SgCli.Tests"), "src");

		public string Folder { get; } = Directory.CreateTempSubdirectory("sgcli").FullName;
		public string InstanceData => Path.Combine(Folder, "InstanceData");

		public SgCliProcess() {
			foreach (var file in Directory.GetFiles(Output, "*", SearchOption.AllDirectories)) {
				var copy = Path.Combine(Folder, Path.GetRelativePath(Output, file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			var config = Path.Combine(Folder, "SgCli.dll.config");
			// Every empty value attribute in the config gets the InstanceData path; ReadAllText
			// throws if the config wasn't copied.
			File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"\"", $"value=\"{InstanceData}\""));
		}

		public (int Code, string Output) Run(params string[] args) {
			var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true };
			start.ArgumentList.Add(Path.Combine(Folder, "SgCli.dll"));
			foreach (var arg in args)
				start.ArgumentList.Add(arg);
			using (var process = Process.Start(start)) {
				// Reading stdout to the end before waiting keeps the child from blocking on a full
				// pipe.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		public void Dispose() {
			Directory.Delete(Folder, true);
		}
	}
}
