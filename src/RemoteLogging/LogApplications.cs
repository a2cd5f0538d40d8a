using System;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Canonical values for an entry's <c>application</c>. The constants give this
    /// library's own callers compile-time spelling.
    ///
    /// <para>The accepted set lives here, so this logger does not have to wait for a
    /// deployment of the receiving service just to learn that a new application exists.
    /// The cost is that adding an application takes a release here, which is the intended
    /// arrangement: the set is small, reviewed, and changes rarely.</para>
    /// </summary>
    public static class LogApplications
    {
        /// <summary>The CSharp Pro Interface.</summary>
        public const string ProDesktopCSharp = "pro-desktop-csharp";

        /// <summary>The Next Gen / CSharp Pro Interface.</summary>
        public const string ProV2DesktopCSharp = "prov2-desktop-csharp";

        /// <summary>The Pro Website.</summary>
        public const string ProDesktopReact = "pro-desktop-react";

        /// <summary>The WebScanner Desktop Website.</summary>
        public const string WebScannerDesktopReact = "webscanner-desktop-react";

        /// <summary>The WebScanner Mobile Website.</summary>
        public const string WebScannerMobileReact = "webscanner-mobile-react";

        /// <summary>
        /// The order does not matter: Match returns the first case-insensitive hit, and the entries
        /// are distinct.
        /// </summary>
        private static readonly string[] Approved =
        {
            ProDesktopCSharp,
            ProV2DesktopCSharp,
            ProDesktopReact,
            WebScannerDesktopReact,
            WebScannerMobileReact
        };

        /// <summary>
        /// The canonical spelling of a known application, or <c>null</c> for one outside
        /// the approved set. Matching is case-insensitive and tolerant of surrounding whitespace.
        /// </summary>
        public static string Canonicalize(string name) => Match(Approved, name);

        /// <summary>True when <paramref name="name"/> is one this library knows about.</summary>
        public static bool IsApproved(string name) => Canonicalize(name) != null;

        /// <summary>
        /// The canonical member of <paramref name="candidates"/> matching
        /// <paramref name="value"/>, or <c>null</c>. Shared with
        /// <see cref="LogConnectionTypes"/> so the two cannot drift apart in how they compare.
        /// </summary>
        internal static string Match(string[] candidates, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // The returned value is the stored constant, so " PRO-Desktop-React " canonicalizes to
            // "pro-desktop-react".
            string trimmed = value.Trim();
            foreach (string known in candidates)
            {
                // Ordinal comparison ignoring case keeps the result the same under every culture.
                if (string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return known;
                }
            }
            return null;
        }
    }
}
