/*
 * Both tests in the shared service collection check startup. One reads the DataVersion collection
 * the running service migrated and pings it. The other writes a bad TestMonitor.json into a fresh
 * directory, starts a separate host, and expects the host's output to name the configuration
 * error.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace TestMonitor.Tests
{
    [Collection("service")]
    public class StartTests
    {
        private readonly ServiceFixture _fixture;

        public StartTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task StartMigratesAnEmptyDatabaseToVersion4AndServes()
        {
            var versions = _fixture.Database.GetCollection<BsonDocument>("DataVersion").Find(FilterDefinition<BsonDocument>.Empty).ToList();
            // Several version documents may exist, and the highest must be 4, so a database that
            // started empty has been migrated up to 4.
            Assert.Equal(4, versions.Max(v => v["Version"].AsInt32));

            var ping = await _fixture.Http.GetAsync("nitestmonitor/v1/ping");
            // A healthy ping must answer 204 No Content, not merely any success code.
            Assert.Equal(HttpStatusCode.NoContent, ping.StatusCode);
        }

        [Theory]
        [InlineData("{\"Other\": {}}", "ConfigurationMissing")]
        [InlineData("EMPTY_USER", "InvalidDatabaseConfiguration")]
        [InlineData("WRONG_PASSWORD", "InvalidDatabaseConfiguration")]
        [InlineData("NO_DATABASE", "InvalidDatabaseConfiguration")]
        public void StartRefusesABadConfigurationWithItsError(string config, string errorName)
        {
            var directory = ServiceFixture.TempDirectory("refusal");
            // Turns marker strings into real configs. EMPTY_USER blanks the quoted user name.
            // WRONG_PASSWORD keeps the right port but sets a bad password. NO_DATABASE points at a
            // free port where no database listens. Any other value is written as given.
            config = config switch
            {
                "EMPTY_USER" => ServiceFixture.ConfigJson(_fixture.Mongo.Port, "refused").Replace($"\"{ServiceFixture.User}\"", "\"\""),
                "WRONG_PASSWORD" => ServiceFixture.ConfigJson(_fixture.Mongo.Port, "refused", password: "wrong"),
                "NO_DATABASE" => ServiceFixture.ConfigJson(ServiceFixture.FreePort(), "refused"),
                _ => config,
            };
            File.WriteAllText(Path.Combine(directory, "TestMonitor.json"), config);

            using var host = new HostProcess(directory);
            Assert.True(host.WaitFor("Configuration failed", 60), host.Output);
            // The error name is matched with its TestMonitor. prefix, for example
            // TestMonitor.ConfigurationMissing.
            Assert.Contains("TestMonitor." + errorName, host.Output);
        }
    }
}
