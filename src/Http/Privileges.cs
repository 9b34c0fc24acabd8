using System.Collections.Generic;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
    /// <summary>
    /// Contains information about a user's read/write privileges.
    /// </summary>
    public struct Privileges
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Privileges"/> struct.
        /// </summary>
        public Privileges(ICollection<string> privileges)
        {
            // A null collection grants no rights instead of throwing.
            if (privileges == null)
            {
                CanRead = false;
                CanWrite = false;
            }
            else
            {
                // Case-sensitive exact match on the collection's own Contains; "read" or "READ"
                // grants nothing.
                CanRead = privileges.Contains("Read");
                CanWrite = privileges.Contains("Write");
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user has read privilege.
        /// </summary>
        public bool CanRead { get; }

        /// <summary>
        /// Gets a value indicating whether the user has write privilege.
        /// </summary>
        public bool CanWrite { get; }

        /// <summary>
        /// Gets a value indicating whether this object is equal to a specified object.
        /// </summary>
        /// <param name="obj">An object.</param>
        /// <returns>A value indicating whether this object is equal to the specified object.</returns>
        public override bool Equals(object obj)
        {
            // Anything that is not a Privileges, null or a boxed value of another type included,
            // is unequal.
            if (!(obj is Privileges))
            {
                return false;
            }

            var other = (Privileges)obj;

            // Two values are equal when both flags match; where they came from does not matter.
            return CanRead == other.CanRead && CanWrite == other.CanWrite;
        }

        /// <summary>
        /// Gets a hash code for this object.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public override int GetHashCode()
        {
            // Seed-and-multiply combination of the two flags, so equal values give equal hashes,
            // in line with Equals.
            var hashCode = 318481449;
            hashCode = hashCode * -1521134295 + CanRead.GetHashCode();
            hashCode = hashCode * -1521134295 + CanWrite.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Gets a value indicating whether two specified <see cref="Privileges"/> objects
        /// are equal.
        /// </summary>
        /// <param name="privileges1">The first object to compare.</param>
        /// <param name="privileges2">The second object to compare.</param>
        /// <returns>A value indicating whether the two objects are equal.</returns>
        public static bool operator ==(Privileges privileges1, Privileges privileges2)
        {
            // Struct operators compare by value through Equals, so they never fall back to
            // reference equality.
            return privileges1.Equals(privileges2);
        }

        /// <summary>
        /// Gets a value indicating whether two specified <see cref="Privileges"/> objects are not equal.
        /// </summary>
        /// <param name="privileges1">The first object to compare.</param>
        /// <param name="privileges2">The second object to compare.</param>
        /// <returns>A value indicating whether the two objects are not equal.</returns>
        public static bool operator !=(Privileges privileges1, Privileges privileges2)
        {
            return !privileges1.Equals(privileges2);
        }
    }
}
