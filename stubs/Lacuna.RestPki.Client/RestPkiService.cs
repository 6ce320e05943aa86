// Stand-in for the Lacuna.RestPki.Client package (the maker's, not used here), written from rpkitool's own calls only:
// a client that sends JSON over HTTP to RestPkiOptions.Endpoint, with the API key on each request, and raises the
// service's error answers as RestPkiExceptionV2. The routes are those of the service stand-in in stubs/RestPkiServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Lacuna.RestPki.Api;
using Lacuna.RestPki.Api.Documents;
using Lacuna.RestPki.Api.FileValidation;
using Lacuna.RestPki.Api.SignatureSessions;
using Lacuna.RestPki.Client;
using Microsoft.Extensions.Options;

namespace Lacuna.RestPki.Client {

    public class RestPkiOptions {
        public string Endpoint { get; set; }
        public string ApiKey { get; set; }
    }

    public class RestPkiExceptionV2 : Exception {

        public string ErrorCode { get; }
        public string ErrorMessage { get; }

        public RestPkiExceptionV2(string errorCode, string errorMessage) : base($"{errorCode}: {errorMessage}") {
            this.ErrorCode = errorCode;
            this.ErrorMessage = errorMessage;
        }
    }

    // The arguments before the cancellation token that rpkitool always passes as null are taken and not sent.
    public interface IRestPkiService {
        Task<List<DocumentKeyModel>> AllocateDocumentKeysAsync(int count, object provisioner, object context, CancellationToken ct);
        Task<FileValidationOptions> GetFileValidationOptions(object context, CancellationToken ct);
        Task<FileValidationResult> ValidateFileAsync(FileInfo file, object context, CancellationToken ct);
        Task<UploadCertificateResponse> UploadCertificateAsync(byte[] certificate, object context, CancellationToken ct);
        Task<PrepareSignatureResponse> PrepareSignatureAsync(FileReference file, CertificateReference certificate, PrepareSignatureOptions options, object context, CancellationToken ct);
        Task<Document> CompleteSignatureAsync(string state, byte[] signature, CancellationToken ct);
    }

    public class RestPkiService : IRestPkiService {

        readonly HttpClient httpClient;

        public RestPkiService(IOptions<RestPkiOptions> options) {
            this.httpClient = new HttpClient { BaseAddress = new Uri(options.Value.Endpoint.TrimEnd('/') + "/") };
            this.httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", options.Value.ApiKey);
        }

        public Task<List<DocumentKeyModel>> AllocateDocumentKeysAsync(int count, object provisioner, object context, CancellationToken ct) {
            return sendAsync<List<DocumentKeyModel>>($"api/document-keys?count={count}", new { }, ct);
        }

        public Task<FileValidationOptions> GetFileValidationOptions(object context, CancellationToken ct) {
            return sendAsync<FileValidationOptions>("api/file-validation/options", null, ct);
        }

        public Task<FileValidationResult> ValidateFileAsync(FileInfo file, object context, CancellationToken ct) {
            return sendAsync<FileValidationResult>("api/file-validation", FileReference.FromFile(file, file.Name), ct);
        }

        public Task<UploadCertificateResponse> UploadCertificateAsync(byte[] certificate, object context, CancellationToken ct) {
            return sendAsync<UploadCertificateResponse>("api/certificates", new UploadCertificateRequest { Content = certificate }, ct);
        }

        public Task<PrepareSignatureResponse> PrepareSignatureAsync(FileReference file, CertificateReference certificate, PrepareSignatureOptions options, object context, CancellationToken ct) {
            var request = new PrepareSignatureRequest { File = file, Certificate = certificate, Options = options };
            return sendAsync<PrepareSignatureResponse>("api/signature-sessions/prepare", request, ct);
        }

        public Task<Document> CompleteSignatureAsync(string state, byte[] signature, CancellationToken ct) {
            return sendAsync<Document>("api/signature-sessions/complete", new CompleteSignatureRequest { State = state, Signature = signature }, ct);
        }

        // GET when there is no body, else POST of the body as JSON
        private async Task<T> sendAsync<T>(string route, object body, CancellationToken ct) {
            using (var response = body == null ? await httpClient.GetAsync(route, ct) : await httpClient.PostAsJsonAsync(route, body, ct)) {
                if (!response.IsSuccessStatusCode) {
                    var error = await response.Content.ReadFromJsonAsync<ErrorModel>(ct);
                    throw new RestPkiExceptionV2(error.Code, error.Message);
                }
                return await response.Content.ReadFromJsonAsync<T>(ct);
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection {

    public static class RestPkiServiceCollectionExtensions {

        public static IServiceCollection AddRestPki(this IServiceCollection services) {
            services.AddOptions();
            return services.AddScoped<IRestPkiService, RestPkiService>();
        }
    }
}
