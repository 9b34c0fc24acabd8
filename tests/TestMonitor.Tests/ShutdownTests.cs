/*
 * Starts a host process with its own TestMonitor.json in a fresh directory, waits for the data
 * model update log line and a working ping, then sends SIGTERM and expects a zero exit code and a
 * refused ping.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace TestMonitor.Tests
{
    public class ShutdownTests : IClassFixture<MongoStandIn>
    {
        private readonly MongoStandIn _mongo;

        public ShutdownTests(MongoStandIn mongo)
        {
            _mongo = mongo;
        }

        [Fact]
        public async Task SigtermStopsTheServiceAndTheHostExitsWithZero()
        {
            var directory = ServiceFixture.TempDirectory("shutdown");
            File.WriteAllText(Path.Combine(directory, "TestMonitor.json"), ServiceFixture.ConfigJson(_mongo.Port, "shutdown"));
            using var host = new HostProcess(directory);
            Assert.True(host.WaitFor("Updating Data model version to 4"), host.Output);
            using var http = new HttpClient { BaseAddress = new System.Uri(host.Process.StartInfo.Environment["SKYLINE_HTTP_URL"]) };
            Assert.True((await http.GetAsync("nitestmonitor/v1/ping")).IsSuccessStatusCode);

            // Sends SIGTERM through the kill command; the WaitForExit here only waits for kill
            // itself.
            Process.Start("kill", "-TERM " + host.Process.Id).WaitForExit();

            // Gives the host 5000 ms to shut down, showing its captured output on failure.
            Assert.True(host.Process.WaitForExit(5000), host.Output);
            Assert.Equal(0, host.Process.ExitCode);
            // With the host gone, nothing answers on that address, so the request itself fails.
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("nitestmonitor/v1/ping"));
        }
    }
}
