// Stand-in for the CliSharp library: runs the [CliCommand] class of the entry assembly that args[0] names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CliSharp {
	public class CliApp {
		public static CliApp Instance { get; } = new CliApp();

		public int Execute(string[] args) {
			var commands = Assembly.GetEntryAssembly().GetTypes().Where(t => t.GetCustomAttribute<CliCommandAttribute>() != null).ToList();
			var type = commands.FirstOrDefault(t => args.Length > 0 && t.GetCustomAttribute<CliCommandAttribute>().Name.Equals(args[0], StringComparison.OrdinalIgnoreCase));
			if (type == null)
				return Usage(commands);

			var command = (ICliCommand)Activator.CreateInstance(type);
			var parameters = Parameters(type).ToList();
			foreach (var (property, parameter) in parameters)
				property.SetValue(command, Convert.ChangeType(parameter.DefaultValue, property.PropertyType));

			for (int i = 1; i < args.Length; i++) {
				var (property, parameter) = parameters.FirstOrDefault(p => "-" + p.Parameter.Name == args[i]);
				if (property == null || (property.PropertyType != typeof(bool) && i + 1 == args.Length))
					return Usage(commands);
				property.SetValue(command, property.PropertyType == typeof(bool) ? true : Convert.ChangeType(args[++i], property.PropertyType));
			}
			return command.Execute();
		}

		static IEnumerable<(PropertyInfo Property, CliCommandParameterAttribute Parameter)> Parameters(Type type) {
			return type.GetProperties().Select(p => (p, p.GetCustomAttribute<CliCommandParameterAttribute>())).Where(p => p.Item2 != null);
		}

		static int Usage(List<Type> commands) {
			Console.WriteLine("usage: SgCli <command> [-param value] [-flag]");
			foreach (var type in commands) {
				var command = type.GetCustomAttribute<CliCommandAttribute>();
				Console.WriteLine($"  {command.Name,-20} {command.Description}");
				foreach (var (property, parameter) in Parameters(type))
					Console.WriteLine($"    -{parameter.Name,-17} {parameter.Description}");
			}
			return -1;
		}
	}
}
