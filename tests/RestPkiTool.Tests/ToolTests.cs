using System;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Lacuna.RestPki.Server;
using Microsoft.AspNetCore.Builder;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Xunit;

namespace Lacuna.RestPki.Tool.Tests {

    // Certificates in the current user's store, and the service stand-in on 127.0.0.1, for the time of the tests
    public class ToolFixture : IAsyncLifetime {

        /// <summary>
        /// Eleven random decimal digits, where each digit is 0 to 9 and a leading zero is possible,
        /// e.g. "04718290356". Only Certificate carries this CPF, so it is what links the
        /// --cert-cpf and --cpf arguments to that certificate.
        /// </summary>
        public string Cpf { get; } = string.Concat(Enumerable.Range(0, 11).Select(_ => RandomNumberGenerator.GetInt32(10)));
        public X509Certificate2 Certificate { get; private set; }
        public X509Certificate2 ExpiredCertificate { get; private set; }
        public string Endpoint { get; private set; }
        /// <summary>
        /// A new empty directory for each fixture. Every test input and output is written under it,
        /// and DisposeAsync deletes it along with its contents.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
        WebApplication server;

        public async Task InitializeAsync() {
            Certificate = createCertificate("Test Signer", Cpf, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            ExpiredCertificate = createCertificate("Expired Signer", null, DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now.AddDays(-1));
            // The certificates go into the real CurrentUser/My store, so list-certs also sees any
            // certificate that was already there. The tests therefore assert with Contains rather
            // than on the whole output.
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
                store.Open(OpenFlags.ReadWrite);
                store.Add(Certificate);
                store.Add(ExpiredCertificate);
            }
            server = RestPkiServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--ApiKey", "test-key", "--Logging:LogLevel:Default", "Warning" });
            await server.StartAsync();
            Endpoint = server.Urls.First();
        }

        public async Task DisposeAsync() {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Certificate);
                store.Remove(ExpiredCertificate);
            }
            await server.StopAsync();
            // The delete is recursive because the tests leave input files and .p7s outputs in the
            // folder.
            Directory.Delete(Folder, true);
        }

        // A self-signed certificate; with a CPF, it carries it as ICP-Brasil does, in a subjectAltName otherName 2.16.76.1.3.1
        static X509Certificate2 createCertificate(string commonName, string cpf, DateTimeOffset notBefore, DateTimeOffset notAfter) {
            var request = new CertificateRequest($"CN={commonName}", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (cpf != null) {
                // The otherName is a SEQUENCE of the type OID and an explicit [0] tag holding the
                // value. The CPF follows the first eight characters of that PrintableString.
                var otherName = new DerSequence(new DerObjectIdentifier("2.16.76.1.3.1"),
                    new DerTaggedObject(true, 0, new DerPrintableString($"01011980{cpf}00000000000000000000000000000SSPSP")));
                // This is GeneralNames with one GeneralName, where the implicit [0] tag marks the
                // otherName choice in place of the inner SEQUENCE tag.
                var san = new DerSequence(new DerTaggedObject(false, 0, otherName));
                request.CertificateExtensions.Add(new X509Extension("2.5.29.17", san.GetDerEncoded(), false));
            }
            return request.CreateSelfSigned(notBefore, notAfter);
        }
    }

    public class ToolTests : IClassFixture<ToolFixture> {

        readonly ToolFixture fixture;

        public ToolTests(ToolFixture fixture) {
            this.fixture = fixture;
        }

        /// <summary>
        /// A fresh TestConsole for each call keeps the output of different runs apart. The exit
        /// code is the value the built command line returns.
        /// </summary>
        async Task<(int ExitCode, string Out, string Error)> run(params string[] args) {
            var console = new TestConsole();
            var exitCode = await Program.BuildCommandLine().Build().InvokeAsync(args, console);
            return (exitCode, console.Out.ToString(), console.Error.ToString());
        }

        Task<(int ExitCode, string Out, string Error)> runOnService(params string[] args) {
            // The endpoint and key options are appended after the test's own arguments. A test
            // that needs a wrong key calls run directly instead.
            return run(args.Concat(new[] { "--endpoint", fixture.Endpoint, "--api-key", "test-key" }).ToArray());
        }

        /// <summary>
        /// This overwrites any earlier file with the same name, as happens when the theory cases
        /// write a.txt several times.
        /// </summary>
        string writeFile(string name, string content) {
            var path = Path.Combine(fixture.Folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public async Task ListCertsListsTheStoreFilteredByIcpBrasilAndCpf() {
            var line = $"{fixture.Certificate.Thumbprint};Test Signer (Test Signer)";

            var all = (await run("list-certs")).Out;
            Assert.Contains(line, all);
            Assert.Contains(fixture.ExpiredCertificate.Thumbprint, all);
            // ExpiredCertificate both lacks the CPF otherName and is out of date, so its absence
            // under --icpbr does not show which of the two traits excludes it.
            var icpbr = (await run("list-certs", "--icpbr")).Out;
            Assert.Contains(line, icpbr);
            Assert.DoesNotContain(fixture.ExpiredCertificate.Thumbprint, icpbr);
            Assert.Contains(line, (await run("list-certs", "--cpf", fixture.Cpf)).Out);
            // An all-zero CPF differs from the fixture's CPF, so Certificate must drop out of the
            // list.
            Assert.DoesNotContain(line, (await run("list-certs", "--cpf", "00000000000")).Out);
        }

        [Fact]
        public async Task CommandNeedingTheServiceWithoutEndpointEndsWithMissingApiParameters() {
            // Only --endpoint is left out. The error must name RestPki__Endpoint, the
            // environment-variable spelling in which a double underscore stands for the
            // configuration section separator.
            var result = await run("allocate-keys", "2", "--api-key", "test-key");

            Assert.Equal((int)ExitCodes.MissingApiParameters, result.ExitCode);
            Assert.Contains("RestPki__Endpoint", result.Error);
        }

        [Fact]
        public async Task AllocateKeysPrintsDistinctKeysAndChecksCountAndApiKey() {
            var result = await runOnService("allocate-keys", "3");

            Assert.Equal(0, result.ExitCode);
            var keys = result.Out.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, keys.Distinct().Count());
            Assert.Equal((int)ExitCodes.BadCount, (await runOnService("allocate-keys", "0")).ExitCode);
            Assert.Equal((int)ExitCodes.BadCount, (await runOnService("allocate-keys", "101")).ExitCode);
            Assert.Equal(1, (await run("allocate-keys", "--endpoint", fixture.Endpoint, "--api-key", "wrong")).ExitCode);
        }

        [Fact]
        public async Task SignWritesAttachedCmsVerifiedByTheCertificate() {
            var input = writeFile("hello.txt", "Hello, Rest PKI");
            var output = Path.Combine(fixture.Folder, "hello.p7s");

            var result = await runOnService("sign", input, "--cert-cpf", fixture.Cpf, "--output-file", output);

            Assert.Equal(0, result.ExitCode);
            Assert.True(Guid.TryParse(result.Out.Trim(), out _));
            var cms = new CmsSignedData(File.ReadAllBytes(output));
            var content = new MemoryStream();
            // SignedContent exists only because the CMS is attached, and the bytes extracted from
            // it must equal the input exactly.
            cms.SignedContent.Write(content);
            Assert.Equal(File.ReadAllBytes(input), content.ToArray());
            var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(DotNetUtilities.FromX509Certificate(fixture.Certificate)));
        }

        [Fact]
        public async Task SignOfPdfNeedsAnAllocatedKeyUsedOnce() {
            var input = writeFile("contract.pdf", "%PDF-1.4 contract");
            var output = Path.Combine(fixture.Folder, "contract.p7s");
            var key = (await runOnService("allocate-keys", "1")).Out.Trim();

            // The order of these three runs matters. The first, without a key, leaves the key
            // unused, and the second marks it used when its signature completes.
            Assert.Equal((int)ExitCodes.DocumentKeyRequired, (await runOnService("sign", input, "--cert-cpf", fixture.Cpf, "--output-file", output)).ExitCode);
            Assert.Equal(0, (await runOnService("sign", input, "--cert-cpf", fixture.Cpf, "--output-file", output, "--document-key", key)).ExitCode);
            // The reused key is refused at prepare with InvalidDocumentKey, and the tool ends with
            // exit code 1.
            Assert.Equal(1, (await runOnService("sign", input, "--cert-cpf", fixture.Cpf, "--output-file", output, "--document-key", key)).ExitCode);
        }

        [Theory]
        [InlineData("setup.exe", "x", "--cert-cpf CPF --output-file OUT", ExitCodes.UnacceptableFilename)]
        [InlineData("empty.txt", "", "--cert-cpf CPF --output-file OUT", ExitCodes.FileRejected)]
        [InlineData("a.txt", "x", "--cert-thumb EXPIRED --output-file OUT", ExitCodes.CertificateRejected)]
        [InlineData("a.txt", "x", "--cert-thumb 0123456789ABCDEF --output-file OUT", ExitCodes.CertificateNotFound)]
        [InlineData("a.txt", "x", "--output-file OUT", ExitCodes.CertificateNotSpecified)]
        [InlineData("a.txt", "x", "--cert-cpf CPF", ExitCodes.BadSyntax)]
        [InlineData("missing.txt", null, "--cert-cpf CPF --output-file OUT", ExitCodes.FileNotFound)]
        public async Task SignErrorPathsEndWithTheirExitCodes(string name, string content, string options, ExitCodes exitCode) {
            // A null content means the file is never written, so the path points at nothing for
            // the FileNotFound case.
            var input = content == null ? Path.Combine(fixture.Folder, name) : writeFile(name, content);
            // Replace is case-sensitive, so lowercase option names such as --cert-cpf are left
            // unchanged. Splitting on single spaces then gives one argument per word, which holds
            // as long as the substituted paths contain no space.
            var args = options.Replace("CPF", fixture.Cpf).Replace("EXPIRED", fixture.ExpiredCertificate.Thumbprint)
                .Replace("OUT", Path.Combine(fixture.Folder, "out.p7s")).Split(' ');

            var result = await runOnService(new[] { "sign", input }.Concat(args).ToArray());

            Assert.Equal((int)exitCode, result.ExitCode);
        }
    }
}
