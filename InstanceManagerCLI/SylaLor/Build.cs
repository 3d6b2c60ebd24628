/*
 * Build metadata held as compile-time constants, plus a BuildDate parsed once from the Timestamp
 * text.
 */
using ModuleShared;
using System.Globalization;

namespace SylaLor
{
    public static class Build
    {
        public const string Timestamp           = "28/10/2026 16:49";
        public const string BuildHost           = "buildhost.example";
        public const string BuildSpec           = "Release";
        public const string BuildUser           = "EXAMPLEORG/buildbot";
        public const string BuildNumber         = "20261028.1";
        public const AMPReleaseStreams ReleaseStream = AMPReleaseStreams.Mainline;
        public const string Codename            = "Proteus";

        /// <summary>
        /// Parsed as day/month/year with 24-hour time under the invariant culture, so the result
        /// does not depend on the machine's locale.
        /// </summary>
        public static DateTime BuildDate { get; } = DateTime.ParseExact(
            Timestamp,@"dd/MM/yyyy HH:mm",CultureInfo.InvariantCulture);
    }
}
