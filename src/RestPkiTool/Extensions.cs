/*
 * Small helpers for checking certificate validity, writing console output as fields and reading a
 * certificate's common name.
 */
using System.CommandLine;
using System.CommandLine.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Lacuna.RestPki.Tool {

    static class Extensions {

		public static bool IsInEffect(this X509Certificate2 cert) {
			// Both bounds are inclusive and compared against local time, which is how NotBefore
			// and NotAfter are read.
			return cert.NotBefore <= System.DateTime.Now && System.DateTime.Now <= cert.NotAfter;
		}

        public static void WriteLine(this IStandardStreamWriter streamWriter, string value) {
            streamWriter.Write(value + System.Environment.NewLine);
        }

        public static void WriteFields(this IStandardStreamWriter streamWriter, params string[] values) {
            // Semicolons inside a value become commas so each value stays one field: "a;b" and "c"
            // print as "a,b;c".
            streamWriter.WriteLine(string.Join(';', values.Select(v => v.Replace(";", ","))));
        }

        public static string GetCommonName(this X500DistinguishedName x500name) {
            return Pki.Name.Decode(x500name.RawData).CommonName;
        }
    }
}
