/*
 * Base options class with endpoint and API key, inherited by each command's options.
 */
namespace Lacuna.RestPki.Tool.Commands
{
	public class CommonCommandOptions
	{
		public string Endpoint { get; set; }
		public string ApiKey { get; set; }
	}
}
