// Stand-in for the System.CommandLine.Hosting package, which NuGet does not serve here: only the UseHost that rpkitool calls.
// It builds the host from the factory, applies the configure action, makes the built IHost bindable by command handlers,
// starts it around the command and stops it after.
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using System.Linq;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine.Hosting {

    public static class HostingExtensions {

        public static CommandLineBuilder UseHost(this CommandLineBuilder builder, Func<string[], IHostBuilder> hostBuilderFactory, Action<IHostBuilder> configureHost) {
            return builder.UseMiddleware(async (invocation, next) => {
                var hostBuilder = hostBuilderFactory(invocation.ParseResult.UnparsedTokens.ToArray());
                configureHost?.Invoke(hostBuilder);
                using (var host = hostBuilder.Build()) {
                    invocation.BindingContext.AddService(typeof(IHost), _ => host);
                    await host.StartAsync();
                    await next(invocation);
                    await host.StopAsync();
                }
            });
        }
    }
}
