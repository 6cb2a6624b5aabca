// Stand-in for the vendor's XML serializer: a root naming the object's type, and an element per public
// property, static ones included.
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace WELVANIX.Common.Serialization {
	public class XmlSerializer : IDisposable {
		public XmlDocument Serialize(object obj) {
			var type = obj.GetType();
			var doc = new XmlDocument();
			var root = (XmlElement)doc.AppendChild(doc.CreateElement(type.Name));
			root.SetAttribute("type", $"{type.FullName}, {type.Assembly.GetName().Name}");
			foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)) {
				var value = property.GetValue(obj);
				if (value != null)
					root.AppendChild(doc.CreateElement(property.Name)).InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			return doc;
		}

		public void Dispose() { }
	}
}
