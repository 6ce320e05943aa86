/*
 * Builds the client options from the RestPki configuration section and the current command's
 * options. SetCommandOptions must run before the options are first requested, or Configure throws.
 */
using Lacuna.RestPki.Client;
using Lacuna.RestPki.Tool.Commands;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;

namespace Lacuna.RestPki.Tool.Services {

    public class RestPkiConfigurator : IConfigureOptions<RestPkiOptions> {

        CommonCommandOptions commandOptions;
        readonly IConfiguration configuration;

        public RestPkiConfigurator(IConfiguration configuration) {
            this.configuration = configuration;
        }

        public void SetCommandOptions(CommonCommandOptions commandOptions) {
            this.commandOptions = commandOptions;
        }

        public void Configure(RestPkiOptions options) {

            if (this.commandOptions == null) {
                throw new Exception("The command options have not been set");
            }

            // Configuration is bound first so that non-empty command-line values replace it. A
            // configured endpoint is kept only when --endpoint is absent or empty.
            this.configuration.GetSection("RestPki").Bind(options);

            if (!string.IsNullOrEmpty(this.commandOptions.Endpoint)) {
                options.Endpoint = this.commandOptions.Endpoint;
            }

            if (!string.IsNullOrEmpty(this.commandOptions.ApiKey)) {
                options.ApiKey = this.commandOptions.ApiKey;
            }

            // Both values are checked after merging and reported as a CommandException, which
            // AppCommandHandler turns into the MissingApiParameters exit code.
            if (string.IsNullOrEmpty(options.Endpoint)) {
                throw new CommandException(ExitCodes.MissingApiParameters,
                    "The API endpoint was not set (hint: pass it on the '--endpoint' option or set it on the environment variable RestPki__Endpoint)");
            }
            if (string.IsNullOrEmpty(options.ApiKey)) {
                throw new CommandException(ExitCodes.MissingApiParameters,
                    "The API key was not set (hint: pass it on the '--api-key' option or set it on the environment variable RestPki__ApiKey)");
            }
        }
    }
}
