/*
 * Process exit codes for command failures; success returns 0 and these start at 2.
 */
namespace Lacuna.RestPki.Tool
{
	public enum ExitCodes
	{
		BadSyntax = 2,
		MissingApiParameters = 3,
		FileNotFound = 4,
		UnacceptableFilename = 5,
		FileRejected = 6,
		CertificateNotSpecified = 7,
		CertificateNotFound = 8,
		CertificateRejected = 9,
		BadCount = 10,
		DocumentKeyRequired = 11,
	}
}
