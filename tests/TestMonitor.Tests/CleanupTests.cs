/*
 * Checks that a host's periodic cleanup marks stale running results and steps, and that a timeout
 * of zero turns cleanup off. Start seeds a named database with three documents in both the results
 * and steps collections, writes a config with the given timeout into a fresh directory and
 * launches a host there. The test runs a two-minute host and a zero-minute host side by side,
 * polls the first database until its stale items change, then waits until the second host is past
 * its first wake before checking both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace TestMonitor.Tests
{
    public class CleanupTests : IClassFixture<MongoStandIn>
    {
        private readonly MongoStandIn _mongo;

        public CleanupTests(MongoStandIn mongo)
        {
            _mongo = mongo;
        }

        /// <summary>
        /// Seeds results and steps, then starts a host on the database with the given timeout.
        /// "recent" was updated 10 s before the start: older than the one-minute wake interval at
        /// the first pass (about 60 s after the start), younger than the two-minute timeout.
        /// </summary>
        private (HostProcess, IMongoDatabase) Start(string database, int cleanupTimeoutMinutes)
        {
            var db = _mongo.Database(database);
            // Doc writes UpdatedAt as both a DateTime and its Ticks, each from its own read of
            // UtcNow shifted back by secondsAgo.
            BsonDocument Doc(string id, int statusType, string statusName, double secondsAgo) => new BsonDocument
            {
                { "_id", id },
                { "Status", new BsonDocument { { "StatusType", statusType }, { "StatusName", statusName } } },
                { "UpdatedAt", new BsonDocument { { "DateTime", DateTime.UtcNow.AddSeconds(-secondsAgo) }, { "Ticks", DateTime.UtcNow.AddSeconds(-secondsAgo).Ticks } } },
            };
            // Both collections get the same three ids. "old" is running and an hour stale,
            // "recent" is running and 10 s stale, and "finished" is an hour stale but not running,
            // so one set of assertions covers results and steps alike.
            foreach (var collection in new[] { "results", "steps" })
            {
                db.GetCollection<BsonDocument>(collection).InsertMany(new[]
                {
                    Doc("old", 7, "Running", 3600), Doc("recent", 7, "Running", 10), Doc("finished", 5, "Passed", 3600),
                });
            }
            var directory = ServiceFixture.TempDirectory("cleanup");
            File.WriteAllText(Path.Combine(directory, "TestMonitor.json"), ServiceFixture.ConfigJson(_mongo.Port, database, cleanupTimeoutMinutes: cleanupTimeoutMinutes));
            return (new HostProcess(directory), db);
        }

        private static string Status(IMongoDatabase db, string collection, string id)
        {
            var status = db.GetCollection<BsonDocument>(collection).Find(new BsonDocument("_id", id)).First()["Status"];
            return $"{status["StatusType"]} {status["StatusName"]}";
        }

        [Fact]
        public void CleanupMarksOnlyRunningItemsOlderThanTheTimeoutAndZeroTurnsItOff()
        {
            var (host, db) = Start("cleanup-on", 2);
            var (offHost, offDb) = Start("cleanup-off", 0);
            using (host)
            using (offHost)
            {
                var stopwatch = Stopwatch.StartNew();
                // This log line marks when the zero-timeout host is up; its elapsed time anchors
                // the later wait of one wake interval plus five seconds.
                Assert.True(offHost.WaitFor("Updating Data model version to 4", 60), offHost.Output);
                var offStarted = stopwatch.Elapsed;

                // Polls every 500 ms until both "old" documents change, failing with the host
                // output after 150 s; the first pass is due about 60 s after start.
                while (Status(db, "results", "old") == "7 Running" || Status(db, "steps", "old") == "7 Running")
                {
                    Assert.True(stopwatch.Elapsed.TotalSeconds < 150, host.Output);
                    Thread.Sleep(500);
                }
                // the host without cleanup has passed its first wake too
                Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, (offStarted - stopwatch.Elapsed).TotalSeconds + 65)));

                // Worked check: "old" at 3600 s is past the 120 s timeout and is marked. "recent"
                // is about 70 s old at the first pass and stays running. "finished" is not
                // running, and the zero-timeout database keeps "old" as seeded.
                foreach (var collection in new[] { "results", "steps" })
                {
                    Assert.Equal("11 Timed Out", Status(db, collection, "old"));
                    Assert.Equal("7 Running", Status(db, collection, "recent"));
                    Assert.Equal("5 Passed", Status(db, collection, "finished"));
                    Assert.Equal("7 Running", Status(offDb, collection, "old"));
                }
            }
        }
    }
}
