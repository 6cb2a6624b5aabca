/*
 * Locates this instance's settings: the instance type from global.config beside the entry
 * assembly, the chosen database connection from connections.json in the instance data folder, and
 * the current Windows user's state in a JSON file named after that user. Every read goes back to
 * disk, so a change made between two calls is seen by the second.
 */
using ServiceStack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using SmartGrocer.Data;

namespace SmartGrocer {
	public class App {
		readonly Assembly _entryAssembly;

		public static App Instance { get; internal set; }
		public Directories Directories { get; } = new Directories();

		public App(Assembly entryAssembly) {
			_entryAssembly = entryAssembly;
		}

		// read on each use, so that instancetype can mend a global.config that lacks it
		public InstanceType InstanceType {
			get {
				var doc = new XmlDocument();
				doc.Load(Path.Combine(Path.GetDirectoryName(_entryAssembly.Location), "global.config"));
				return Enum.Parse<InstanceType>(doc.SelectSingleNode("/appSettings/add[@key='InstanceType']/@value").Value, true);
			}
		}

		public Connection Connection {
			get {
				var file = Path.Combine(Directories.InstanceData, "connections.json");
				if (!File.Exists(file))
					return null;
				var connections = File.ReadAllText(file).FromJson<List<Connection>>();
				var name = ReadWindowsUserState().DefaultConnection;
				// The user's saved DefaultConnection wins; when it names no entry the first entry
				// is used, and an empty list gives null.
				return connections.FirstOrDefault(c => c.Name == name) ?? connections.FirstOrDefault();
			}
		}

		string WindowsUserStateFile => Path.Combine(Directories.InstanceData, Environment.UserName + ".user.json");

		public WindowsUserState ReadWindowsUserState() {
			return File.Exists(WindowsUserStateFile) ? File.ReadAllText(WindowsUserStateFile).FromJson<WindowsUserState>() : new WindowsUserState();
		}

		public void SaveWindowsUserState(WindowsUserState state) {
			File.WriteAllText(WindowsUserStateFile, state.ToJson());
		}
	}
}
