/*
 * Converts per-status counts between enum keys and their EnumMember strings. Each direction first
 * seeds every status with zero and then copies the given counts over it. Statuses missing from the
 * input therefore still appear with a count of 0.
 */
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TestMonitor.Extensions
{
    public static class StatusTypeSummaryExtensions
    {
        public static Dictionary<string, int> ToStringKeyStatusTypeSummary(this Dictionary<StatusType, int> statusTypeSummary)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
           
            foreach (StatusType status in Enum.GetValues(typeof(StatusType)))
            {
                result[status.ToStringKeyStatusType()] = 0;
            }

            // A null summary throws here, after the zero entries are built.
            foreach (KeyValuePair<StatusType, int> kvp in statusTypeSummary)
            {
                result[kvp.Key.ToStringKeyStatusType()] = kvp.Value;
            }

            return result;
        }

        public static Dictionary<StatusType, int> FromStringKeyStatusTypeSummary(this Dictionary<string, int> httpStatusTypeSummary)
        {
            Dictionary<StatusType, int> result = new Dictionary<StatusType, int>();

            foreach (StatusType status in Enum.GetValues(typeof(StatusType)))
            {
                result[status] = 0;
            }

            foreach (KeyValuePair<string, int> kvp in httpStatusTypeSummary)
            {
                // Unrecognised keys convert to Queued, so their count overwrites Queued's. When
                // several keys resolve to one status, the last one enumerated wins.
                result[kvp.Key.FromStringKeyStatusType()] = kvp.Value;
            }

            return result;
        }
    }
}
