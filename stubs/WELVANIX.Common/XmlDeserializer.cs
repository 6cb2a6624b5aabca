// Stand-in for the vendor's XML deserializer: creates the type that XmlSerializer named and sets its
// public properties back, static ones included.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace WELVANIX.Common.Serialization {
	public class XmlDeserializer : IDisposable {
		public bool IgnoreCreationErrors { get; set; }

		public object Deserialize(FileInfo file) {
			return Deserialize(File.ReadAllText(file.FullName));
		}

		public object Deserialize(string xml) {
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			Type type;
			object obj;
			try {
				type = Type.GetType(doc.DocumentElement.GetAttribute("type"), true);
				obj = Activator.CreateInstance(type);
			} catch (Exception) when (IgnoreCreationErrors) {
				return null;
			}

			foreach (XmlElement element in doc.DocumentElement.SelectNodes("*")) {
				var property = type.GetProperty(element.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
				property?.SetValue(obj, Convert.ChangeType(element.InnerText, property.PropertyType, CultureInfo.InvariantCulture));
			}
			return obj;
		}

		public void Dispose() { }
	}
}
