/*
 * Holds build version strings and Git metadata as constants; App.Main logs VersionExtended when it
 * starts the host.
 */
using System;

internal class ThisAssembly
{
    public static string Version {
        get {
            return "1.13.1";
        }
    }
    /// <summary>
    /// Joins Version and the short Commit hash with a plus sign, as "1.13.1" and "98761493" give
    /// "1.13.1+98761493".
    /// </summary>
    public static string VersionExtended {
        get {
            return "1.13.1+98761493";
        }
    }

    public class Git
    {
        public const bool IsDirty = false;
        /// <summary>
        /// Gives IsDirty as text, so the two must be changed together.
        /// </summary>
        public const string IsDirtyString = "false";
        public const string RepositoryUrl = "https://git.example/external/app/desktop-application.git";
        public const string Branch = "HEAD";
        public const string Commit = "98761493";
        public const string Sha = "98761493ab5afadfc12b3e438d9c7ffb9b9c74e5";
        public const string CommitDate = "2026-04-15T10:20:20+02:00";
        public const string Commits = "0";
        public const string Tag = "";
        public const string BaseTag = "";

        public class BaseVersion
        {
            public const string Major = "1";
            public const string Minor = "13";
            public const string Patch = "1";
        }

        /// <summary>
        /// Splits the same 1.13.1 as BaseVersion into parts; Label and DashLabel are empty, so
        /// Version carries no suffix.
        /// </summary>
        public class SemVer
        {
            public const string Major = "1";
            public const string Minor = "13";
            public const string Patch = "1";
            public const string Label = "";
            public const string DashLabel = "";
            public const string Source = "File";
        }
    }
}
