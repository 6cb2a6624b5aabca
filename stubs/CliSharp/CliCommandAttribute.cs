// Stand-in for the CliSharp library: names a command class.
using System;

namespace CliSharp {
	[AttributeUsage(AttributeTargets.Class)]
	public class CliCommandAttribute : Attribute {
		public string Name { get; }
		public string Description { get; }

		public CliCommandAttribute(string name, string description) {
			Name = name;
			Description = description;
		}
	}
}
