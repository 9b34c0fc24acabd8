/*
 * Drives the step endpoints through the shared fixture's Send, building on one fixed step tree per
 * test. NewResultWithTree creates a RUNNING result with a fresh program name and posts Tree for it
 * with updateResultTotalTime. That way every test starts from the same three steps under a result
 * of its own. Steps queries that result's steps sorted by stepId, Result reads the result back,
 * and Ids and Summary reduce answers to comma-joined strings so that each check is one string
 * comparison.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestMonitor.Tests
{
    /// <summary>
    /// Step requests over HTTP: create, update, list and query, delete.
    /// </summary>
    [Collection("service")]
    public class HttpStepTests
    {
        // Parent (PASSED, 5 s) with children c1 (FAILED, 2 s, started 2020) and c2 (FAILED); leaves: c1, c2.
        private const string Tree = "{{\"steps\":[{{\"stepId\":\"parent\",\"resultId\":\"{0}\",\"name\":\"Parent\",\"status\":{{\"statusType\":\"PASSED\"}}," +
            "\"totalTimeInSeconds\":5,\"children\":[{{\"stepId\":\"c1\",\"name\":\"Child\",\"status\":{{\"statusType\":\"FAILED\"}},\"totalTimeInSeconds\":2," +
            "\"startedAt\":\"2020-01-01T00:00:00Z\"}},{{\"stepId\":\"c2\",\"name\":\"Child2\",\"status\":{{\"statusType\":\"FAILED\"}}}}]}}]}}";

        private readonly ServiceFixture _fixture;

        public HttpStepTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        private Task<(HttpStatusCode Status, JObject Body)> Send(HttpMethod method, string url, string json = null) => _fixture.Send(method, url, json);

        /// <summary>
        /// Tree is a format string: its braces are doubled and {0} takes the result id. Children
        /// carry no resultId or parentId, and the expected paths and query results show that they
        /// take both from their nesting.
        /// </summary>
        private async Task<string> NewResultWithTree()
        {
            var (_, body) = await Send(HttpMethod.Post, "nitestmonitor/v1/results",
                "{\"results\":[{\"programName\":\"steps-" + Guid.NewGuid() + "\",\"status\":{\"statusType\":\"RUNNING\"}}]}");
            var resultId = (string)body["results"][0]["id"];
            var (status, _) = await Send(HttpMethod.Post, "nitestmonitor/v1/steps?updateResultTotalTime=true", string.Format(Tree, resultId));
            Assert.Equal(HttpStatusCode.Created, status);
            return resultId;
        }

        private async Task<JObject> Result(string resultId) =>
            (JObject)(await Send(HttpMethod.Post, "nitestmonitor/v1/query-results", "{\"ids\":[\"" + resultId + "\"]}")).Body["results"][0];

        /// <summary>
        /// filter is appended inside the JSON object, so it must start with a comma.
        /// </summary>
        private async Task<JArray> Steps(string resultId, string filter = "") =>
            (JArray)(await Send(HttpMethod.Post, "nitestmonitor/v1/query-steps",
                "{\"resultIds\":[\"" + resultId + "\"],\"sortBy\":[{\"field\":\"STEP_ID\"}]" + filter + "}")).Body["steps"];

        private static string Ids(JArray steps) => string.Join(",", steps.Select(s => (string)s["stepId"]));

        /// <summary>
        /// Lists only nonzero status counts in the order the service returns them; for example, the
        /// fresh tree gives "FAILED=2".
        /// </summary>
        private static string Summary(JObject result) =>
            string.Join(",", ((JObject)result["statusTypeSummary"]).Properties().Where(p => (int)p.Value != 0).Select(p => p.Name + "=" + p.Value));

        [Fact]
        public async Task CreateStepsBuildsTheTreeCountsLeavesAndAddsUnderALeaf()
        {
            var resultId = await NewResultWithTree();
            // Sorted by stepId, the order is c1, c2, parent, so steps[1] is c2. Its path joins
            // names and its pathIds join ids, both starting from root.
            var steps = await Steps(resultId);
            Assert.Equal("root.Parent.Child2", (string)steps[1]["path"]);
            Assert.Equal(new[] { "root", "parent", "c2" }, steps[1]["pathIds"].ToObject<string[]>());
            var result = await Result(resultId);
            // Only the leaves c1 and c2 are counted, and both are FAILED. The total of 5 comes
            // from parent alone, the only top-level step.
            Assert.Equal("FAILED=2", Summary(result));
            Assert.Equal(5.0, (double)result["totalTimeInSeconds"]);

            // Adding g1 under the leaf c2 turns c2 into an inner step, so c2's FAILED leaves the
            // summary and g1's RUNNING joins it.
            var (status, _) = await Send(HttpMethod.Post, "nitestmonitor/v1/steps", "{\"steps\":[{\"stepId\":\"g1\",\"parentId\":\"c2\",\"resultId\":\"" + resultId +
                "\",\"name\":\"Grand\",\"status\":{\"statusType\":\"RUNNING\"}}]}");
            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal("FAILED=1,RUNNING=1", Summary(await Result(resultId)));
            Assert.Equal("root.Parent.Child2.Grand", (string)(await Steps(resultId, ",\"stepIds\":[\"g1\"]"))[0]["path"]);
        }

        [Fact]
        public async Task CreateStepsReportsEachFailedStepWithItsInnerError()
        {
            var resultId = await NewResultWithTree();
            // Five steps are posted: one without a resultId, one under a missing parent with a
            // child, one reusing c1, one with the id root, and a valid one. Only the last is
            // created, and the partial batch answers 200.
            var (status, body) = await Send(HttpMethod.Post, "nitestmonitor/v1/steps", "{\"steps\":[" +
                "{\"name\":\"NoResult\",\"status\":{\"statusType\":\"PASSED\"}}," +
                "{\"stepId\":\"x\",\"parentId\":\"nope\",\"resultId\":\"" + resultId + "\",\"name\":\"X\",\"status\":{\"statusType\":\"PASSED\"},\"children\":[{\"stepId\":\"x1\"}]}," +
                "{\"stepId\":\"c1\",\"resultId\":\"" + resultId + "\",\"name\":\"Dup\",\"status\":{\"statusType\":\"PASSED\"}}," +
                "{\"stepId\":\"root\",\"resultId\":\"" + resultId + "\",\"name\":\"R\",\"status\":{\"statusType\":\"PASSED\"}}," +
                "{\"stepId\":\"ok\",\"resultId\":\"" + resultId + "\",\"name\":\"Ok\",\"status\":{\"statusType\":\"PASSED\"}}]}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("ok", Ids((JArray)body["steps"]));
            Assert.Equal("NoResult,X,Dup,R", string.Join(",", body["failed"].Select(f => (string)f["name"])));
            Assert.Equal("nope", (string)body["failed"][1]["parentId"]);
            // A failed step is returned as it was sent, children included.
            Assert.Equal("x1", (string)body["failed"][1]["children"].Single()["stepId"]);
            Assert.Equal("TestMonitor.OneOrMoreErrorsOccurred", (string)body["error"]["name"]);
            Assert.Equal("TestMonitor.InvalidResultId,TestMonitor.ParentIdDoesNotExist,TestMonitor.InvalidStepId,TestMonitor.InvalidStepId",
                string.Join(",", body["error"]["innerErrors"].Select(e => (string)e["name"])));
            // ok adds one PASSED leaf to the two FAILED ones.
            Assert.Equal("PASSED=1,FAILED=2", Summary(await Result(resultId)));
        }

        [Fact]
        public async Task UpdateStepsChangesFieldsMovesOneLeafCountAndTouchesAncestors()
        {
            var resultId = await NewResultWithTree();
            await Send(HttpMethod.Post, "nitestmonitor/v1/steps", "{\"steps\":[{\"stepId\":\"g1\",\"parentId\":\"c2\",\"resultId\":\"" + resultId +
                "\",\"name\":\"Grand\",\"status\":{\"statusType\":\"RUNNING\"}}]}");
            var before = await Steps(resultId);
            var resultBefore = (DateTime)(await Result(resultId))["updatedAt"];

            // g1 has every field changed, c2 only its status, and zzz does not exist.
            var (status, body) = await Send(HttpMethod.Post, "nitestmonitor/v1/update-steps", "{\"steps\":[" +
                "{\"stepId\":\"g1\",\"resultId\":\"" + resultId + "\",\"name\":\"Grand2\",\"stepType\":\"NumericLimit\",\"status\":{\"statusType\":\"PASSED\"}," +
                "\"totalTimeInSeconds\":3,\"startedAt\":\"2021-02-03T04:05:06Z\",\"data\":{\"text\":\"t\",\"parameters\":[{\"a\":\"b\"}]}}," +
                "{\"stepId\":\"c2\",\"resultId\":\"" + resultId + "\",\"status\":{\"statusType\":\"ERRORED\"}}," +
                "{\"stepId\":\"zzz\",\"resultId\":\"" + resultId + "\",\"name\":\"n\"}]}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("TestMonitor.InvalidId", (string)body["error"]["innerErrors"].Single()["name"]);
            Assert.Equal("zzz", (string)body["failed"].Single()["stepId"]);
            // c2 has a child, so its new status does not count; g1 moves RUNNING -> PASSED; their ancestor "parent" is touched.
            Assert.Equal("PASSED=1,FAILED=1", Summary(await Result(resultId)));
            Assert.True((DateTime)(await Result(resultId))["updatedAt"] > resultBefore);
            var after = await Steps(resultId);
            var g1 = after.Single(s => (string)s["stepId"] == "g1");
            // Formatting startedAt with "s" leaves out the zone, so the comparison holds whatever
            // DateTimeKind the parsed value has.
            Assert.Equal("Grand2|NumericLimit|3|2021-02-03T04:05:06|t|b", string.Join("|", g1["name"], g1["stepType"], g1["totalTimeInSeconds"],
                ((DateTime)g1["startedAt"]).ToString("s"), g1["data"]["text"], g1["data"]["parameters"][0]["a"]));
            // Under the stepId sort, the last step is parent, the common ancestor of g1 and c2.
            Assert.True((DateTime)after.Last()["updatedAt"] > (DateTime)before.Last()["updatedAt"]);
        }

        [Fact]
        public async Task GetAndQueryStepsPageAndLeaveOutExcludedFields()
        {
            var resultId = await NewResultWithTree();
            // An unfiltered list over the shared database, so totalCount has only a lower bound.
            var (status, body) = await Send(HttpMethod.Get, "nitestmonitor/v1/steps?skip=1&take=2");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(2, ((JArray)body["steps"]).Count);
            Assert.True((int)body["totalCount"] >= 3);

            (_, body) = await Send(HttpMethod.Post, "nitestmonitor/v1/query-steps?skip=1&take=1",
                "{\"resultIds\":[\"" + resultId + "\"],\"sortBy\":[{\"field\":\"STEP_ID\"}],\"excludeFields\":[\"DATA\",\"PATH_IDS\",\"STATUS\"]}");
            // Sorted c1, c2, parent, skip 1 picks c2. excludeFields removes data, pathIds and
            // status from the step, but path stays.
            Assert.Equal(3, (int)body["totalCount"]);
            var step = (JObject)body["steps"].Single();
            Assert.Equal("c2", (string)step["stepId"]);
            Assert.Null(step["data"] ?? step["pathIds"] ?? step["status"]);
            Assert.NotNull(step["path"]);
        }

        /// <summary>
        /// Each filter runs against the fresh tree only, sorted by stepId unless the case brings
        /// its own sortBy. root.*.Child* matches Child and Child2 but not Parent, while an exact
        /// path matches only parent. PASSED or RUNNING hits only parent, and every step was updated
        /// after 2021.
        /// </summary>
        [Theory]
        [InlineData(",\"names\":[\"Child\"]", "c1")]
        [InlineData(",\"parentIds\":[\"parent\"]", "c1,c2")]
        [InlineData(",\"stepIds\":[\"c2\",\"parent\"]", "c2,parent")]
        [InlineData(",\"path\":\"root.*.Child*\"", "c1,c2")]
        [InlineData(",\"path\":\"root.Parent\"", "parent")]
        [InlineData(",\"pathIds\":[\"root\",\"parent\",\"c1\"]", "c1")]
        [InlineData(",\"statuses\":[{\"statusType\":\"PASSED\"},{\"statusType\":\"RUNNING\"}]", "parent")]
        [InlineData(",\"startedAtQuery\":[{\"operation\":\"LESS_THAN\",\"comparisonValue\":\"2021-01-01T00:00:00Z\"}]", "c1")]
        [InlineData(",\"updatedAtQuery\":[{\"operation\":\"GREATER_THAN\",\"comparisonValue\":\"2021-01-01T00:00:00Z\"}]", "c1,c2,parent")]
        [InlineData(",\"sortBy\":[{\"field\":\"NAME\",\"orderByDescending\":true}]", "parent,c2,c1")]
        public async Task QueryStepsAppliesEachFilter(string filter, string expected)
        {
            var resultId = await NewResultWithTree();
            var (_, body) = await Send(HttpMethod.Post, "nitestmonitor/v1/query-steps", "{\"resultIds\":[\"" + resultId + "\"]" +
                (filter.Contains("sortBy") ? "" : ",\"sortBy\":[{\"field\":\"STEP_ID\"}]") + filter + "}");
            Assert.Equal(expected, Ids((JArray)body["steps"]));
        }

        [Fact]
        public async Task DeleteStepsCascadesRecountsLeavesAndRecomputesTotalTime()
        {
            var resultId = await NewResultWithTree();
            // g1 goes under c2 and other goes at top level with 1 s, so the total becomes 5 + 1 =
            // 6.
            await Send(HttpMethod.Post, "nitestmonitor/v1/steps?updateResultTotalTime=true", "{\"steps\":[{\"stepId\":\"g1\",\"parentId\":\"c2\",\"resultId\":\"" + resultId +
                "\",\"name\":\"Grand\",\"status\":{\"statusType\":\"RUNNING\"}},{\"stepId\":\"other\",\"resultId\":\"" + resultId +
                "\",\"name\":\"Other\",\"status\":{\"statusType\":\"DONE\"},\"totalTimeInSeconds\":1}]}");
            Assert.Equal(6.0, (double)(await Result(resultId))["totalTimeInSeconds"]);

            var (status, _) = await Send(HttpMethod.Delete, $"nitestmonitor/v1/results/{resultId}/steps/g1");
            Assert.Equal(HttpStatusCode.NoContent, status);
            // Removing g1 makes c2 a leaf again, so its FAILED counts once more, beside DONE from
            // other.
            Assert.Equal("DONE=1,FAILED=2", Summary(await Result(resultId)));
            // A second delete of the same step answers InvalidId as the body.
            var (_, error) = await Send(HttpMethod.Delete, $"nitestmonitor/v1/results/{resultId}/steps/g1");
            Assert.Equal("TestMonitor.InvalidId", (string)error["name"]);

            // Deleting parent removes its whole subtree, which the answer lists as parent, c1, c2,
            // while nope fails alone. Only other remains, so the summary is DONE=1 and the total
            // time is 1.
            var (_, body) = await Send(HttpMethod.Post, "nitestmonitor/v1/delete-steps?updateResultTotalTime=true",
                "{\"steps\":[{\"stepId\":\"parent\",\"resultId\":\"" + resultId + "\"},{\"stepId\":\"nope\",\"resultId\":\"" + resultId + "\"}]}");
            Assert.Equal("parent,c1,c2", Ids((JArray)body["steps"]));
            Assert.Equal("nope", (string)body["failed"].Single()["stepId"]);
            Assert.Equal("TestMonitor.InvalidId", (string)body["error"]["innerErrors"].Single()["name"]);
            var result = await Result(resultId);
            Assert.Equal("DONE=1", Summary(result));
            Assert.Equal(1.0, (double)result["totalTimeInSeconds"]);
            Assert.Equal("other", Ids(await Steps(resultId)));
        }
    }
}
