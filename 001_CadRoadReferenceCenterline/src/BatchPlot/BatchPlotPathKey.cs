/*
 * Builds a comparison key for file-system paths so that different spellings of the same location
 * compare equal. Normalize turns a path into a trimmed absolute form without trailing separators,
 * and AreEquivalent compares two such keys ignoring case.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.IO;

    public static class BatchPlotPathKey
    {
        public static string Normalize(string path)
        {
            // Null and whitespace-only input both end up as the empty key.
            string value = (path ?? string.Empty).Trim();
            if (value.Length == 0)
                return string.Empty;

            // Path errors fall back to the trimmed input as the key instead of throwing.
            try
            {
                // Trailing separators are removed so "C:\Plots\" and "C:\Plots" produce the same
                // key.
                return Path.GetFullPath(value)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (ArgumentException)
            {
                return value;
            }
            catch (NotSupportedException)
            {
                return value;
            }
            catch (PathTooLongException)
            {
                return value;
            }
            catch (System.Security.SecurityException)
            {
                return value;
            }
        }

        public static bool AreEquivalent(string first, string second)
        {
            // Ordinal ignore-case comparison, so "c:\plots" and "C:\Plots\" are equivalent.
            return string.Equals(
                Normalize(first),
                Normalize(second),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
