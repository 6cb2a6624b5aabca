// Stand-in for the CliSharp library: a command that CliApp runs.
namespace CliSharp {
	public interface ICliCommand {
		int Execute();
	}
}
