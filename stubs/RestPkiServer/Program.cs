// Stand-in for the Rest PKI service, which can't be had here: a small in-memory web server that serves the routes of the
// Lacuna.RestPki.Client replacement in stubs/, so that rpkitool can be tried and tested. It is not the real service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lacuna.RestPki.Api;
using Lacuna.RestPki.Api.Documents;
using Lacuna.RestPki.Api.FileValidation;
using Lacuna.RestPki.Api.SignatureSessions;
using Lacuna.RestPki.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;

namespace Lacuna.RestPki.Server {

    public static class RestPkiServer {

        record Session(FileReference File, X509Certificate2 Certificate, string DocumentKey, byte[] Hash);

        public static void Main(string[] args) {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args) {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var app = builder.Build();
            var config = app.Configuration;
            var documentKeys = new ConcurrentDictionary<string, bool>(); // key -> used
            var certificates = new ConcurrentDictionary<Guid, X509Certificate2>();
            var sessions = new ConcurrentDictionary<string, Session>();

            app.Use(async (context, next) => {
                if (context.Request.Headers.Authorization != $"Bearer {config["ApiKey"]}") {
                    await error(StatusCodes.Status401Unauthorized, "InvalidApiKey", "The API key is missing or wrong").ExecuteAsync(context);
                    return;
                }
                await next(context);
            });

            app.MapPost("/api/document-keys", (int count) => {
                if (count < 1 || count > 100) {
                    return error(StatusCodes.Status400BadRequest, "InvalidCount", "The count must be from 1 to 100");
                }
                var keys = Enumerable.Range(0, count).Select(_ => newDocumentKey(documentKeys, false)).ToList();
                return Results.Ok(keys.Select(k => new DocumentKeyModel { FormattedKey = formatKey(k) }));
            });

            app.MapGet("/api/file-validation/options", () => new FileValidationOptions {
                AcceptablePatterns = config.GetSection("AcceptablePatterns").Get<List<AcceptableFileNamePattern>>(),
                RemoteValidationEnabled = config.GetValue<bool>("RemoteValidationEnabled"),
            });

            app.MapPost("/api/file-validation", (FileReference file) => file.Content.Length == 0
                ? new FileValidationResult { Accept = false, RejectReason = "The file is empty" }
                : new FileValidationResult { Accept = true });

            app.MapPost("/api/certificates", (UploadCertificateRequest request) => {
                X509Certificate2 cert;
                try {
                    cert = X509CertificateLoader.LoadCertificate(request.Content);
                } catch (CryptographicException) {
                    return error(StatusCodes.Status400BadRequest, "InvalidCertificate", "The certificate could not be decoded");
                }
                if (cert.NotBefore > DateTime.Now || DateTime.Now > cert.NotAfter) {
                    return Results.Ok(new UploadCertificateResponse { Success = false });
                }
                var id = Guid.NewGuid();
                certificates[id] = cert;
                return Results.Ok(new UploadCertificateResponse { Success = true, CertificateId = id });
            });

            app.MapPost("/api/signature-sessions/prepare", (PrepareSignatureRequest request) => {
                if (!certificates.TryGetValue(request.Certificate.Id, out var cert)) {
                    return error(StatusCodes.Status400BadRequest, "CertificateNotFound", $"Unknown certificate id {request.Certificate.Id}");
                }
                var key = request.Options?.DocumentKey?.Replace("-", "").ToUpperInvariant();
                if (!string.IsNullOrEmpty(key) && (!documentKeys.TryGetValue(key, out var used) || used)) {
                    return error(StatusCodes.Status400BadRequest, "InvalidDocumentKey", "The document key was not allocated or is already used");
                }
                var session = new Session(request.File, cert, key, SHA256.HashData(request.File.Content));
                var state = Guid.NewGuid().ToString();
                sessions[state] = session;
                return Results.Ok(new PrepareSignatureResponse {
                    ToSignHash = new DigestValue { Value = session.Hash, Algorithm = new DigestAlgorithm { Name = "SHA256" } },
                    State = state,
                });
            });

            app.MapPost("/api/signature-sessions/complete", (CompleteSignatureRequest request) => {
                if (!sessions.TryRemove(request.State, out var session)) {
                    return error(StatusCodes.Status400BadRequest, "InvalidState", "Unknown signature session");
                }
                if (!session.Certificate.GetRSAPublicKey().VerifyHash(session.Hash, request.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
                    return error(StatusCodes.Status400BadRequest, "InvalidSignature", "The signature does not match the certificate");
                }
                if (session.DocumentKey == null) {
                    newDocumentKey(documentKeys, true);
                } else if (!documentKeys.TryUpdate(session.DocumentKey, true, false)) {
                    return error(StatusCodes.Status400BadRequest, "InvalidDocumentKey", "The document key is already used");
                }
                var signedFile = new SignedFile { Content = encodeSignedData(session, request.Signature) };
                return Results.Ok(new Document { Id = Guid.NewGuid(), SignedFile = signedFile });
            });

            return app;
        }

        static IResult error(int statusCode, string code, string message) {
            return Results.Json(new ErrorModel { Code = code, Message = message }, statusCode: statusCode);
        }

        static string newDocumentKey(ConcurrentDictionary<string, bool> documentKeys, bool used) {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string key;
            do {
                key = RandomNumberGenerator.GetString(alphabet, 16);
            } while (!documentKeys.TryAdd(key, used));
            return key;
        }

        static string formatKey(string key) {
            return string.Join("-", key.Chunk(4).Select(c => new string(c)));
        }

        // An attached CMS SignedData: the file as content, the certificate, and one SignerInfo with the signature and no signed attributes
        static byte[] encodeSignedData(Session session, byte[] signature) {
            var cert = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(session.Certificate.RawData));
            var sha256 = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
            var signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(cert.Issuer, cert.SerialNumber)),
                sha256, (Asn1Set)null,
                new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
                new DerOctetString(signature), null);
            var signedData = new SignedData(new DerSet(sha256), new ContentInfo(CmsObjectIdentifiers.Data, new DerOctetString(session.File.Content)),
                new DerSet(cert), null, new DerSet(signerInfo));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetDerEncoded();
        }
    }
}
