/*
 * Groups a state string, a URI string and a nested WebServer object that carries the enabled and
 * running flags.
 */
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.TestMonitor.Model.Yaml
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated via reflection")]
    internal class WebServerSummary
    {
        public string State { get; set; }

        public WebServer Server { get; set; }

        public string Uri { get; set; }
    }
}
