/*
 * Exposes this build's version strings and source-control details as static properties and string
 * constants, nested by topic; Program logs VersionExtended at startup.
 */
using System;

class ThisAssembly
{
    public static string Version { get; } = "1.13.1";

    /// <summary>
    /// Version followed by a plus sign and the short Commit value.
    /// </summary>
    public static string VersionExtended { get; } = "1.13.1+98761493";
    public class Git
    {
        public const bool IsDirty = false;
        /// <summary>
        /// The IsDirty flag as text, for use where a string is needed.
        /// </summary>
        public const string IsDirtyString = @"false";
        public const string RepositoryUrl = @"https://code.example/external/product/application.git";
        public const string Branch = @"HEAD";
        public const string Commit = @"98761493";
        public const string Sha = @"98761493ab5afadfc12b3e438d9c7ffb9b9c74e5";
        public const string CommitDate = @"2026-04-15T10:20:20+02:00";
        public const string Commits = @"0";
        public const string Tag = @"";
        public const string BaseTag = @"";
        /// <summary>
        /// BaseVersion and SemVer keep their numbers as strings, so they must be parsed before
        /// comparing; as text, "13" sorts before "9".
        /// </summary>
        public class BaseVersion
        {
            public const string Major = @"1";
            public const string Minor = @"13";
            public const string Patch = @"1";
        }
        public class SemVer
        {
            public const string Major = @"1";
            public const string Minor = @"13";
            public const string Patch = @"1";
            public const string Label = @"";
            public const string DashLabel = @"";
            public const string Source = @"File";
        }
    }
}
