/*
 * Holds two settable flags describing a web server: whether it is enabled and whether it is
 * running.
 */
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.TestMonitor.Model.Yaml
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated via reflection")]
    internal class WebServer
    {
        public bool Enabled { get; set; }

        public bool Running { get; set; }
    }
}
