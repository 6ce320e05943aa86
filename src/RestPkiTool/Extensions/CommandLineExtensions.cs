/*
 * Adds the shared connection options to commands and wires each command to a handler run through
 * the host's AppCommandHandler. This gives every command the same option setup and the same error
 * handling.
 */
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using Lacuna.RestPki.Tool;
using Lacuna.RestPki.Tool.Commands;
using Lacuna.RestPki.Tool.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine {
    public static class CommandLineExtensions {

        public static Command AddCommonOptions(this Command command) {
            // These options bind by name to the Endpoint and ApiKey values that
            // RestPkiConfigurator reads from CommonCommandOptions.
            command.AddOption(new Option<string>("--endpoint", "API endpoint"));
            command.AddOption(new Option<string>("--api-key", "API key"));
            return command;
        }

        public static Command UseHandler<THandler, TOptions>(this Command command)
                where THandler : IAppCommandHandler<TOptions>
                where TOptions : CommonCommandOptions {

            // System.CommandLine supplies the host, console, token and a TOptions built from the
            // parsed options. The handler type itself is resolved later, inside HandleAsync.
            command.Handler = CommandHandler.Create<IHost, IConsole, TOptions, System.Threading.CancellationToken>(async (host, console, options, ct) => {
                var appCommandHandler = host.Services.GetRequiredService<AppCommandHandler>();
                return await appCommandHandler.HandleAsync<THandler, TOptions>(host, console, options, ct);
            });
            return command;
        }
    }
}
