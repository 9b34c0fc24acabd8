// Stand-in for the framework's utilities (NationalInstruments.Skyline.SkylineUtilities): where the
// configuration lives, and the IsNullOrEmpty extensions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public static class SkylinePathConstants
    {
        /// <summary>
        /// SKYLINE_CONFIG_DIR, else "Config" under the current directory.
        /// </summary>
        public static string ConfigurationDirectory =>
            Environment.GetEnvironmentVariable("SKYLINE_CONFIG_DIR") ?? Path.Combine(Directory.GetCurrentDirectory(), "Config");
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
    }

    public static class IEnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable) => enumerable == null || !enumerable.Any();
    }
}
