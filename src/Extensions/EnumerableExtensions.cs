using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.TestMonitor.Extensions
{
    /// <summary>
    /// DropNulls filters lazily through Where, so the source is read only on enumeration, and a
    /// null source throws ArgumentNullException.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Removes all null entries from an IEnumerable.
        /// <returns>
        /// An IEnumerable such that all entries are non-null.
        /// </returns>
        /// </summary>
        public static IEnumerable<T> DropNulls<T>(this IEnumerable<T> enumerable)
            => enumerable.Where(item => item != null);
    }
}
