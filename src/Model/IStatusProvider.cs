/*
 * Exposes a read-only Status for objects that carry a test status.
 */
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.TestMonitor.Model
{
    public interface IStatusProvider
    {
        Status Status { get; }
    }
}
