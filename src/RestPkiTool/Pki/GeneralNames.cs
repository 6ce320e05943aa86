/*
 * A list of wrapped general names, decoded from DER bytes or a BouncyCastle structure, with
 * lookups for other names, URIs and directory names. Instances come only from Decode or
 * GetInstance, since the constructor is private. Each lookup takes the first entry of the wanted
 * choice in encoded order. The Get methods throw where the Try methods return false, and entry
 * values are converted again on each access.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lacuna.RestPki.Tool.Pki {

    internal class GeneralNames : List<GeneralName> {

        GeneralNames() { }

        public static GeneralNames Decode(byte[] content) {
            // Throws if the bytes are not one DER object holding a GeneralNames sequence.
            return GetInstance(Org.BouncyCastle.Asn1.X509.GeneralNames.GetInstance(content.ToAsn1Object()));
        }

        internal static GeneralNames GetInstance(Org.BouncyCastle.Asn1.X509.GeneralNames generalNameStructure) {
            var generalNames = new GeneralNames();
            generalNames.AddRange(generalNameStructure.GetNames().Select(gn => GeneralName.GetInstance(gn)));
            return generalNames;
        }

        public OtherName FindOtherName(string typeId) {
            // The choice test runs first, so Value is cast to OtherName only for entries that hold
            // one.
            var name = Find(n => n.Choice == GeneralName.Choices.OtherName  && ((OtherName)n.Value).TypeId == typeId);
            if (name == null) {
                return null;
            }
            return (OtherName)name.Value;
        }

        public bool IsSingleUri {
            get {
                // True only when the list has exactly one entry and it is a URI; two URIs give
                // false.
                return this.Count == 1 && this.First().Choice == GeneralName.Choices.Uri;
            }
        }

        public Uri GetAsSingleUri() {
            if (!TryGetAsSingleUri(out var uri))
                throw new Exception("This instance of GeneralNames is not composed of a single URI");
            return uri;
        }

        public bool TryGetAsSingleUri(out Uri uri) {

            if (!IsSingleUri) {
                uri = null;
                return false;
            }
            uri = (Uri)this.First().Value;
            return true;
        }

        public bool ContainsUri {
            get {
                return this.Exists(n => n.Choice == GeneralName.Choices.Uri);
            }
        }

        public Uri GetUri() {
            if (!TryGetUri(out var uri))
                throw new Exception("This instance of GeneralNames does not contain a URI");
            return uri;
        }

        public bool TryGetUri(out Uri uri) {
            // Unlike TryGetAsSingleUri, other entries may be present, and the first URI wins.
            var name = Find(n => n.Choice == GeneralName.Choices.Uri);
            if (name == null) {
                uri = null;
                return false;
            }
            uri = (Uri)name.Value;
            return true;
        }

        internal bool TryGetUris(out List<Uri> uris) {
            uris = null;
            // Any failure to turn an entry into a Uri, such as a relative URI, makes the whole
            // call return false with uris null rather than a partial list.
            try {
                uris = GetUris();
                return true;
            } catch {
            }
            return false;
        }

        internal List<Uri> GetUris() {
            var urisNames = FindAll(n => n.Choice == GeneralName.Choices.Uri);
            // No URI entries yield an empty list, not null.
            if (urisNames == null || urisNames.Count == 0) {
                return new List<Uri>();
            }
            return urisNames.ConvertAll(n => (Uri)n.Value);
        }

        public bool ContainsName {
            get {
                return this.Exists(n => n.Choice == GeneralName.Choices.DirectoryName);
            }
        }

        public Name GetName() {
            if (!TryGetName(out var name))
                throw new Exception("This instance of GeneralNames does not contain a Directory Name");
            return name;
        }

        public bool TryGetName(out Name name) {
            var gname = Find(n => n.Choice == GeneralName.Choices.DirectoryName);
            if (gname == null) {
                name = null;
                return false;
            }
            name = (Name)gname.Value;
            return true;
        }
    }
}
