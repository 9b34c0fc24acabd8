/*
 * Converts StatusType values to and from the string in each member's EnumMember attribute, using
 * two dictionaries built once by reflection. Both public methods build the maps lazily with a
 * double-checked lock before reading them. Both fall back to Queued when a lookup misses.
 */
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.TestMonitor.Extensions
{
    public static class StatusTypeExtensions
    {
        /// <summary>
        /// Volatile so that a thread reading true outside the lock also sees the maps that were
        /// written before the flag was set.
        /// </summary>
        private static volatile bool _isInitialized = false;
        private static readonly object _lock = new object();

        private static Dictionary<StatusType, string> _statusTypeMap = null;
        private static Dictionary<string, StatusType> _statusTypeReverseMap = null;

        private static void Initialize()
        {
            Type t = typeof(StatusType);
            _statusTypeMap = new Dictionary<StatusType, string>();
            _statusTypeReverseMap = new Dictionary<string, StatusType>();

            foreach (StatusType status in Enum.GetValues(typeof(StatusType)))
            {
                string statusName = Enum.GetName(t, status);
                // Indexing [0] throws if a member has no EnumMember attribute. If two members
                // share a Value, the reverse map keeps the last one iterated.
                EnumMemberAttribute enumMemberAttribute = (EnumMemberAttribute)t.GetField(statusName).GetCustomAttributes(typeof(EnumMemberAttribute), true)[0];
                _statusTypeMap[status] = enumMemberAttribute.Value;
                _statusTypeReverseMap[enumMemberAttribute.Value] = status;
            }
            // Set only after both maps are filled, so a caller passing the unlocked check never
            // reads a half-built map.
            _isInitialized = true;
        }
        
        public static string ToStringKeyStatusType(this StatusType statusType)
        {
            if (!_isInitialized)
            {
                lock (_lock)
                {
                    if (!_isInitialized)
                    {
                        Initialize();
                    }
                }
            }

            // A value with no entry, such as an integer cast to StatusType outside the enum, gets
            // Queued's string instead.
            if (!_statusTypeMap.TryGetValue(statusType, out string stringKeyStatusType))
            {
                return _statusTypeMap[StatusType.Queued];
            }

            return stringKeyStatusType;
        }

        public static StatusType FromStringKeyStatusType(this string stringKeyStatusType)
        {
            if (!_isInitialized)
            {
                lock (_lock)
                {
                    if (!_isInitialized)
                    {
                        Initialize();
                    }
                }
            }

            // Strings with no exact match fall back to Queued, and a null string throws from
            // TryGetValue.
            if (!_statusTypeReverseMap.TryGetValue(stringKeyStatusType, out StatusType statusType))
            {
                return StatusType.Queued;
            }

            return statusType;
        }
    }
}
