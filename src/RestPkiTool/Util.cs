/*
 * Finds certificates in the current user's personal store and reads an identifier from a
 * certificate's subject alternative name. TryGetCpf decodes the extension with GeneralNames, picks
 * one other-name type and cuts a substring from its text. The lookup methods scan or search the
 * store for a match.
 */
using Lacuna.RestPki.Tool.Pki;
using Org.BouncyCastle.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Lacuna.RestPki.Tool {
    internal static class Util {

        public static bool TryGetCpf(X509Certificate2 certificate, out string cpf) {

            cpf = null;

            // Any exception while decoding makes the method return false with cpf null.
            try {

                var subjectAlternativeNameExt = certificate.Extensions[Oids.SubjectAlternativeName];
                if (subjectAlternativeNameExt != null) {

                    var subjectAlternativeName = GeneralNames.Decode(subjectAlternativeNameExt.RawData);
                    var brazilOtherName = subjectAlternativeName.FindOtherName(Oids.SanCertificadoPessoaFisicaDadosBasicos);
                    if (brazilOtherName != null && TryGetOtherNameValueAsString(brazilOtherName, out var str)) {

                        // A string of 19 or more characters gives its characters at indexes 8
                        // through 18; shorter ones give false.
                        if (str.Length >= 19) {
                            cpf = str.Substring(8, 11);
                            return true;
                        }
                    }
                }
            } catch {
            }
            return false;
        }

        public static bool TryGetOtherNameValueAsString(OtherName name, out string value) {

            // Octet strings are read as UTF-8 and printable strings as they are; any other ASN.1
            // type gives false.
            if (name.ValueAsn1 is Asn1OctetString octetString) {
                value = Encoding.UTF8.GetString(octetString.GetOctets());
                return true;
            }
            if (name.ValueAsn1 is DerPrintableString printableString) {
                value = printableString.GetString();
                return true;
            }
            value = null;
            return false;
        }

        public static bool TryGetCertificateByCpf(string cpf, out X509Certificate2 certificate) {

            // Certificates in effect are preferred. An expired or not-yet-valid match is returned
            // only if none is in effect, and within each pass the first in store order wins.
            using (var store = OpenPersonalCertificateStore()) {
                // First try a certificate in effect with this CPF
                foreach (var cert in store.Certificates) {
                    if (cert.IsInEffect() &&
                            TryGetCpf(cert, out var _cpf) &&
                            _cpf == cpf) {

                        certificate = cert;
                        return true;
                    }
                }
                // Then try a certificate not in effect
                foreach (var cert in store.Certificates) {
                    if (!cert.IsInEffect() &&
                            TryGetCpf(cert, out var _cpf) &&
                            _cpf == cpf) {

                        certificate = cert;
                        return true;
                    }
                }

                certificate = null;
                return false;
            }
        }

        public static bool TryGetCertificateByThumbprint(string thumbprint, out X509Certificate2 certificate) {

            using (var store = OpenPersonalCertificateStore()) {
                // With validOnly false, expired and untrusted certificates stay in the search;
                // only the first match is returned.
                var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
                if (certCollection.Count > 0) {
                    certificate = certCollection[0];
                    return true;
                }
                certificate = null;
                return false;
            }
        }

        public static X509Store OpenPersonalCertificateStore() {

            // Opened read-only; the caller owns the store and must dispose it.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store;
        }
    }
}
