/*
 * Entry point that parses the command line and runs the chosen subcommand inside a generic host.
 * The builder adds the sign, key allocation and certificate listing commands. It then starts a
 * default host with file logging and the services the handlers need, and applies the standard
 * System.CommandLine middleware. The exit code returned by the invoked handler becomes the process
 * exit code.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Lacuna.RestPki.Tool.Commands;
using Lacuna.RestPki.Tool.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using System;
using System.Security.Cryptography.X509Certificates;
using Lacuna.RestPki.Tool.Pki;

namespace Lacuna.RestPki.Tool {

    public class Program {


        public static async Task<int> Main(string[] args) {
            return await BuildCommandLine()
                .Build()
                .InvokeAsync(args);
        }


        public static CommandLineBuilder BuildCommandLine() {
            return new CommandLineBuilder(BuildRootCommand())
                .UseHost(_ => Host.CreateDefaultBuilder(), host => {
                    host.ConfigureLogging(ConfigureLogging).ConfigureServices(ConfigureServices);
                })
                .UseDefaults();
        }


        public static RootCommand BuildRootCommand() {

            var rootCommand = new RootCommand("Rest PKI Client Tool");
            rootCommand.Add(SignCommand.GetCommand());
            rootCommand.Add(AllocateKeysCommand.GetCommand());
            rootCommand.Add(ListCertificatesCommand.GetCommand());
            return rootCommand;
        }


        public static void ConfigureLogging(HostBuilderContext hostingContext, ILoggingBuilder logging) {
            // Removes the default providers so log output goes only to the Serilog file sink set
            // up below.
            logging.ClearProviders();

            var basePath = hostingContext.Configuration["Serilog:WriteToPath"];

            // Without a configured path, logs go into a per-platform subfolder of the user's local
            // application data folder. The Create option makes that folder if it is missing.
            if (string.IsNullOrEmpty(basePath)) {
                var localAppDataDir = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    basePath = Path.Combine(localAppDataDir, "Example Vendor", "Rest PKI Tool", "Logs");
                } else {
                    basePath = Path.Combine(localAppDataDir, "rpkitool", "logs");
                }
            }
            
            // Minimum level is Warning unless configuration overrides it. Files roll daily with
            // the date added to the rpkitool- name, 31 files are kept, and each is capped at
            // 1024*1024*1024 bytes, i.e. 1 GiB.
            logging.AddSerilog(new LoggerConfiguration()
                    .MinimumLevel.Warning()
                    .WriteTo.File(
                        Path.Combine(basePath, "rpkitool-.txt"),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024,
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 31
                    )
                    .ReadFrom.Configuration(hostingContext.Configuration)
                    .CreateLogger(), dispose: false);
        }


        public static void ConfigureServices(HostBuilderContext context, IServiceCollection services) {

            services.AddRestPki();
            
            // Services
            services.AddScoped<AppCommandHandler>();
            services.AddSingleton<RestPkiConfigurator>();
            // Maps the options setup to the same singleton, so the instance that receives the
            // command options in AppCommandHandler is the one that configures the client. A
            // separate registration would build a second instance with no options set, and
            // Configure would throw.
            services.AddSingleton<IConfigureOptions<Client.RestPkiOptions>>(svcs => svcs.GetRequiredService<RestPkiConfigurator>());

            // Commands
            services.AddTransient<SignCommand>();
            services.AddTransient<AllocateKeysCommand>();
            services.AddTransient<ListCertificatesCommand>();

        }
    }
}
