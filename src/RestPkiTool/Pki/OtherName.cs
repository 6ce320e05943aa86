/*
 * Parses an otherName structure, a sequence of a type OID and a tagged value. It keeps the OID
 * string, the untagged value and that value's DER encoding. The helpers return raw octets for an
 * octet string or printable string, and null for any other value.
 */
using Org.BouncyCastle.Asn1;

namespace Lacuna.RestPki.Tool.Pki {
	internal class OtherName {

		#region Properties
		public string TypeId { get; private set; }
		public byte[] ValueEncoded { get; private set; }
		internal Asn1Encodable ValueAsn1 { get; private set; }
		#endregion

		#region Properties - Utility
		internal byte[] ValueAsOctetsString {
			get { return (ValueAsn1 as Asn1OctetString)?.GetOctets(); }
		}
		#endregion

		#region Methods
		internal byte[] ValueAsPrintableString() {
			return (ValueAsn1 as DerPrintableString)?.GetOctets();
		}
		#endregion

		#region internal static
		internal static OtherName GetInstance(Asn1Encodable asn1Object) {
			return new OtherName(asn1Object);
		}
		#endregion

		#region private constructor
		/// <summary>
		/// Element 0 must be the OID and element 1 the tagged value; GetObject strips the tag
		/// before the value is stored.
		/// </summary>
		private OtherName(Asn1Encodable asn1Object) {
			var seq = Asn1Sequence.GetInstance(asn1Object);

			this.TypeId = DerObjectIdentifier.GetInstance(seq[0]).Id;
			this.ValueAsn1 = Asn1TaggedObject.GetInstance(seq[1]).GetObject();
			this.ValueEncoded = this.ValueAsn1.GetDerEncoded();
		}
		#endregion
	}
}
