/*
 * Signs a local file through the REST PKI service using a certificate from the user's store, then
 * saves the signed file. InvokeAsync checks the arguments, has the service vet the file name and
 * content, finds the certificate by CPF or thumbprint and uploads it. It then prepares the
 * signature remotely, signs the returned hash locally with the certificate's RSA key and completes
 * the signature. The signed file is written to the output path and the document id is printed.
 * Each failure is raised as a CommandException with its own ExitCodes value.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Lacuna.RestPki.Api.Documents;
using Lacuna.RestPki.Api.FileValidation;
using Lacuna.RestPki.Api.SignatureSessions;
using Lacuna.RestPki.Client;
using MimeMapping;

namespace Lacuna.RestPki.Tool.Commands
{
	public class SignCommandOptions : CommonCommandOptions {
		public string CertCpf { get; set; }
		public string CertThumb { get; set; }
		public FileInfo InputFile { get; set; }
		public FileInfo OutputFile { get; set; }
		public string DocumentKey { get; set; }
		public bool Overwrite { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// The name sent to the service is --name when given, otherwise the input file's own name;
		/// the same name drives pattern matching and the content type.
		/// </summary>
		public string GetFileName()
		{
			if (string.IsNullOrEmpty(this.Name)) return this.InputFile.Name;
			return this.Name;
		}

		/// <summary>
		/// Rebuilt on each access, reading the current file length and mapping the content type
		/// from the effective file name's extension.
		/// </summary>
		public FileDescription InputFileDescription
		{
			get { return new FileDescription { Name = GetFileName(), Length = this.InputFile.Length, ContentType = MimeUtility.GetMimeMapping(GetFileName()) }; }
		}
	}

	public class SignCommand : IAppCommandHandler<SignCommandOptions>
	{
		private readonly IRestPkiService restPkiService;

		public static Command GetCommand()
		{
			var command = new Command("sign", "Signs a document with one of the user's certificates");

			var inputFileArg = new Argument<FileInfo>("input-file", "Input file");

			command.Add(inputFileArg);

			// Certificate selection options
			var certCpfOption = new Option<string>("--cert-cpf", "CPF of the certificate to be used to sign the document");

			command.AddOption(certCpfOption);

			var certThumbOption = new Option<string>("--cert-thumb", "Thumbprint of the certificate to be used to sign the document");

			command.AddOption(certThumbOption);

			var outputFileOption = new Option<FileInfo>("--output-file", "Output file");

			command.AddOption(outputFileOption);

			// Parameters that may be required depending on the file being signed
			var documentKeyOption = new Option<string>("--document-key", "Document key");

			command.AddOption(documentKeyOption);

			// File parameters
			var overwriteOption = new Option<bool>("--overwrite", "Overwrite input file");

			command.AddOption(overwriteOption);

			var nameOption = new Option<string>("--name", "Override filename when submitting file to API");

			command.AddOption(nameOption);

			return command.AddCommonOptions().UseHandler<SignCommand, SignCommandOptions>();
		}

		public SignCommand(IRestPkiService restPkiService)
		{
			this.restPkiService = restPkiService;
		}

		public async Task<int> InvokeAsync(IConsole console, SignCommandOptions options, CancellationToken ct)
		{
			if (!options.InputFile.Exists) {
				throw new CommandException(ExitCodes.FileNotFound, $"File not found: {options.InputFile.FullName}");
			}

			FileInfo outputFile;
			// --output-file wins over --overwrite. With only --overwrite the signed file replaces
			// the input, and with neither the command fails before contacting the service.
			if (options.OutputFile != null) {
				outputFile = options.OutputFile;
			} else if (options.Overwrite) {
				outputFile = options.InputFile;
			} else {
				throw new CommandException(ExitCodes.BadSyntax, "Either specify an output file with --output-file or specify --overwrite to overwrite the input file");
			}

			// Both may be given, in which case locateCertificate uses the CPF and ignores the
			// thumbprint.
			if (string.IsNullOrEmpty(options.CertCpf) && string.IsNullOrEmpty(options.CertThumb)) {
				throw new CommandException(ExitCodes.CertificateNotSpecified, "The certificate must be specified");
			}

			// Validation runs before the certificate is looked up or uploaded, so a rejected file
			// stops the command early.
			await validateFileAsync(options, ct);

			X509Certificate2 cert = locateCertificate(options);

			Guid certId = await submitCertificateAsync(cert, ct);
			
			var sigOptions = new PrepareSignatureOptions {
				DocumentKey = options.DocumentKey,
			};

			var prepResult = await restPkiService.PrepareSignatureAsync(FileReference.FromFile(options.InputFile, options.GetFileName()), CertificateReference.FromCertificateId(certId), sigOptions, null, ct);
			
			// The service supplies the hash and its algorithm. The signature is computed locally
			// with PKCS#1 v1.5 padding, so only an RSA private key is used here.
			byte[] userSignatureRaw = cert.GetRSAPrivateKey()
				.SignHash(prepResult.ToSignHash.Value, prepResult.ToSignHash.Algorithm.HashAlgorithmName, RSASignaturePadding.Pkcs1);
			
			Document document = await restPkiService.CompleteSignatureAsync(prepResult.State, userSignatureRaw, ct);

			// Create makes or truncates the output file, which is how --overwrite replaces the
			// input only after the signature is complete.
			using (Stream docStream = await document.SignedFile.OpenReadAsync(ct)) {
				using (FileStream outStream = outputFile.Create()) {
					await docStream.CopyToAsync(outStream, ct);
				}
			}

			// On success only the document id is printed, followed by exit code 0.
			console.Out.WriteLine(document.Id.ToString());

			return 0; // ok
		}

		/// <summary>
		/// Fetches the service's file rules. If any name patterns exist, the effective name must
		/// match one, and the first match decides whether a document key is required. With no
		/// patterns, any name passes and no key is demanded. If remote validation is enabled, the
		/// file itself is sent, and a rejection reports the service's reason.
		/// </summary>
		private async Task validateFileAsync(SignCommandOptions options, CancellationToken ct)
		{
			FileValidationOptions fileValidationOptions = await restPkiService.GetFileValidationOptions(null, ct);

			AcceptableFileNamePattern pattern = null;
			if (fileValidationOptions.AcceptablePatterns != null && fileValidationOptions.AcceptablePatterns.Any())
			{
				pattern = fileValidationOptions.AcceptablePatterns.FirstOrDefault(p => p.Matches(options.GetFileName()));
				if (pattern == null) {
					throw new CommandException(ExitCodes.UnacceptableFilename, "File name does not match acceptable pattern");
				}
			}

			if (pattern != null && pattern.KeyInputRequired && string.IsNullOrEmpty(options.DocumentKey)) {
				throw new CommandException(ExitCodes.DocumentKeyRequired, "The document key must be specified for this file");
			}

			if (fileValidationOptions.RemoteValidationEnabled)
			{
				var validateRes = await restPkiService.ValidateFileAsync(options.InputFile, null, ct);
				if (!validateRes.Accept) {
					throw new CommandException(ExitCodes.FileRejected, $"File rejected: {validateRes.RejectReason}");
				}
			}
		}

		/// <summary>
		/// CPF takes precedence. InvokeAsync has already ensured that one of the two is set, so the
		/// else branch always has a thumbprint.
		/// </summary>
		private X509Certificate2 locateCertificate(SignCommandOptions options)
		{
			X509Certificate2 cert;
			if (!string.IsNullOrEmpty(options.CertCpf)) {
				if (!Util.TryGetCertificateByCpf(options.CertCpf, out cert)) {
					throw new CommandException(ExitCodes.CertificateNotFound, $"No certificate was found with CPF '{options.CertCpf}'");
				}
			} else {
				if (!Util.TryGetCertificateByThumbprint(options.CertThumb, out cert)) {
					throw new CommandException(ExitCodes.CertificateNotFound, $"No certificate was found with thumbprint '{options.CertThumb}'");
				}
			}
			return cert;
		}

		/// <summary>
		/// Uploads the certificate's raw DER bytes and returns the id the service assigns; an
		/// unsuccessful upload ends with CertificateRejected.
		/// </summary>
		private async Task<Guid> submitCertificateAsync(X509Certificate2 cert, CancellationToken ct)
		{
			UploadCertificateResponse uploadResult = await restPkiService.UploadCertificateAsync(cert.RawData, null, ct);
			if (!uploadResult.Success) {
				throw new CommandException(ExitCodes.CertificateRejected, "The certificate was rejected");
			}

			return uploadResult.CertificateId.Value;
		}
	}
}
