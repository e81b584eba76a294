/*
 * Turns a byte count into a short text in binary units, rounded to one decimal place.
 */
using System;

namespace AISuperBuild.Helpers
{
    /// <summary>
    /// Format Helper
    /// </summary>
    public static class FormatHelper
    {
        /// <summary>
        /// Format byte size to readable string (e.g. 1536 -> 1.5 KB)
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            if (bytes == 0)
                return "0 " + sizes[0];

            long absBytes = bytes < 0 ? -bytes : bytes;
            // The order is the floor of the base-1024 logarithm: 1536 gives about 1.06, so order
            // 1, and 1536 / 1024 = 1.5 yields "1.5 KB".
            int order = Convert.ToInt32(Math.Floor(Math.Log(absBytes, 1024)));
            double formatted = Math.Round(absBytes / Math.Pow(1024, order), 1);

            string sign = bytes < 0 ? "-" : "";
            return $"{sign}{formatted} {sizes[order]}";
        }
    }
}
