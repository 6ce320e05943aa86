// Stand-in for the models of the Lacuna.RestPki.Client package (the maker's, not used here), written from rpkitool's own calls:
// what crosses the wire between the client replacement beside this file and the service stand-in in stubs/RestPkiServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lacuna.RestPki.Api.Documents;

namespace Lacuna.RestPki.Api {

    public class ErrorModel {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}

namespace Lacuna.RestPki.Api.Documents {

    public class AcceptableFileNamePattern {
        public string Pattern { get; set; }
        public bool KeyInputRequired { get; set; }

        public bool Matches(string fileName) {
            return Regex.IsMatch(fileName, Pattern, RegexOptions.IgnoreCase);
        }
    }

    public class DocumentKeyModel {
        public string FormattedKey { get; set; }
    }

    public class Document {
        public Guid Id { get; set; }
        public SignedFile SignedFile { get; set; }
    }

    public class SignedFile {
        public byte[] Content { get; set; }

        public Task<Stream> OpenReadAsync(CancellationToken ct) {
            return Task.FromResult<Stream>(new MemoryStream(Content));
        }
    }
}

namespace Lacuna.RestPki.Api.FileValidation {

    public class FileDescription {
        public string Name { get; set; }
        public long Length { get; set; }
        public string ContentType { get; set; }
    }

    public class FileValidationOptions {
        public List<AcceptableFileNamePattern> AcceptablePatterns { get; set; }
        public bool RemoteValidationEnabled { get; set; }
    }

    public class FileValidationResult {
        public bool Accept { get; set; }
        public string RejectReason { get; set; }
    }
}

namespace Lacuna.RestPki.Api.SignatureSessions {

    public class PrepareSignatureOptions {
        public string DocumentKey { get; set; }
    }

    public class PrepareSignatureRequest {
        public Client.FileReference File { get; set; }
        public Client.CertificateReference Certificate { get; set; }
        public PrepareSignatureOptions Options { get; set; }
    }

    public class DigestAlgorithm {
        public string Name { get; set; }

        [JsonIgnore]
        public HashAlgorithmName HashAlgorithmName => new HashAlgorithmName(Name);
    }

    public class DigestValue {
        public byte[] Value { get; set; }
        public DigestAlgorithm Algorithm { get; set; }
    }

    public class PrepareSignatureResponse {
        public DigestValue ToSignHash { get; set; }
        public string State { get; set; }
    }

    public class CompleteSignatureRequest {
        public string State { get; set; }
        public byte[] Signature { get; set; }
    }
}

namespace Lacuna.RestPki.Client {

    public class FileReference {
        public string Name { get; set; }
        public byte[] Content { get; set; }

        public static FileReference FromFile(FileInfo file, string name) {
            return new FileReference { Name = name, Content = File.ReadAllBytes(file.FullName) };
        }
    }

    public class CertificateReference {
        public Guid Id { get; set; }

        public static CertificateReference FromCertificateId(Guid id) {
            return new CertificateReference { Id = id };
        }
    }

    public class UploadCertificateRequest {
        public byte[] Content { get; set; }
    }

    public class UploadCertificateResponse {
        public bool Success { get; set; }
        public Guid? CertificateId { get; set; }
    }
}
