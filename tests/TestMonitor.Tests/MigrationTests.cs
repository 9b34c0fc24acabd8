using System;
using System.IO;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace TestMonitor.Tests
{
    public class MigrationTests : IClassFixture<MongoStandIn>
    {
        private readonly MongoStandIn _mongo;

        public MigrationTests(MongoStandIn mongo)
        {
            _mongo = mongo;
        }

        private (HostProcess, IMongoDatabase) Start(string database, int version, string results, string steps)
        {
            var db = _mongo.Database(database);
            db.GetCollection<BsonDocument>("DataVersion").InsertOne(new BsonDocument { { "_id", "v" }, { "Timestamp", DateTime.UtcNow.AddDays(-1) }, { "Version", version } });
            db.GetCollection<BsonDocument>("results").InsertMany(BsonArray.Create(BsonDocument.Parse("{\"a\": " + results + "}")["a"]).Select(d => d.AsBsonDocument));
            db.GetCollection<BsonDocument>("steps").InsertMany(BsonArray.Create(BsonDocument.Parse("{\"a\": " + steps + "}")["a"]).Select(d => d.AsBsonDocument));
            var directory = ServiceFixture.TempDirectory("migration");
            File.WriteAllText(Path.Combine(directory, "TestMonitor.json"), ServiceFixture.ConfigJson(_mongo.Port, database));
            return (new HostProcess(directory), db);
        }

        private static BsonDocument One(IMongoDatabase db, string collection, string id) =>
            db.GetCollection<BsonDocument>(collection).Find(new BsonDocument("_id", id)).First();

        [Fact]
        public void StartMigratesVersion0DataToVersion4AndMovesNewerDataAside()
        {
            // two results whose steps share step ids: paths must follow the parents of the same result
            var (host, db) = Start("migrate-old", 0,
                "[{_id: 'r1', Status: {StatusType: 7, StatusName: 'Running'}, Properties: {nitmPartNumber: 'PN-1', Slot: '3'}}," +
                " {_id: 'r2', Status: {StatusType: 5, StatusName: 'Passed'}, Properties: {Slot: '4'}}]",
                "[{_id: 's1', StepId: 'a', ResultId: 'r1', ParentId: 'root', Name: 'A', Status: {StatusType: 7, StatusName: 'Running'}}," +
                " {_id: 's2', StepId: 'b', ResultId: 'r1', ParentId: 'a', Name: 'B', Status: {StatusType: 5, StatusName: 'Passed'}}," +
                " {_id: 's3', StepId: 'c', ResultId: 'r1', ParentId: 'a', Name: 'C', Status: {StatusType: 6, StatusName: 'Failed'}}," +
                " {_id: 's4', StepId: 'a', ResultId: 'r2', ParentId: 'root', Name: 'X', Status: {StatusType: 5, StatusName: 'Passed'}}," +
                " {_id: 's5', StepId: 'b', ResultId: 'r2', ParentId: 'a', Name: 'Y', Status: {StatusType: 5, StatusName: 'Passed'}}]");
            var (newerHost, newerDb) = Start("migrate-newer", 5, "[{_id: 'n1'}]", "[{_id: 'n2'}]");
            using (host)
            using (newerHost)
            {
                Assert.True(host.WaitFor("Updating Data model version to 4"), host.Output);
                Assert.True(newerHost.WaitFor("Updating Data model version to 4"), newerHost.Output);
                Thread.Sleep(1000); // the last result writes of the migration are not awaited

                Assert.Equal("root.A.B", One(db, "steps", "s2")["Path"]);
                Assert.Equal(new BsonArray { "root", "a", "c" }, One(db, "steps", "s3")["PathIds"]);
                Assert.Equal("root.X.Y", One(db, "steps", "s5")["Path"]);
                Assert.Equal(new BsonArray { "root", "a" }, One(db, "steps", "s4")["PathIds"]);
                var r1 = One(db, "results", "r1");
                Assert.Equal(BsonNull.Value, r1["HostName"]);
                // leaf steps only: B passed, C failed; the running parent A is not counted
                Assert.Equal((1, 1, 0), (r1["StatusTypeSummary"]["PASSED"].AsInt32, r1["StatusTypeSummary"]["FAILED"].AsInt32, r1["StatusTypeSummary"]["RUNNING"].AsInt32));
                Assert.Equal("PN-1", r1["Product"]);
                Assert.Equal(new BsonDocument("Slot", "3"), r1["Properties"]);
                Assert.Equal(BsonNull.Value, One(db, "results", "r2")["Product"]);
                Assert.Equal(1, One(db, "results", "r2")["StatusTypeSummary"]["PASSED"]);

                var names = newerDb.ListCollectionNames().ToList();
                Assert.Single(names, n => n.StartsWith("results_backup_"));
                Assert.Single(names, n => n.StartsWith("steps_backup_"));
                Assert.Empty(newerDb.GetCollection<BsonDocument>("results").Find(FilterDefinition<BsonDocument>.Empty).ToList());
                var versions = newerDb.GetCollection<BsonDocument>("DataVersion").Find(FilterDefinition<BsonDocument>.Empty).SortByDescending(v => v["Timestamp"]).ToList();
                Assert.Equal(4, versions.First()["Version"]);
            }
        }
    }
}
