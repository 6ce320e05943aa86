/*
 * Exception carrying the process exit code a failed command should return.
 */
namespace Lacuna.RestPki.Tool {

    public class CommandException : System.Exception {

        public ExitCodes ExitCode { get; }

        public CommandException(ExitCodes exitCode, string message) : base(message) {
            this.ExitCode = exitCode;
        }
    }
}
