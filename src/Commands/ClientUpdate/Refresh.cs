/*
 * Rebuilds the client update folder from the running program's own directory. Execute needs the
 * shared ClientUpdatePath setting and creates that folder if it is missing. It then empties the
 * folder's top-level files and copies every DLL, plus the executable named after the current
 * instance type. Copy handles one file and its side files, and filters out a fixed set of names.
 * Deletion runs before copying, so the folder ends up holding only what this run copied.
 */
using P = SmartGrocer.Settings.Shared;
using CliSharp;
using System.IO;
using SmartGrocer;
using NLog;
using System;
using System.Reflection;

namespace SgCli.Commands.ClientUpdate {
	[CliCommand("refresh", "Refresh client update files")]
	class Refresh : ICliCommand {
		static Logger _log = LogManager.GetCurrentClassLogger();

		public int Execute() {
			// This throws rather than returning a code, so the entry point's handler receives the
			// exception and the process exits with -1.
			if (string.IsNullOrEmpty(P.ClientUpdatePath)) throw new InvalidOperationException("Settings.Shared.ClientUpdatePath has not been configured");

			var sourceDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			var destDir = P.ClientUpdatePath;

			// Create the destination directory if it doesn't exist 
			if (!Directory.Exists(destDir)) {
				_log.Debug("create {0}", destDir);
				Directory.CreateDirectory(destDir);
			}

			{	// delete existing files
				// Only files directly in the folder are removed, because GetFiles here is not
				// recursive, so subfolders and their contents stay.
				var existingFiles = Directory.GetFiles(destDir, "*.*");
				foreach (var file in existingFiles) {
					_log.Debug("delete {0}", file);
					File.Delete(file);
				}
			}

			var files = Directory.GetFiles(sourceDir, "*.dll");
			foreach (var file in files)
				Copy(new FileInfo(file), sourceDir, destDir, "pdb");

			// This matches a single name such as CS.exe, so only the executable for this instance
			// type is published, together with its pdb and exe.config.
			files = Directory.GetFiles(sourceDir, $"{App.Instance.InstanceType}.exe");
			foreach (var file in files)
				Copy(new FileInfo(file), sourceDir, destDir, "pdb", "exe.config");

			return 0;
		}

		void Copy(FileInfo srcFi, string sourceDir, string destDir, string otherExt1, string otherExt2 = null) {
			//Skip certain files
			if(srcFi.Name.ToLower()== "welvanix_ra2000.dll") return;
			if(srcFi.Name.ToLower()== "welvanix_xlbto.dll") return;
			if(srcFi.Name.ToLower()== "welvanix_xmlutils.dll") return;
			if(srcFi.Name.ToLower()=="issproc.dll") return;
			if(srcFi.Name.ToLower()=="sglogclient.dll") return;
			if(srcFi.Name.ToLower()=="clisharp.dll") return;
			if(srcFi.Name.ToLower()=="clisharp.pdb") return;

			FileInfo fi = new FileInfo(Path.Combine(destDir, srcFi.Name));
			_log.Debug("copy {0} -> {1}", srcFi.FullName, fi.FullName);
			File.Copy(srcFi.FullName, fi.FullName, true);

			// Side files keep the base name: Foo.dll gives Foo.pdb, and Foo.exe with exe.config
			// gives Foo.exe.config. A side file that does not exist is simply not copied.
			var otherFi = new FileInfo(Path.Combine(sourceDir, Path.GetFileNameWithoutExtension(srcFi.Name) + "." + otherExt1));
			if (File.Exists(otherFi.FullName)) {
				fi = new FileInfo(Path.Combine(destDir, Path.GetFileNameWithoutExtension(otherFi.FullName) + "." + otherExt1));
				_log.Debug("copy {0} -> {1}", otherFi.FullName, fi.FullName);
				File.Copy(otherFi.FullName, fi.FullName, true);
			}

			if (otherExt2 != null) {
				otherFi = new FileInfo(Path.Combine(sourceDir, Path.GetFileNameWithoutExtension(srcFi.Name) + "." + otherExt2));
				if (File.Exists(otherFi.FullName)) {
					fi = new FileInfo(Path.Combine(destDir, otherFi.Name));
					_log.Debug("copy {0} -> {1}", otherFi.FullName, fi.FullName);
					File.Copy(otherFi.FullName, fi.FullName, true);
				}
			}
		}
	}
}
