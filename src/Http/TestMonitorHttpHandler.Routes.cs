/*
 * Supplies, through the Routes override of the partial TestMonitorHttpHandler, the fixed list of
 * endpoints under nitestmonitor: a root and a version endpoint, then the v1 result and step
 * operations.
 */
namespace NationalInstruments.Skyline.TestMonitor.Http
{
    using System.Collections.Generic;
    using SkylineUtilities.WebServices;

    /// <summary>
    /// Route table of the TestMonitorHttpHandler: each HTTP method and path and the
    /// ITestMonitorWebService operation it calls.
    /// </summary>
    internal partial class TestMonitorHttpHandler
    {
        /// <summary>
        /// Each operation is named with nameof, so renaming or removing an ITestMonitorWebService
        /// member breaks the build instead of leaving a route that points at a name that no longer
        /// exists; the initializer builds the array once per handler instance.
        /// </summary>
        protected override IReadOnlyList<HttpRoute> Routes { get; } = new[]
        {
            new HttpRoute("GET", "nitestmonitor", nameof(ITestMonitorWebService.RootEndpoint)),
            new HttpRoute("GET", "nitestmonitor/v1/ping", nameof(ITestMonitorWebService.Ping)),
            new HttpRoute("GET", "nitestmonitor/v1/results", nameof(ITestMonitorWebService.GetResults)),
            new HttpRoute("POST", "nitestmonitor/v1/results", nameof(ITestMonitorWebService.CreateResults)),
            new HttpRoute("POST", "nitestmonitor/v1/update-results", nameof(ITestMonitorWebService.UpdateResults)),
            new HttpRoute("POST", "nitestmonitor/v1/query-results", nameof(ITestMonitorWebService.QueryResults)),
            new HttpRoute("DELETE", "nitestmonitor/v1/results/{resultId}", nameof(ITestMonitorWebService.DeleteResult)),
            new HttpRoute("POST", "nitestmonitor/v1/delete-results", nameof(ITestMonitorWebService.DeleteResults)),
            new HttpRoute("GET", "nitestmonitor/v1/steps", nameof(ITestMonitorWebService.GetSteps)),
            new HttpRoute("POST", "nitestmonitor/v1/steps", nameof(ITestMonitorWebService.CreateSteps)),
            new HttpRoute("POST", "nitestmonitor/v1/update-steps", nameof(ITestMonitorWebService.UpdateSteps)),
            new HttpRoute("POST", "nitestmonitor/v1/query-steps", nameof(ITestMonitorWebService.QuerySteps)),
            new HttpRoute("DELETE", "nitestmonitor/v1/results/{resultId}/steps/{stepId}", nameof(ITestMonitorWebService.DeleteStep)),
            new HttpRoute("POST", "nitestmonitor/v1/delete-steps", nameof(ITestMonitorWebService.DeleteSteps)),
            new HttpRoute("GET", "nitestmonitor/{version}", nameof(ITestMonitorWebService.RootEndpointWithVersion)),
        };
    }
}
