/*
 * Runs one command handler and turns its failures into exit codes. It first hands the parsed
 * options to the shared RestPkiConfigurator, then resolves and invokes the handler. Because of
 * that order, client options built while resolving or running the handler see the command-line
 * values.
 */
using System;
using System.CommandLine;
using System.CommandLine.Hosting;
using System.Threading;
using System.Threading.Tasks;
using Lacuna.RestPki.Client;
using Lacuna.RestPki.Tool.Commands;
using Lacuna.RestPki.Tool.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lacuna.RestPki.Tool.Services {

    public class AppCommandHandler {

        readonly RestPkiConfigurator restPkiConfigurator;
        readonly ILogger<AppCommandHandler> logger;

        public AppCommandHandler(RestPkiConfigurator restPkiConfigurator, ILogger<AppCommandHandler> logger) {
            this.restPkiConfigurator = restPkiConfigurator;
            this.logger = logger;   
        }

        public async Task<int> HandleAsync<THandler, TOptions>(IHost host, IConsole console, TOptions options, CancellationToken ct)
                where THandler : IAppCommandHandler<TOptions>
                where TOptions : CommonCommandOptions {

            try {
                this.restPkiConfigurator.SetCommandOptions(options);
                // Resolution happens inside the try, so a missing endpoint or key raised while
                // options are set up, here or during invocation, is caught below as a
                // CommandException.
                var handler = host.Services.GetRequiredService<THandler>();
                return await handler.InvokeAsync(console, options, ct);
            } catch (CommandException ex) {
                this.logger.LogWarning(ex, "A command exception has occurred");
                console.Error.WriteLine(ex.Message);
                return (int)ex.ExitCode;
            } catch (RestPkiExceptionV2 ex) {
                this.logger.LogWarning(ex, "A rest pki exception has occurred");
                // Written straight to the process console in red rather than through IConsole, and
                // always exits with code 1.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine($"Error: {ex.ErrorCode} - {ex.ErrorMessage}");
                Console.ResetColor();
                return 1;
            } catch (Exception ex) {
                this.logger.LogError(ex, "An unhandled exception has occurred");
                // Other exceptions are logged and rethrown, leaving the exit code to the
                // command-line pipeline.
                throw;
            }
        }
    }
}
