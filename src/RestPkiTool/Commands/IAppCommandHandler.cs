/*
 * Contract for command handlers: run with console, parsed options and cancellation, and return an
 * exit code.
 */
using System.CommandLine;
using System.Threading;
using System.Threading.Tasks;

namespace Lacuna.RestPki.Tool
{
	public interface IAppCommandHandler<TOptions>
	{
		Task<int> InvokeAsync(IConsole console, TOptions options, CancellationToken ct);
	}
}
