namespace Lacuna.RestPki.Tool
{
	/// <summary>
	/// OIDs in dotted-decimal form, the same form as Oid.Value.
	/// </summary>
	internal static class Oids
	{
		/// <summary>
		/// subjectAltName extension
		/// </summary>
		public const string SubjectAlternativeName = "2.5.29.17";

		/// <summary>
		/// Dados Básicos do Certificado Pessoa Física DA ICP-Brasil
		/// </summary>
		public const string SanCertificadoPessoaFisicaDadosBasicos = "2.16.76.1.3.1";
	}
}
