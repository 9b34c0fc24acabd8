/*
 * Each test drives the TestMonitor service over the fixture's in-process bus. Send publishes a
 * request synchronously and checks that the answer carries the request's correlation id. Given a
 * broadcast type, it also waits for the first broadcast of that type whose body contains a mark, a
 * fresh GUID program name or a new result id, so broadcasts caused by other tests are ignored.
 * CreateResult and Result build a running result with steps and read it back by id. Batch tests
 * mix valid items with exactly one bad item, and AssertFailedWith checks the resulting top-level
 * and inner errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.TestMonitor;
using Xunit;

namespace TestMonitor.Tests
{
    /// <summary>
    /// Result and step requests through the in-process bus: the service's answers and its broadcasts.
    /// </summary>
    [Collection("service")]
    public class BusTests
    {
        /// <summary>
        /// Name of the top-level error the service puts on an answer when some items of a batch
        /// fail while others succeed.
        /// </summary>
        private static readonly string OneOrMore = TestMonitorErrorCodes.OneOrMoreErrorsOccurred.Name;
        private readonly ServiceFixture _fixture;

        public BusTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        private static Status Status(StatusType type) => new Status { StatusType = type };

        /// <summary>
        /// Name is set equal to StepId, so the step query test can sort by Name and assert on
        /// StepId; children nest as the Children list.
        /// </summary>
        private static StepCreateRequest Step(string resultId, string stepId, StatusType status, double seconds, params StepCreateRequest[] children) =>
            new StepCreateRequest { ResultId = resultId, StepId = stepId, Name = stepId, Status = Status(status), TotalTimeInSeconds = seconds, Children = children.ToList() };

        /// <summary>
        /// Sends the request and waits for its answer and, given a type, for the first such broadcast that mentions mark.
        /// </summary>
        private (GenericMessage Answer, GenericMessage Broadcast) Send(BusMessage request, Type broadcastType = null, string mark = null)
        {
            // Completed by the first matching broadcast; TrySetResult lets later matches pass
            // without throwing.
            var broadcast = new TaskCompletionSource<GenericMessage>();
            // The listener subscribes before the request is published, so a broadcast sent while
            // the service handles the request is not missed. It is disposed when Send returns.
            using var listener = _fixture.Bus.CreateSubscriber();
            if (broadcastType != null)
            {
                listener.RegisterCallback(broadcastType, m => { if (m.Body.Contains(mark)) broadcast.TrySetResult(m); });
            }
            var answer = _fixture.Bus.PublishSynchronousMessage(request);
            Assert.NotNull(answer);
            Assert.Equal(request.CorrelationId, answer.CorrelationId);
            // Waits at most 5000 ms for the broadcast; with no broadcast type the wait is skipped.
            Assert.True(broadcastType == null || broadcast.Task.Wait(5000), "no broadcast");
            // Reading Result cannot block here, because the assertion above has already proven
            // that the task completed.
            return (answer, broadcastType == null ? null : broadcast.Task.Result);
        }

        private string CreateResult(params StepCreateRequest[] steps)
        {
            // A GUID program name keeps the result distinct from every other result in the shared
            // database.
            var request = new TestMonitorCreateTestResultsRequest { Results = new List<ResultCreateRequest> { new ResultCreateRequest { ProgramName = Guid.NewGuid().ToString(), Status = Status(StatusType.Running) } } };
            var id = Send(request).Answer.ToTestMonitorCreateTestResultsResponse().Results.Single().Id;
            // The id of the new result is written into every step before they are created, so
            // callers pass null as the result id.
            steps.ToList().ForEach(s => s.ResultId = id);
            Assert.False(Send(new TestMonitorCreateTestStepsRequest { Steps = steps.ToList() }).Answer.HasError);
            return id;
        }

        /// <summary>
        /// Take is 1 and Single fails unless the query by id finds exactly one result.
        /// </summary>
        private ResultResponse Result(string id) =>
            Send(new TestMonitorQueryResultsRequest { Query = new ResultQuery { Ids = new List<string> { id } }, Take = 1 }).Answer.ToTestMonitorQueryResultsResponse().Results.Single();

        private static void AssertFailedWith(GenericMessage answer, ErrorEntry errors, string innerError)
        {
            Assert.Equal(OneOrMore, answer.Error?.Name);
            // Exactly one inner error is expected, matching the single bad item each test sends.
            Assert.Equal(innerError, Assert.Single(errors.InnerErrors).Name);
        }

        [Fact]
        public void CreateResultsAnswersCreatedAndRejectedAndBroadcasts()
        {
            var program = Guid.NewGuid().ToString();
            // The second result has no ProgramName and is rejected with ProgramNameMissing. The
            // broadcast is filtered on program, so it must be the one for the first result.
            var (answer, broadcast) = Send(new TestMonitorCreateTestResultsRequest
            {
                Results = new List<ResultCreateRequest> { new ResultCreateRequest { ProgramName = program, Status = Status(StatusType.Passed) }, new ResultCreateRequest { Status = Status(StatusType.Passed) } }
            }, typeof(TestMonitorResultsCreatedBroadcast), program);

            var response = answer.ToTestMonitorCreateTestResultsResponse();
            AssertFailedWith(answer, response.Errors, TestMonitorErrorCodes.ProgramNameMissing.Name);
            var created = Assert.Single(response.Results);
            Assert.Equal(program, created.ProgramName);
            Assert.Null(Assert.Single(response.Failed).ProgramName);
            Assert.Equal(created.Id, broadcast.To<TestMonitorResultsCreatedBroadcast>().Results.Single().Id);
            // Querying the id confirms the created result was stored and not only echoed.
            Assert.Equal(program, Result(created.Id).ProgramName);
        }

        [Fact]
        public void UpdateResultsAnswersUpdatedWithReplaceAndStatusFromStepsAndBroadcasts()
        {
            // The one step s1 is Failed, and with DetermineStatusFromSteps the final status comes
            // from it.
            var id = CreateResult(Step(null, "s1", StatusType.Failed, 1));
            var update = new ResultUpdateRequest { Id = id, Status = Status(StatusType.Passed), Keywords = new List<string> { "b" } };
            // Keywords become ["a"] first. The later assertion that they are exactly ["b"] shows
            // that Replace dropped "a" instead of merging.
            Send(new TestMonitorUpdateTestResultsRequest { Results = new List<ResultUpdateRequest> { new ResultUpdateRequest { Id = id, Keywords = new List<string> { "a" } } } });

            // The update asks for Passed but expects Failed, taken from step s1. The second item
            // is a fresh ObjectId with no result and no steps, and it fails with NoStepsAttached.
            var (answer, broadcast) = Send(new TestMonitorUpdateTestResultsRequest
            {
                Results = new List<ResultUpdateRequest> { update, new ResultUpdateRequest { Id = ObjectId.GenerateNewId().ToString() } },
                Replace = true,
                DetermineStatusFromSteps = true,
            }, typeof(TestMonitorResultsUpdatedBroadcast), id);

            var response = answer.ToTestMonitorUpdateTestResultsResponse();
            AssertFailedWith(answer, response.Errors, TestMonitorErrorCodes.NoStepsAttached.Name);
            var updated = Assert.Single(response.Results);
            Assert.Equal(StatusType.Failed, updated.Status.StatusType);
            Assert.Equal(new[] { "b" }, updated.Keywords);
            Assert.Single(response.Failed);
            Assert.Equal(id, broadcast.To<TestMonitorResultsUpdatedBroadcast>().Results.Single().Id);
        }

        [Fact]
        public void QueryResultsAnswersThePageAndTheTotalCount()
        {
            var program = Guid.NewGuid().ToString();
            // Three results with serial numbers 1 to 3 started on consecutive days. Sorted by
            // StartedAt descending they come back as 3, 2, 1, so Skip 1 and Take 1 yield serial
            // "2". TotalCount still reports all 3 matches.
            var results = Enumerable.Range(1, 3).Select(i => new ResultCreateRequest { ProgramName = program, SerialNumber = i.ToString(), Status = Status(StatusType.Passed), StartedAt = new DateTime(2020, 1, i, 0, 0, 0, DateTimeKind.Utc) });
            Send(new TestMonitorCreateTestResultsRequest { Results = results.ToList() });

            var response = Send(new TestMonitorQueryResultsRequest
            {
                Query = new ResultQuery { ProgramNames = new List<string> { program }, SortBy = new List<ResultSortDefinition> { new ResultSortDefinition { Field = ResultField.StartedAt, OrderByDescending = true } } },
                Skip = 1,
                Take = 1,
            }).Answer.ToTestMonitorQueryResultsResponse();

            Assert.Equal("2", Assert.Single(response.Results).SerialNumber);
            Assert.Equal(3, response.TotalCount);
        }

        [Fact]
        public void DeleteResultsAnswersDeletedAndFailedIdsAndBroadcastsAndDeleteAllEmptiesTheDatabase()
        {
            // Two results each get a step s1. The step of other must survive, which shows
            // DeleteSteps removes only the steps of deleted results.
            var id = CreateResult(Step(null, "s1", StatusType.Passed, 1));
            var other = CreateResult(Step(null, "s1", StatusType.Passed, 1));
            var unknown = ObjectId.GenerateNewId().ToString();

            // unknown is a well-formed id that matches no result, so it must appear in Failed with
            // InvalidId.
            var (answer, broadcast) = Send(new TestMonitorDeleteResultsRequest { Ids = new List<string> { id, unknown }, DeleteSteps = true }, typeof(TestMonitorResultsDeletedBroadcast), id);

            var response = answer.ToTestMonitorDeleteResultsResponse();
            AssertFailedWith(answer, response.Errors, TestMonitorErrorCodes.InvalidId.Name);
            Assert.Equal(new[] { id }, response.Ids);
            Assert.Equal(new[] { unknown }, response.Failed);
            Assert.Equal(id, broadcast.To<TestMonitorResultsDeletedBroadcast>().Results.Single().Id);
            // The raw steps collection is read directly from the database and filtered on its
            // ResultId field.
            var steps = _fixture.Database.GetCollection<BsonDocument>("steps");
            Assert.Empty(steps.Find(new BsonDocument("ResultId", id)).ToList());
            Assert.Single(steps.Find(new BsonDocument("ResultId", other)).ToList());

            // Delete-all empties the results and steps collections of the whole shared database,
            // including data left by other tests.
            var all = Send(new TestMonitorDeleteAllResultsRoutedMessage()).Answer;
            Assert.False(all.HasError);
            Assert.Empty(_fixture.Database.GetCollection<BsonDocument>("results").Find(FilterDefinition<BsonDocument>.Empty).ToList());
            Assert.Empty(steps.Find(FilterDefinition<BsonDocument>.Empty).ToList());
        }

        [Fact]
        public void CreateStepsAnswersCreatedAndFailedStepsAndUpdatesTheResultTime()
        {
            // A result with no steps, so its total time comes only from the steps created below.
            var id = CreateResult();

            // s1 (2 s) has child s2 (3 s), s3 takes 4 s, and s4 has an empty result id and fails
            // with InvalidResultId.
            var answer = Send(new TestMonitorCreateTestStepsRequest
            {
                Steps = new List<StepCreateRequest> { Step(id, "s1", StatusType.Passed, 2, Step(null, "s2", StatusType.Failed, 3)), Step(id, "s3", StatusType.Passed, 4), Step("", "s4", StatusType.Passed, 5) },
                UpdateResultTotalTime = true,
            }).Answer;

            var response = answer.ToTestMonitorCreateTestStepsResponse();
            AssertFailedWith(answer, response.Errors, TestMonitorErrorCodes.InvalidResultId.Name);
            // The created steps are listed parent first, so the child s2 comes right after s1 and
            // carries ParentId s1.
            Assert.Equal(new[] { "s1", "s2", "s3" }, response.Steps.Select(s => s.StepId));
            Assert.Equal("s1", response.Steps[1].ParentId);
            Assert.Equal("s4", Assert.Single(response.Failed).StepId);
            // 6 = 2 + 4 from the top-level steps s1 and s3. The child's 3 s is not added, which
            // would give 9.
            Assert.Equal(6, Result(id).TotalTimeInSeconds);
        }

        [Fact]
        public void UpdateStepsAnswersUpdatedAndFailedStepsAndUpdatesTheResultTime()
        {
            // s1 starts Running at 2 s and is the result's only step.
            var id = CreateResult(Step(null, "s1", StatusType.Running, 2));

            // s1 becomes Failed at 7 s, and a step id that does not exist fails with InvalidId.
            var answer = Send(new TestMonitorUpdateTestStepsRequest
            {
                Steps = new List<StepUpdateRequest> { new StepUpdateRequest { ResultId = id, StepId = "s1", Status = Status(StatusType.Failed), TotalTimeInSeconds = 7 }, new StepUpdateRequest { ResultId = id, StepId = "unknown" } },
                UpdateResultTotalTime = true,
            }).Answer;

            var response = answer.ToTestMonitorUpdateTestStepsResponse();
            AssertFailedWith(answer, response.Errors, TestMonitorErrorCodes.InvalidId.Name);
            var updated = Assert.Single(response.Steps);
            Assert.Equal(StatusType.Failed, updated.Status.StatusType);
            Assert.Equal("unknown", Assert.Single(response.Failed).StepId);
            // The result total follows the updated step: 7, not the original 2.
            Assert.Equal(7, Result(id).TotalTimeInSeconds);
        }

        [Fact]
        public void QueryStepsAnswersThePageAndTheTotalCount()
        {
            // Three steps whose names equal their ids. Sorted by name descending they run s3, s2,
            // s1, so Skip 1 and Take 1 give s2, and TotalCount stays 3.
            var id = CreateResult(Step(null, "s1", StatusType.Passed, 1), Step(null, "s2", StatusType.Passed, 1), Step(null, "s3", StatusType.Passed, 1));

            var response = Send(new TestMonitorQueryStepsRequest
            {
                Query = new StepQuery { ResultIds = new List<string> { id }, SortBy = new List<StepSortDefinition> { new StepSortDefinition { Field = StepField.Name, OrderByDescending = true } } },
                Skip = 1,
                Take = 1,
            }).Answer.ToTestMonitorQueryStepsResponse();

            Assert.Equal("s2", Assert.Single(response.Steps).StepId);
            Assert.Equal(3, response.TotalCount);
        }

        [Fact]
        public void DeleteStepsAnswersDeletedStepsWithChildrenAndFailedAndUpdatesTheResultTime()
        {
            // s1 (2 s) has child s2 (3 s), and s3 takes 4 s.
            var id = CreateResult(Step(null, "s1", StatusType.Passed, 2, Step(null, "s2", StatusType.Passed, 3)), Step(null, "s3", StatusType.Passed, 4));

            var answer = Send(new TestMonitorDeleteStepsRequest
            {
                Steps = new List<StepDeleteRequest> { new StepDeleteRequest { ResultId = id, StepId = "s1" }, new StepDeleteRequest { ResultId = id, StepId = "unknown" } },
                UpdateResultTotalTime = true,
            }).Answer;

            var response = answer.ToTestMonitorDeleteStepsResponse();
            AssertFailedWith(answer, response.Errors, TestMonitorErrorCodes.InvalidId.Name);
            // Deleting s1 also removes its child s2. The ids are sorted because the answer's order
            // is not asserted.
            Assert.Equal(new[] { "s1", "s2" }, response.Steps.Select(s => s.StepId).OrderBy(s => s));
            Assert.Equal("unknown", Assert.Single(response.Failed).StepId);
            // Only s3 remains, so the result total drops to its 4 s.
            Assert.Equal(4, Result(id).TotalTimeInSeconds);
        }
    }
}
