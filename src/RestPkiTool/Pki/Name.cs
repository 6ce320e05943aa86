/*
 * Wraps a BouncyCastle X509Name, a distinguished name, and reads attribute values by type OID.
 * Instances come from DER bytes through Decode or from ASN.1 objects through GetInstance, since
 * the constructor is private. Each named property looks up its OID in the nested Oids class. It
 * returns null when the attribute is absent, the value when present once, or all values joined
 * with ", " when repeated. Names can be compared by X509Name equivalence or by exact DER bytes.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace Lacuna.RestPki.Tool.Pki {
	internal class Name {

		public string Country { get { return getValue(Oids.Country); } }
		public string Organization { get { return getValue(Oids.Organization); } }
		public string OrganizationUnit { get { return getValue(Oids.OrganizationalUnit); } }
		public string DNQualifier { get { return getValue(Oids.DNQualifier); } }
		public string StateName { get { return getValue(Oids.StateName); } }
		public string CommonName { get { return getValue(Oids.CommonName); } }
		public string SerialNumber { get { return getValue(Oids.SerialNumber); } }
		public string Locality { get { return getValue(Oids.Locality); } }
		public string Title { get { return getValue(Oids.Title); } }
		public string Surname { get { return getValue(Oids.Surname); } }
		public string GivenName { get { return getValue(Oids.GivenName); } }
		public string Initials { get { return getValue(Oids.Initials); } }
		public string Pseudonym { get { return getValue(Oids.Pseudonym); } }
		public string GenerationQualifier { get { return getValue(Oids.GenerationQualifier); } }
		public string EmailAddress { get { return getValue(Oids.EmailAddress); } }
		public string DomainComponent { get { return getValue(Oids.DomainComponent); } }
		public string UserId { get { return getValue(Oids.UserId); } }
		public string PostalCode { get { return getValue(Oids.PostalCode); } }
		public string StreetAddress { get { return getValue(Oids.StreetAddress); } }

		public string this[string typeOid] {
			get { return GetValue(typeOid); }
		}

		/// <summary>
		/// The DER encoding is computed on first read and cached, so later reads return the same
		/// array and a caller that changes it changes the cache.
		/// </summary>
		private byte[] _encodedValue = null;
		public byte[] EncodedValue {
			get {
				if (_encodedValue == null) _encodedValue = x509name.GetDerEncoded();
				return _encodedValue;
			}
		}

		/// <summary>
		/// Parses the DER bytes into an ASN.1 object, then into an X509Name, before wrapping it.
		/// </summary>
		public static Name Decode(byte[] x509NameDerEncoded) {
			return GetInstance(BouncyCastleExtensions.ToAsn1Object(x509NameDerEncoded));
		}

		private X509Name x509name;
		internal X509Name Asn1Object { get { return x509name; } }

		internal static Name GetInstance(Asn1Encodable asn1Object) {
			return GetInstance(X509Name.GetInstance(asn1Object));
		}

		internal static Name GetInstance(X509Name x509name) {
			return new Name(x509name);
		}

		/// <summary>
		/// Prefers the common name and falls back to the whole name as text when the CN is missing
		/// or empty.
		/// </summary>
		private LazyLoadedValue displayName;
		internal string DisplayName { get { return displayName.GetValue(getDisplayName, false); } }
		private string getDisplayName() {
			if (!string.IsNullOrEmpty(CommonName)) return CommonName;
			return ToString();
		}

		private Name(X509Name x509name) {
			this.x509name = x509name;
		}

		public string GetValue(string oid) {
			return getValue(new DerObjectIdentifier(oid));
		}

		/// <summary>
		/// Returns each occurrence as a separate entry, unlike getValue, which joins them.
		/// </summary>
		public List<string> GetValues(string oid) {
			return x509name.GetValueList(new DerObjectIdentifier(oid)).Cast<string>().ToList();
		}

		/// <summary>
		/// Distinct removes repeated types, so a name with two OU entries lists the OU OID once.
		/// </summary>
		public List<string> GetTypeOids() {
			return x509name.GetOidList().Cast<DerObjectIdentifier>().Select(oid => oid.Id).Distinct().ToList();
		}

		/// <summary>
		/// Maps each distinct type OID to its full value list, so repeated attributes are kept
		/// separate.
		/// </summary>
		public Dictionary<string, List<string>> GetAllValues() {
			return GetTypeOids().ToDictionary(t => t, t => GetValues(t));
		}

		private string getValue(string oid) {
			return getValue(new DerObjectIdentifier(oid));
		}

		/// <summary>
		/// Example: a name with OU=Sales and OU=IT gives "Sales, IT". A missing attribute gives
		/// null rather than an empty string.
		/// </summary>
		private string getValue(DerObjectIdentifier oid) {
			var values = x509name.GetValueList(oid).Cast<string>().ToList();
			if (values.Count == 0) return null;
			if (values.Count == 1) return values.First();
			return string.Join(", ", values);
		}

		/// <summary>
		/// Checks reference equality first, then BouncyCastle equivalence, which compares attribute
		/// values rather than encoded bytes, unlike IsEncodingIdentical.
		/// </summary>
		public bool IsEquivalent(Name other) {
			if (other == null) return false;
			if (this == other) return true;
			return x509name.Equivalent(other.x509name);
		}

		/// <summary>
		/// Re-encodes both names on each call instead of using EncodedValue; the result is true
		/// only if every DER byte matches.
		/// </summary>
		public bool IsEncodingIdentical(Name other) {
			if (other == null) return false;
			if (this == other) return true;
			return x509name.GetDerEncoded().SequenceEqual(other.x509name.GetDerEncoded());
		}

		public override string ToString() {
			return ToString(false);
		}

		/// <summary>
		/// reverse selects the order of the RDNs in the text; DefaultSymbols gives short labels
		/// such as CN and O.
		/// </summary>
		public string ToString(bool reverse) {
			return x509name.ToString(reverse, X509Name.DefaultSymbols);
		}

		/// <summary>
		/// OID constants for attribute types. Several, such as Description, have no property and
		/// are read through the indexer or GetValue.
		/// </summary>
		public static class Oids {
			/// <summary>
			/// Common Name
			/// </summary>
			public const string CommonName = "2.5.4.3";

			/// <summary>
			/// Surname
			/// </summary>
			public const string Surname = "2.5.4.4";

			/// <summary>
			/// Serial Number
			/// </summary>
			public const string SerialNumber = "2.5.4.5";

			/// <summary>
			/// Country Name
			/// </summary>
			public const string Country = "2.5.4.6";

			/// <summary>
			/// Locality Name
			/// </summary>
			public const string Locality = "2.5.4.7";

			/// <summary>
			/// StateOrProvinceName
			/// </summary>
			public const string StateName = "2.5.4.8";

			/// <summary>
			/// StreetAddress
			/// </summary>
			public const string StreetAddress = "2.5.4.9";

			/// <summary>
			/// Organization Name
			/// </summary>
			public const string Organization = "2.5.4.10";

			/// <summary>
			/// Organizational Unit Name
			/// </summary>
			public const string OrganizationalUnit = "2.5.4.11";

			/// <summary>
			/// Title.
			/// </summary>
			public const string Title = "2.5.4.12";

			/// <summary>
			/// id-at-description
			/// </summary>
			public const string Description = "2.5.4.13";

			/// <summary>
			/// id-at-businessCategory
			/// </summary>
			public const string BusinessCategory = "2.5.4.15";

			/// <summary>
			/// id-at-postalCode
			/// </summary>
			public const string PostalCode = "2.5.4.17";

			/// <summary>
			/// Telephone Number
			/// </summary>
			public const string TelephoneNumber = "2.5.4.20";

			/// <summary>
			/// Name
			/// </summary>
			public const string Name = "2.5.4.41";

			/// <summary>
			/// Given Name
			/// </summary>
			public const string GivenName = "2.5.4.42";

			/// <summary>
			/// Initials
			/// </summary>
			public const string Initials = "2.5.4.43";

			/// <summary>
			/// Generation Qualifier
			/// </summary>
			public const string GenerationQualifier = "2.5.4.44";

			/// <summary>
			/// DN Qualifier
			/// </summary>
			public const string DNQualifier = "2.5.4.46";

			/// <summary>
			/// House Identifier
			/// </summary>
			public const string HouseIdentifier = "2.5.4.51";

			/// <summary>
			/// Pseudonym
			/// </summary>
			public const string Pseudonym = "2.5.4.65";

			/// <summary>
			/// Email Address
			/// </summary>
			public const string EmailAddress = "1.2.840.113549.1.9.1";

			/// <summary>
			/// Unstructured Address
			/// </summary>
			public const string UnstructuredAddress = "1.2.840.113549.1.9.8";

			/// <summary>
			/// user ID
			/// </summary>
			public const string UserId = "0.9.2342.19200300.100.1.1";

			/// <summary>
			/// Domain Component
			/// </summary>
			public const string DomainComponent = "0.9.2342.19200300.100.1.25";

			/// <summary>
			/// id-pkispainNif
			/// </summary>
			public const string PkiSpainNif = "1.3.6.1.4.1.18838.1.1";

			/// <summary>
			/// Jurisdiction Locality Name
			/// </summary>
			public const string EVJurisdictionOfIncorporationLocalityName = "1.3.6.1.4.1.311.60.2.1.1";

			/// <summary>
			/// Jurisdiction State or Province Name
			/// </summary>
			public const string EVJurisdictionOfIncorporationStateOrProvinceName = "1.3.6.1.4.1.311.60.2.1.2";

			/// <summary>
			/// Jurisdiction Country Name
			/// </summary>
			public const string EVJurisdictionOfIncorporationCountryName = "1.3.6.1.4.1.311.60.2.1.3";
		}
	}
}
