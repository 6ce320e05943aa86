/*
 * Implements the allocate-keys command, which asks the REST PKI service for a number of document
 * keys and prints each formatted key on its own line. GetCommand builds the command with an
 * optional count argument that defaults to 1, adds the shared options and wires up this handler,
 * which receives the service through its constructor.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading;
using System.Threading.Tasks;
using Lacuna.RestPki.Client;

namespace Lacuna.RestPki.Tool.Commands
{
	public class AllocateKeysCommandOptions : CommonCommandOptions {
		public int Count { get; set; }
	}

	public class AllocateKeysCommand : IAppCommandHandler<AllocateKeysCommandOptions>
	{
		private readonly IRestPkiService restPkiService;

		public static Command GetCommand()
		{
			var command = new Command("allocate-keys", "Allocates document keys");

			var countArg = new Argument<int>("count", () => 1, "Count");

			command.Add(countArg);

			return command.AddCommonOptions().UseHandler<AllocateKeysCommand, AllocateKeysCommandOptions>();
		}

		public AllocateKeysCommand(IRestPkiService restPkiService)
		{
			this.restPkiService = restPkiService;
		}

		public async Task<int> InvokeAsync(IConsole console, AllocateKeysCommandOptions options, CancellationToken ct)
		{
			// Count must be from 1 to 100 and is checked before any request is made, so a count of
			// 0 or 101 fails with BadCount and no keys are allocated.
			if (options.Count < 1) {
				throw new CommandException(ExitCodes.BadCount, $"Invalid count argument: {options.Count} (must be at least 1)");
			}
			if (options.Count > 100) {
				throw new CommandException(ExitCodes.BadCount, $"Invalid count argument: {options.Count} (maxiumum: 100)");
			}

			var documentKeys = await restPkiService.AllocateDocumentKeysAsync(options.Count, null, null, ct);
			foreach (var documentKey in documentKeys) {
				console.Out.WriteLine(documentKey.FormattedKey);
			}

			return 0;
		}

	}
}
