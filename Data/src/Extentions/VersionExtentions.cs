using System;
using Data.Helpers;

namespace Data.Extentions
{
    public static class VersionExtentions
    {
        /// <summary>
        /// Extension shorthand that delegates to VersionHelper.TransformVersion.
        /// </summary>
        public static string TransformVersion(this Version version) => VersionHelper.TransformVersion(version);
    }
}
