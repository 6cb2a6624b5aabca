// Stand-in for the CliSharp library: names a command's parameter property.
using System;

namespace CliSharp {
	[AttributeUsage(AttributeTargets.Property)]
	public class CliCommandParameterAttribute : Attribute {
		public string Name { get; }
		public string Description { get; }
		public object DefaultValue { get; }

		public CliCommandParameterAttribute(string name, string description, object defaultValue) {
			Name = name;
			Description = description;
			DefaultValue = defaultValue;
		}
	}
}
