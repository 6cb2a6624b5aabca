/*
 * Fills in the shared client update path only when it is empty, pointing it at an SG\ClientUpdate
 * share on this machine. After setting the in-memory value, it writes the value to the application
 * database in two places: as serialized settings XML in an existing property set row, and as a
 * named system option.
 */
using CliSharp;
using WELVANIX.Common.Serialization;
using SmartGrocer;
using System;
using P = SmartGrocer.Settings.Shared;
using NLog;

namespace SgCli.Commands.ClientUpdate {
	[CliCommand("setpath", "Set Settings.Shared.ClientUpdatePath if empty")]
	class SetPath : ICliCommand {
		static Logger _log = LogManager.GetCurrentClassLogger();

		public int Execute() {
			if (!string.IsNullOrEmpty(P.ClientUpdatePath)) {
				_log.Debug("'ClientUpdatePath' already set to '" + P.ClientUpdatePath + "'");
				return 0;
			}

			// Building a Uri and taking its LocalPath yields a UNC path of the form
			// \\MACHINE\SG\ClientUpdate.
			var uri = new Uri(@"\\" + Environment.MachineName + @"\SG\ClientUpdate");
			var path = uri.LocalPath;
			_log.Debug("setting client update path set to '{0}'", path);

			P.ClientUpdatePath = path;

			// now we're going to save updated settings
			using (var adb = new SmartGrocer.Data.AppDb.AppDb(App.Instance.Connection.NewConnection(), "SgCli-ClientUpdatePath", null, false, true)) {
				using (var ser = new XmlSerializer()) {
					var type = typeof(P);
					var settings = Activator.CreateInstance(type);
					var xmlDoc = ser.Serialize(settings);

					// SystemPropertySet
					var propSet = adb.SystemPropertySet.Get(type.FullName);
					// The property set row is only updated. If no row exists for this settings
					// type, nothing is inserted, and only the option below is stored.
					if (propSet != null) {
						propSet.prop_set_value = xmlDoc.OuterXml;
						adb.SystemPropertySet.Update(propSet);
					}

					// SystemOption
					var optName = "client_update_path";
					var option = adb.SystemOption.Get(optName);

					// This inserts or updates, so the option ends up holding path whether or not
					// it existed before.
					if (option == null) {
						adb.SystemOption.Insert(new SmartGrocer.Data.AppDb.SystemOption {
							option_name = optName,
							option_value = path
						});
					}
					else {
						option.option_value = path;
						adb.SystemOption.Update(option);
					}
				}
			}

			return 0;
		}
	}
}
