/*
 * Wraps a BouncyCastle GeneralName, keeping its tag as a choice and its inner ASN.1 value. That
 * value is turned into a .NET object on each read of Value. GeneralNames builds these from a
 * decoded name list, and Matches compares two of them by choice and encoded bytes.
 */
using Org.BouncyCastle.Asn1;
using System;
using System.Linq;

namespace Lacuna.RestPki.Tool.Pki {

    internal class GeneralName {

        Asn1Encodable name;

        public enum Choices {
            OtherName = 0,
            Rfc822Name = 1,
            DnsName = 2,
            X400Address = 3,
            DirectoryName = 4,
            EdiPartyName = 5,
            Uri = 6,
            IPAddress = 7,
            RegisteredId = 8
        }

        public Choices Choice { get; private set; }

        /// <summary>
        /// Decoded anew on every read. X400Address, EdiPartyName and any tag outside the enum
        /// return the DER bytes of the inner value.
        /// </summary>
        public object Value {
            get {
                switch (Choice) {
                    case Choices.OtherName:
                        return OtherName.GetInstance(this.name);
                    case Choices.Rfc822Name:
                    case Choices.DnsName:
                        return DerIA5String.GetInstance(this.name).GetString();
                    case Choices.Uri:
                        // Uri's string constructor needs an absolute URI and throws otherwise.
                        return new Uri(DerIA5String.GetInstance(this.name).GetString());
                    case Choices.DirectoryName:
                        return Name.GetInstance(this.name);
                    case Choices.IPAddress:
                        var ipBytes = Asn1OctetString.GetInstance(this.name).GetOctets();
                        if (ipBytes.Length != 4)
                            throw new Exception();
                        return $"{ipBytes[0]}.{ipBytes[1]}.{ipBytes[2]}.{ipBytes[3]}";
                    case Choices.RegisteredId:
                        return DerObjectIdentifier.GetInstance(this.name).Id;
                    default:
                        return this.name.GetDerEncoded();
                }
            }
        }

        internal static GeneralName GetInstance(Org.BouncyCastle.Asn1.X509.GeneralName bcGeneralName) {
            return new GeneralName(bcGeneralName);
        }

        GeneralName(Org.BouncyCastle.Asn1.X509.GeneralName bcGeneralName) {
            // The tag number maps straight onto Choices because the enum values follow tag numbers
            // 0 to 8.
            this.Choice = (Choices)bcGeneralName.TagNo;
            this.name = bcGeneralName.Name;
        }

        public bool Matches(GeneralName other) {

            if (other == null)
                return false;

            // Reference check only, as this class defines no equality operator.
            if (this == other)
                return true;

            if (this.Choice != other.Choice)
                return false;

            return this.name.GetDerEncoded().SequenceEqual(other.name.GetDerEncoded());
        }
    }
}
