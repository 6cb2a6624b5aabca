/*
 * Gives the instance data folder under common application data, or a subfolder of it when the
 * privateConfigName app setting is set, creating the folder on each read.
 */
using System;
using System.IO;
using System.Configuration;

namespace SmartGrocer {
	public class Directories {
		public string InstanceData {
			get {
				var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Vendor", "SmartGrocer");
				var privateConfigName = ConfigurationManager.AppSettings["privateConfigName"];
				if (!string.IsNullOrWhiteSpace(privateConfigName))
					dir = Path.Combine(dir, privateConfigName);
				Directory.CreateDirectory(dir);
				return dir;
			}
		}
	}
}
