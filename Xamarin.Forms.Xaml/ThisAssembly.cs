/// <summary>
/// Provides access to the Git information for the current assembly.
/// </summary>
class ThisAssembly
{
    /// <summary>
    /// Every member is a const, so any assembly that reads one copies the value into itself at its
    /// own compile time. A changed value only reaches it after it is rebuilt. IsDirtyString must
    /// keep matching IsDirty.
    /// </summary>
    public class Git
    {
        /// <summary>
        /// Whether the build was dirty (<c>true</c>) or not (<c>false</c>).
        /// </summary>
        public const bool IsDirty = false;
        /// <summary>
        /// Whether the build was dirty (<c>true</c>) or not (<c>false</c>), in string value.
        /// </summary>
        public const string IsDirtyString = "false";
        /// <summary>
        /// Current git branch
        /// </summary>
        public const string Branch = "release-5.0.0-sr14";
        /// <summary>
        /// Current git commit
        /// </summary>
        public const string Commit = "076623b19";
        /// <summary>
        /// Current git commit long SHA-1.
        /// </summary>
        public const string Sha = "076623b1942c1244ecf05757f2810cd4bbec6eca";
        /// <summary>
        /// Number of commits in HEAD since baseline.
        /// </summary>
        public const string Commits = "978";
        /// <summary>
        /// The most recent tag patterned from the baseline
        /// </summary>
        public const string Tag = "release-5.0.0-sr14";
        /// <summary>
        /// The git tag used to calculate the change count from the baseline.
        /// </summary>
        public const string BaseTag = "release-5.0.0-sr14";

        /// <summary>
        /// Major, Minor and Patch as they stand in BaseTag, the tag that Commits is counted from.
        /// </summary>
        public class BaseVersion
        {
            /// <summary>
            /// Major version of base tag.
            /// </summary>
            public const string Major = "5";
            /// <summary>
            /// Minor version of base tag.
            /// </summary>
            public const string Minor = "0";
            /// <summary>
            /// Patch version of base tag.
            /// </summary>
            public const string Patch = "0";
        }

        /// <summary>
        /// Version numbers as strings. Patch is not the base tag's patch: here it is "978", the
        /// same as Git.Commits, while BaseVersion.Patch is "0". DashLabel stays empty whenever
        /// Label is empty.
        /// </summary>
        public class SemVer
        {
            /// <summary>
            /// Major version number.
            /// </summary>
            public const string Major = "5";
            /// <summary>
            /// Minor version number.
            /// </summary>
            public const string Minor = "0";
            /// <summary>
            /// Patch version number.
            /// </summary>
            public const string Patch = "978";
            /// <summary>
            /// Optional prerelease label, such as alpha or beta.
            /// </summary>
            public const string Label = "";
            /// <summary>
            /// Optional prerelease label with dash, or empty if label is empty.
            /// </summary>
            public const string DashLabel = "";
            /// <summary>
            /// Source of version information, either from File or GitTag.
            /// </summary>
            public const string Source = "File";
        }
    }
}
