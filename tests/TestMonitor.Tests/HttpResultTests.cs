/*
 * Drives the result endpoints through the shared fixture's Send, which returns a status code with
 * a parsed JSON body. Each test builds its program names from a fresh Guid, so results left in the
 * shared database by other tests never match its queries; counts over the whole collection are
 * checked with >= instead. Create posts a batch and requires 201, and Result renders one result as
 * JSON with optional extra fields. The tests then check the responses, and in one case the stored
 * document, read directly through the fixture's database.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestMonitor.Tests
{
    /// <summary>
    /// Result requests over HTTP (root and ping, create, update, query and list, delete).
    /// </summary>
    [Collection("service")]
    public class HttpResultTests
    {
        private readonly ServiceFixture _fixture;

        public HttpResultTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Prefixes every path with nitestmonitor/, so tests pass short paths such as "v1/results".
        /// </summary>
        private Task<(HttpStatusCode Status, JObject Body)> Send(HttpMethod method, string path, string json = null) => _fixture.Send(method, "nitestmonitor/" + path, json);

        private Task<(HttpStatusCode Status, JObject Body)> Post(string path, string json) => Send(HttpMethod.Post, path, json);

        /// <summary>
        /// Returns the ids in posted order, and tests index into them; for example, ids[1] is the
        /// second result.
        /// </summary>
        private async Task<string[]> Create(params string[] results)
        {
            var (status, body) = await Post("v1/results", "{\"results\": [" + string.Join(",", results) + "]}");
            Assert.Equal(HttpStatusCode.Created, status);
            return body["results"].Select(r => (string)r["id"]).ToArray();
        }

        /// <summary>
        /// more is spliced in before the closing brace, so it must start with a comma. Result("x")
        /// gives {"programName": "x", "status": {"statusType": "PASSED"}}.
        /// </summary>
        private static string Result(string programName, string status = "PASSED", string more = "") =>
            $"{{\"programName\": \"{programName}\", \"status\": {{\"statusType\": \"{status}\"}}{more}}}";

        [Fact]
        public async Task RootVersionAndPingAnswer()
        {
            // The empty path is the service root, which must report a version and the v1
            // operations. "v1" must return the same v1 block, an unknown version answers 404, and
            // ping answers 204.
            var root = await Send(HttpMethod.Get, "");
            Assert.Equal(HttpStatusCode.OK, root.Status);
            Assert.False(string.IsNullOrEmpty((string)root.Body["version"]));
            Assert.True((bool)root.Body["v1"]["operations"]["createResults"]["available"]);
            Assert.True((bool)root.Body["v1"]["operations"]["getResults"]["available"]);

            var v1 = await Send(HttpMethod.Get, "v1");
            Assert.True(JToken.DeepEquals(root.Body["v1"], v1.Body));
            Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "v9")).Status);
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Get, "v1/ping")).Status);
        }

        [Fact]
        public async Task CreateResultsFillsNamesProductAndSummary()
        {
            var name = Guid.NewGuid().ToString();
            // The first result names no product, so its product must come from the nitmPartNumber
            // property, which is then gone from its properties. The second names its product, so
            // nitmPartNumber stays a property.
            var (status, body) = await Post("v1/results", "{\"results\": [" + Result(name, more: ", \"properties\": {\"nitmPartNumber\": \"PN-1\", \"Fixture.Slot\": \"1\"}") + "," +
                Result(name, more: ", \"product\": \"Given\", \"properties\": {\"nitmPartNumber\": \"PN-2\"}") + "]}");

            Assert.Equal(HttpStatusCode.Created, status);
            var results = body["results"];
            Assert.All(results, r => Assert.False(string.IsNullOrEmpty((string)r["id"])));
            Assert.Equal("Passed", (string)results[0]["status"]["statusName"]);
            Assert.Equal("PN-1", (string)results[0]["product"]);
            Assert.Equal(new JObject { ["Fixture.Slot"] = "1" }, results[0]["properties"]);
            Assert.Equal("Given", (string)results[1]["product"]);
            Assert.Equal("PN-2", (string)results[1]["properties"]["nitmPartNumber"]);
            // Every summary count is zero, yet PASSED still appears as a key.
            Assert.All(((JObject)results[0]["statusTypeSummary"]).Properties(), p => Assert.Equal(0, (int)p.Value));
            Assert.Contains("PASSED", ((JObject)results[0]["statusTypeSummary"]).Properties().Select(p => p.Name));

            // A '.' in a property key is stored as '\uff0e' and read back as '.'.
            var stored = _fixture.Database.GetCollection<BsonDocument>("results").Find(new BsonDocument("_id", (string)results[0]["id"])).Single();
            Assert.Equal("1", stored["Properties"]["Fixture\uff0eSlot"].AsString);
            // Reading the result back through query-results must restore the dot.
            var read = await Post("v1/query-results", $"{{\"ids\": [\"{results[0]["id"]}\"]}}");
            Assert.Equal(new JObject { ["Fixture.Slot"] = "1" }, read.Body["results"][0]["properties"]);
        }

        [Fact]
        public async Task CreateResultsReportsInvalidOnesAndCreatesTheOthers()
        {
            var name = Guid.NewGuid().ToString();
            // The first item has no programName and the second is CUSTOM without a statusName, so
            // only the third is created. A partial batch answers 200 instead of 201, with the
            // failed items and one aggregate error whose inner errors follow input order.
            var (status, body) = await Post("v1/results", "{\"results\": [{\"status\": {\"statusType\": \"PASSED\"}}, " +
                Result(name, "CUSTOM") + ", " + Result(name, "FAILED") + "]}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(name, (string)body["results"].Single()["programName"]);
            Assert.Equal(2, body["failed"].Count());
            Assert.Equal("TestMonitor.OneOrMoreErrorsOccurred", (string)body["error"]["name"]);
            Assert.Equal(new[] { "TestMonitor.ProgramNameMissing", "TestMonitor.StatusWithNameMissing" }, body["error"]["innerErrors"].Select(e => (string)e["name"]));

            // An empty list and a missing body both answer 204.
            Assert.Equal(HttpStatusCode.NoContent, (await Post("v1/results", "{\"results\": []}")).Status);
            Assert.Equal(HttpStatusCode.NoContent, (await Post("v1/results", null)).Status);
        }

        [Fact]
        public async Task UpdateResultsMergesThenReplaces()
        {
            var id = (await Create(Result(Guid.NewGuid().ToString(), "RUNNING", ", \"keywords\": [\"a\"], \"properties\": {\"p1\": \"1\"}, \"fileIds\": [\"f1\"]")))[0];

            // Without replace, lists are appended and properties merged: keywords become a,b,
            // fileIds become f1,f2, and properties hold both p1 and p2.
            var merged = await Post("v1/update-results", $"{{\"results\": [{{\"id\": \"{id}\", \"keywords\": [\"b\"], \"properties\": {{\"p2\": \"2\"}}, \"fileIds\": [\"f2\"]}}]}}");
            Assert.Equal(HttpStatusCode.OK, merged.Status);
            var result = merged.Body["results"].Single();
            Assert.Equal(new[] { "a", "b" }, result["keywords"].Values<string>());
            Assert.Equal(new[] { "f1", "f2" }, result["fileIds"].Values<string>());
            Assert.Equal("2", (string)result["properties"]["p2"]);
            Assert.Equal("1", (string)result["properties"]["p1"]);

            // With replace, each list and the property set become exactly what was sent. The
            // unknown id fails alone with InvalidId while the known one is still updated.
            var replaced = await Post("v1/update-results", $"{{\"replace\": true, \"results\": [{{\"id\": \"{id}\", \"keywords\": [\"c\"], \"properties\": {{\"p3\": \"3\"}}, \"fileIds\": [\"f3\"]}}, {{\"id\": \"unknown-{id}\"}}]}}");
            result = replaced.Body["results"].Single();
            Assert.Equal(new[] { "c" }, result["keywords"].Values<string>());
            Assert.Equal(new[] { "f3" }, result["fileIds"].Values<string>());
            Assert.Equal(new JObject { ["p3"] = "3" }, result["properties"]);
            Assert.Single(replaced.Body["failed"]);
            Assert.Equal("TestMonitor.InvalidId", (string)replaced.Body["error"]["innerErrors"].Single()["name"]);
        }

        [Fact]
        public async Task UpdateResultsTakesTimeAndStatusFromSteps()
        {
            var ids = await Create(Result(Guid.NewGuid().ToString(), "RUNNING"), Result(Guid.NewGuid().ToString(), "RUNNING"));
            string Step(string stepId, string parentId, string status, double time) =>
                $"{{\"resultId\": \"{ids[0]}\", \"stepId\": \"{stepId}\", \"parentId\": \"{parentId}\", \"name\": \"{stepId}\", \"status\": {{\"statusType\": \"{status}\"}}, \"totalTimeInSeconds\": {time}}}";
            // Tree: s1 (1.5 s) and s2 (2 s) sit under root, and s3 (10 s) sits under s1. Only
            // root's children count toward total time, so the total is 1.5 + 2 = 3.5, not 13.5.
            var steps = await Post("v1/steps", "{\"steps\": [" + Step("s1", "root", "PASSED", 1.5) + ", " + Step("s2", "root", "FAILED", 2) + ", " + Step("s3", "s1", "PASSED", 10) + "]}");
            Assert.Equal(HttpStatusCode.Created, steps.Status);

            // The update sends only a status, yet the answer must carry the 3.5 s from the steps.
            var done = await Post("v1/update-results", $"{{\"results\": [{{\"id\": \"{ids[0]}\", \"status\": {{\"statusType\": \"DONE\"}}}}]}}");
            Assert.Equal(3.5, (double)done.Body["results"].Single()["totalTimeInSeconds"]);

            Assert.Equal(HttpStatusCode.Created, (await Post("v1/steps", "{\"steps\": [" + Step("s4", "root", "PASSED", 1) + "]}")).Status);
            // After s4 (1 s) joins root, time is 1.5 + 2 + 1 = 4.5, and the status taken from the
            // steps is FAILED because s2 failed. The second result has no steps, so it fails with
            // NoStepsAttached and only one result is returned.
            var determined = await Post("v1/update-results", $"{{\"determineStatusFromSteps\": true, \"results\": [{{\"id\": \"{ids[0]}\"}}, {{\"id\": \"{ids[1]}\"}}]}}");
            Assert.Equal("FAILED", (string)determined.Body["results"].Single()["status"]["statusType"]);
            Assert.Equal(4.5, (double)determined.Body["results"].Single()["totalTimeInSeconds"]);
            Assert.Equal("TestMonitor.NoStepsAttached", (string)determined.Body["error"]["innerErrors"].Single()["name"]);
        }

        [Fact]
        public async Task ListAndQueryResultsPage()
        {
            var name = Guid.NewGuid().ToString();
            await Create(Result(name), Result(name), Result(name));

            // take=0 returns no items but still the full count. The database is shared, so only a
            // lower bound holds.
            var count = await Send(HttpMethod.Get, "v1/results?take=0");
            Assert.Empty(count.Body["results"]);
            Assert.True((int)count.Body["totalCount"] >= 3);
            Assert.Single((await Send(HttpMethod.Get, "v1/results?skip=1&take=1")).Body["results"]);

            // Three results match; with skip 1 and take 5, totalCount ignores paging and reports
            // 3, while two results come back.
            var page = await Post("v1/query-results?skip=1&take=5", $"{{\"programNames\": [\"{name}\"]}}");
            Assert.Equal(3, (int)page.Body["totalCount"]);
            Assert.Equal(2, page.Body["results"].Count());

            // A negative skip answers 400 with the TestMonitor.Skip error.
            var negative = await Send(HttpMethod.Get, "v1/results?skip=-1");
            Assert.Equal(HttpStatusCode.BadRequest, negative.Status);
            Assert.Equal("TestMonitor.Skip", (string)negative.Body["error"]["name"]);
        }

        /// <summary>
        /// Three results: 1 PASSED (keywords a, b; property k=v; started 2020), 2 CUSTOM "Tuned"
        /// (keyword a; started 2021), 3 CUSTOM "Other" (started now), sorted by program name
        /// unless the query sorts otherwise.
        /// </summary>
        [Theory]
        [InlineData("{\"ids\": [\"{2}\"]}", "2")]
        [InlineData("{\"keywords\": [\"a\", \"b\"]}", "1")]
        [InlineData("{\"properties\": {\"k\": \"v\"}}", "1")]
        [InlineData("{\"statuses\": [{\"statusType\": \"CUSTOM\", \"statusName\": \"Tuned\"}]}", "2")]
        [InlineData("{\"statuses\": [{\"statusType\": \"PASSED\"}, {\"statusType\": \"CUSTOM\", \"statusName\": \"Other\"}]}", "1,3")]
        [InlineData("{\"startedAtQuery\": [{\"operation\": \"EQUAL\", \"comparisonValue\": \"2021-01-01T00:00:00Z\"}]}", "2")]
        [InlineData("{\"startedAtQuery\": [{\"operation\": \"NOT_EQUAL\", \"comparisonValue\": \"2021-01-01T00:00:00Z\"}]}", "1,3")]
        [InlineData("{\"startedAtQuery\": [{\"operation\": \"GREATER_THAN\", \"comparisonValue\": \"2021-01-01T00:00:00Z\"}]}", "3")]
        [InlineData("{\"startedAtQuery\": [{\"operation\": \"GREATER_THAN_OR_EQUAL\", \"comparisonValue\": \"2021-01-01T00:00:00Z\"}]}", "2,3")]
        [InlineData("{\"startedAtQuery\": [{\"operation\": \"LESS_THAN\", \"comparisonValue\": \"2021-01-01T00:00:00Z\"}]}", "1")]
        [InlineData("{\"startedAtQuery\": [{\"operation\": \"LESS_THAN_OR_EQUAL\", \"comparisonValue\": \"2021-01-01T00:00:00Z\"}]}", "1,2")]
        [InlineData("{\"updatedAtQuery\": [{\"operation\": \"LESS_THAN\", \"comparisonValue\": \"2021-01-01T00:00:00Z\"}]}", "")]
        [InlineData("{\"startedWithin\": {\"unit\": \"DAYS\", \"value\": 1}}", "3")]
        [InlineData("{\"updatedWithin\": {\"unit\": \"DAYS\", \"value\": 1}}", "1,2,3")]
        [InlineData("{\"sortBy\": [{\"field\": \"STARTED_AT\", \"orderByDescending\": true}]}", "3,2,1")]
        public async Task QueryResultsFilters(string query, string expected)
        {
            // Result 3 gives no startedAt, and the expectations need its start to be the latest
            // and within one day. All three are updated now, so none matches an update before 2021
            // and all match updatedWithin one day.
            var name = Guid.NewGuid().ToString();
            var ids = await Create(
                Result(name + "-1", more: ", \"keywords\": [\"a\", \"b\"], \"properties\": {\"k\": \"v\"}, \"startedAt\": \"2020-01-01T00:00:00Z\""),
                $"{{\"programName\": \"{name}-2\", \"status\": {{\"statusType\": \"CUSTOM\", \"statusName\": \"Tuned\"}}, \"keywords\": [\"a\"], \"startedAt\": \"2021-01-01T00:00:00Z\"}}",
                $"{{\"programName\": \"{name}-3\", \"status\": {{\"statusType\": \"CUSTOM\", \"statusName\": \"Other\"}}}}");
            // The base query limits results to this test's three names and sorts by program name.
            // Each case's JSON is merged over it with arrays replaced, so a case's sortBy
            // overrides the default. "{2}" in a case becomes the second created id.
            var body = JObject.Parse($"{{\"programNames\": [\"{name}-1\", \"{name}-2\", \"{name}-3\"], \"sortBy\": [{{\"field\": \"PROGRAM_NAME\"}}]}}");
            body.Merge(JObject.Parse(query.Replace("{2}", ids[1])), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });

            var (status, answer) = await Post("v1/query-results", body.ToString());

            Assert.Equal(HttpStatusCode.OK, status);
            // Strips the Guid and the dash, so names read 1, 2 and 3; for example "<guid>-3"
            // becomes "3".
            Assert.Equal(expected, string.Join(",", answer["results"].Select(r => ((string)r["programName"]).Substring(name.Length + 1))));
        }

        [Fact]
        public async Task DeleteResultsWithAndWithoutSteps()
        {
            // Four results, each given one step s1 under root.
            var ids = await Create(Result(Guid.NewGuid().ToString()), Result(Guid.NewGuid().ToString()), Result(Guid.NewGuid().ToString()), Result(Guid.NewGuid().ToString()));
            await Post("v1/steps", "{\"steps\": [" + string.Join(",", ids.Select(id => $"{{\"resultId\": \"{id}\", \"stepId\": \"s1\", \"parentId\": \"root\", \"name\": \"s1\", \"status\": {{\"statusType\": \"PASSED\"}}}}")) + "]}");
            async Task<int> StepCount(string id) => (int)(await Post("v1/query-steps?take=0", $"{{\"resultIds\": [\"{id}\"]}}")).Body["totalCount"];

            // deleteSteps=false keeps the step, leaving the flag out deletes it, and the batch
            // route deletes steps too.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Delete, $"v1/results/{ids[0]}?deleteSteps=false")).Status);
            Assert.Equal(1, await StepCount(ids[0]));
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Delete, $"v1/results/{ids[1]}")).Status);
            Assert.Equal(0, await StepCount(ids[1]));
            Assert.Equal(HttpStatusCode.NoContent, (await Post("v1/delete-results", $"{{\"ids\": [\"{ids[2]}\", \"{ids[3]}\"]}}")).Status);
            Assert.Equal(0, await StepCount(ids[3]));

            // Deleting an already deleted id puts it in failed with InvalidId on the batch route;
            // the single route returns the error itself as the body.
            var again = await Post("v1/delete-results", $"{{\"ids\": [\"{ids[0]}\"]}}");
            Assert.Equal(new[] { ids[0] }, again.Body["failed"].Values<string>());
            Assert.Equal("TestMonitor.InvalidId", (string)again.Body["error"]["innerErrors"].Single()["name"]);
            Assert.Equal("TestMonitor.InvalidId", (string)(await Send(HttpMethod.Delete, $"v1/results/{ids[0]}")).Body["name"]);
        }
    }
}
