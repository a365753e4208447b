using System;
using System.Linq;

namespace Data.Helpers
{
    public class VersionHelper
    {
        public static string EnsureFullVersionFormat(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return version;

            var s = version.Split('.');
            while (s.Length < 4)
            {
                Array.Resize(ref s, s.Length + 1);
                s[s.Length - 1] = "0";
            }
            return string.Join(".", s);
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
