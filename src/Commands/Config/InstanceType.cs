/*
 * Switches this installation's instance type to CS, HQ or SS by editing XML config files next to
 * the program. Execute validates and uppercases the -t value, then updates global.config, which
 * must exist. It then updates the web.config of each service folder that applies to that type.
 * UpdateGlobalConfig and UpdateWebConfig follow the same steps: find the InstanceType entry under
 * appSettings, leave it alone if it already matches, change it if it differs, or append a new
 * entry. Each saves the file only when it changes.
 */
using CliSharp;
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace SgCli.Commands.Config {
	[CliCommand("instancetype", "Set InstanceType in global.config")]
	class InstanceType : ICliCommand {
		[CliCommandParameter("t", "CS,HQ,SS","")]
		public string NewValue { get; set; }

		public int Execute() {
			if (string.IsNullOrEmpty(NewValue)) {
				Console.WriteLine("ERROR: -t param is required");
				return -1;
			}
			// The check ignores case, so -t hq is accepted and then stored as HQ by the next line.
			if (NewValue.ToUpper() != "CS" && NewValue.ToUpper() != "HQ" && NewValue.ToUpper() != "SS") {
				Console.WriteLine("ERROR: invalid instance type.  Must be CS,HQ or SS");

				return -1;
			}
			NewValue = NewValue.ToUpper();
			
			var globalConfigPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "global.config");
			if (!File.Exists(globalConfigPath)) {
				Console.WriteLine($"ERROR: {globalConfigPath} not found");
				return -1;
			}

			UpdateGlobalConfig(globalConfigPath);

			// Service folders by type: CS updates the store and cron services, HQ updates the HQ,
			// data warehouse and cron services, and SS updates the store, data warehouse and cron
			// services.
			if (NewValue == "SS" || NewValue == "CS") {
				var storeServicePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "SgStoreService");
				UpdateWebConfig(storeServicePath);
			}

			if (NewValue == "HQ") {
				var hqServicePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "SgHqService");
				UpdateWebConfig(hqServicePath);
			}

			if (NewValue == "HQ" || NewValue == "SS") {
				var dwServicePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "SgDwService");
				UpdateWebConfig(dwServicePath);
			}

			{
				var dCronPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "SgCronDService");
				UpdateWebConfig(dCronPath);
			}

			return 0;
		}

		void UpdateGlobalConfig(string path) {
			var xmldoc = new XmlDocument();
			// With no resolver, the document loads without fetching external DTDs or entities.
			xmldoc.XmlResolver = null;
			xmldoc.Load(path);

			//<add key="InstanceType" value="SS" />
			var node = xmldoc.SelectSingleNode("/appSettings/add[@key='InstanceType']");
			if (node != null) {
				string oldValue = node.Attributes["value"].InnerText;
				// The comparison is case-sensitive. NewValue is already uppercase, so an existing
				// lowercase value such as ss is rewritten as SS.
				if (oldValue == NewValue) { 
					Console.WriteLine($"InstanceType is already {NewValue} in {path}");
					return;
				}

				node.Attributes["value"].InnerText = NewValue;
				xmldoc.Save(path);

				Console.WriteLine($"InstanceType changed from '{oldValue}' to '{NewValue}'");
				return;
			}

			var appSettings = xmldoc.SelectSingleNode($"/appSettings");
			var newNode = xmldoc.CreateNode(XmlNodeType.Element, "add", "");
			(newNode as XmlElement).SetAttribute("key", "InstanceType");
			(newNode as XmlElement).SetAttribute("value", NewValue);
			appSettings.AppendChild(newNode);
			xmldoc.Save(path);

			Console.WriteLine($"InstanceType set to '{NewValue}' in {path}");
		}

		void UpdateWebConfig(string dir) {
			var webconfig = Path.Combine(dir, "web.config");
			// A missing web.config is reported and skipped, and it does not change the return code
			// of Execute.
			if (!File.Exists(webconfig)) {
				Console.WriteLine($"{webconfig} not found");
				return;
			}

			var xmldoc = new XmlDocument();
			xmldoc.XmlResolver = null;
			xmldoc.Load(webconfig);

			//<add key="InstanceType" value="SS" />
			var node = xmldoc.SelectSingleNode("/configuration/appSettings/add[@key='InstanceType']");
			if (node != null) {
				string oldValue = node.Attributes["value"].InnerText;
				if (oldValue == NewValue) {
					Console.WriteLine($"InstanceType is already {NewValue} in {webconfig}");
					return;
				}
				node.Attributes["value"].InnerText = NewValue;
				xmldoc.Save(webconfig);


				Console.WriteLine($"InstanceType changed from '{oldValue}' to '{NewValue}' in {webconfig}");
				return;
			}

			var appSettings = xmldoc.SelectSingleNode($"/configuration/appSettings");
			var newNode = xmldoc.CreateNode(XmlNodeType.Element, "add", "");
			(newNode as XmlElement).SetAttribute("key", "InstanceType");
			(newNode as XmlElement).SetAttribute("value", NewValue);
			appSettings.AppendChild(newNode);
			xmldoc.Save(webconfig);

			Console.WriteLine($"InstanceType set to '{NewValue}' in {webconfig}");
		}
	}
}
