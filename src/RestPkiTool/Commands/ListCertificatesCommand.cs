/*
 * Lists certificates from the current user's personal store and prints the thumbprint plus the
 * subject and issuer common names of each certificate that passes the filters. This command makes
 * no service call and does not add the common options.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Lacuna.RestPki.Tool.Commands
{
	public class ListCertificatesCommandOptions : CommonCommandOptions {
		public bool Icpbr { get; set; }
		public string Cpf { get; set; }
	}

	public class ListCertificatesCommand : IAppCommandHandler<ListCertificatesCommandOptions>
	{
		public static Command GetCommand()
		{
			var command = new Command("list-certs", "Lists the certificates on the current user's certficate store");

			var icpbrOption = new Option<bool>("--icpbr", "List ICP-Brasil certificates only");
			command.AddOption(icpbrOption);

			var cpfOption = new Option<string>("--cpf", "List certificates having a certain CPF only");
			command.AddOption(cpfOption);

			return command.UseHandler<ListCertificatesCommand, ListCertificatesCommandOptions>();
		}

		public Task<int> InvokeAsync(IConsole console, ListCertificatesCommandOptions options, CancellationToken ct)
		{
			// The store is disposed after the loop, and the result is always exit code 0.
			using (X509Store store = Util.OpenPersonalCertificateStore()) {
				foreach (X509Certificate2 cert in store.Certificates) {
					if (isMatch(cert, options)) {
						console.Out.WriteFields(cert.Thumbprint, $"{cert.SubjectName.GetCommonName()} ({cert.IssuerName.GetCommonName()})");
					}
				}

				return Task.FromResult(0);
			}
		}

		private bool isMatch(X509Certificate2 cert, ListCertificatesCommandOptions options)
		{
			// With either filter, a certificate with no readable CPF is dropped. --cpf also
			// requires an exact match: a certificate with a different CPF fails the second check.
			// With neither option, every certificate matches.
			if (options.Icpbr || !string.IsNullOrEmpty(options.Cpf)) {
				if (!Util.TryGetCpf(cert, out string cpf)) return false;
				if (!string.IsNullOrEmpty(options.Cpf) && cpf != options.Cpf) return false;
			}

			return true;
		}
	}
}
