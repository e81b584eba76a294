using System.Reflection;
using System.Linq;
using System;

namespace AISuperBuild.Helpers
{
    /// <summary>
    /// Version Helper
    /// </summary>
    public static class AppVersionHelper
    {
        /// <summary>
        /// Actual Version
        /// </summary>
        public static string CurrentVersion = "2.0.0";

        /// <summary>
        /// Gets the actual version for display on user interface.
        /// </summary>
        public static string GetDisplayVersionString()
        {
            // Start from the hardcoded value so every path that finds nothing usable still returns
            // a version.
            string version = CurrentVersion;

            // Get Product Version from Assembly Attributes
            // This corresponds to the <Version> or <InformationalVersion> property in .csproj.
            var infoVersionAttribute = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();

            if (infoVersionAttribute != null && !string.IsNullOrWhiteSpace(infoVersionAttribute.InformationalVersion))
            {
                string diskInfoVersion = infoVersionAttribute.InformationalVersion;

                // Source link may append "+hash", remove it
                int plusIndex = diskInfoVersion.IndexOf('+');
                // Only a '+' after the first character is cut, so "2.1.3+abc123" becomes "2.1.3"
                // while a string starting with '+' is kept whole.
                if (plusIndex > 0)
                {
                    diskInfoVersion = diskInfoVersion.Substring(0, plusIndex);
                }

                // Extract major version format "Major.Minor.Patch" (take first three parts of split)
                string shortVersionStr = string.Join(".", diskInfoVersion.Split('.').Take(3));

                if (!string.IsNullOrWhiteSpace(shortVersionStr))
                {
                    version = shortVersionStr;
                }
            }
            else
            {
                // If InformationalVersion is empty, try the standard Version Attribute
                Version attrVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // Build is -1 when only two parts are set, and Math.Max turns it into 0, so 2.1
                // displays as "2.1.0".
                if (attrVersion != null)
                {
                    // Format as "Major.Minor.Build" to avoid the ".0" revision
                    version = $"{attrVersion.Major}.{attrVersion.Minor}.{Math.Max(0, attrVersion.Build)}";
                }
                else
                {
                    // Final fallback to hardcoded CurrentVersion
                    version = CurrentVersion;
                }
            }

            return version;
        }

        /// <summary>
        /// Get the actual version for comparison (as a Version object).
        /// </summary>
        public static Version GetAppCurrentVersion()
        {
            string displayVer = GetDisplayVersionString();
            // A suffix such as "2.1.3-beta" does not parse, and the result falls back to 2.0.0.
            if (Version.TryParse(displayVer, out var ver))
            {
                return ver;
            }
            return new Version(2, 0, 0);
        }

        /// <summary>
        /// Gets the App Version
        /// </summary>
        public static string GetAppVersion()
        {
            // Unlike the display string, this keeps all four parts, revision included.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? CurrentVersion;
        }
    }
}
