// Stand-in for the framework's configuration messages: a service's configuration as named sections
// of key/value strings, and the lookups a service makes in them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class SectionKeyValues
    {
        public string Name { get; set; }

        public Dictionary<string, string> KeyValues { get; set; }
    }

    public static class ConfigurationManagerService
    {
        /// <summary>
        /// The key/values of the named section; null when there is no such section.
        /// </summary>
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string sectionName)
        {
            return sections?.FirstOrDefault(s => s.Name == sectionName)?.KeyValues;
        }

        /// <summary>
        /// The value of the key converted to T; the default when the key is absent.
        /// </summary>
        public static T GetValue<T>(Dictionary<string, string> section, string key, T defaultValue)
        {
            if (section == null || !section.TryGetValue(key, out var value))
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
