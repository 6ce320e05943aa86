/*
 * Exposes one shared five-minute default timeout.
 */
using System;

namespace Lacuna.RestPki.Tool
{
    internal static class ToolConstants
    {
        /// <summary>
        /// Readonly rather than const, since C# forbids TimeSpan constants.
        /// </summary>
        public static readonly TimeSpan DefaultRestPkiTimeout = TimeSpan.FromMinutes(5);
    }
}
