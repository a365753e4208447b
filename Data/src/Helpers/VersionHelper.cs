/*
 * Normalizes version strings for parsing and shortens versions for display.
 */
using System;
using System.Linq;

namespace Data.Helpers
{
    public class VersionHelper
    {
        public static string EnsureFullVersionFormat(string version)
        {
            // Null, empty or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(version))
                return version;

            var segments = version.Split('.');
            while (segments.Length < 4)
            {
                Array.Resize(ref segments, segments.Length + 1);
                segments[segments.Length - 1] = "0";
            }
            return string.Join(".", segments);
        }

        public static string TransformVersion(Version version)
        {
            var versionString = version.ToString();
            var segments = versionString.Split('.');

            if (segments.Length >= 2 &&
                segments[segments.Length - 1] == "0" &&
                segments[segments.Length - 2] == "0")
            {
                return string.Join(".", segments.Take(segments.Length - 2));
            }

            return versionString;
        }
    }
}
