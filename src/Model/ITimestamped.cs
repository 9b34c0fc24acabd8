/*
 * Gives objects settable start and last-update times, both stored as DateTime values.
 */
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using System;

namespace NationalInstruments.Skyline.TestMonitor.Model
{
    public interface ITimestamped
    {
        DateTime StartedAt { get; set; }
        DateTime UpdatedAt { get; set; }
    }
}
