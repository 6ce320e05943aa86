/*
 * Parses DER-encoded bytes into a single BouncyCastle ASN.1 object.
 */
using Org.BouncyCastle.Asn1;

namespace Lacuna.RestPki.Tool.Pki {

    internal static class BouncyCastleExtensions {

        public static Asn1Object ToAsn1Object(this byte[] byteArray) {
            return Asn1Object.FromByteArray(byteArray);
        }
    }
}
