// Stands in for the framework's message library (the TestMonitorMessages classes), written from how the
// service uses them: the data classes and enums of results and steps, the bus requests, responses and
// broadcasts, and the GenericMessage conversions.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages
{
    /// <summary>
    /// The order matters: the step status with the highest value wins over Passed. The EnumMember values
    /// are persisted as keys of the status summary.
    /// </summary>
    public enum StatusType
    {
        [EnumMember(Value = "QUEUED")]
        Queued,
        [EnumMember(Value = "LOOPING")]
        Looping,
        [EnumMember(Value = "SKIPPED")]
        Skipped,
        [EnumMember(Value = "CUSTOM")]
        Custom,
        [EnumMember(Value = "DONE")]
        Done,
        [EnumMember(Value = "PASSED")]
        Passed,
        [EnumMember(Value = "FAILED")]
        Failed,
        [EnumMember(Value = "RUNNING")]
        Running,
        [EnumMember(Value = "WAITING")]
        Waiting,
        [EnumMember(Value = "TERMINATED")]
        Terminated,
        [EnumMember(Value = "ERRORED")]
        Errored,
        [EnumMember(Value = "TIMED_OUT")]
        TimedOut,
        [EnumMember(Value = "ENUM")]
        Enum,
    }

    public enum QueryOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        LessThan,
        GreaterThanOrEqual,
        LessThanOrEqual,
        // Aliases: the relative-time windows reach the operator switches as these.
        Since = GreaterThanOrEqual,
        Until = LessThanOrEqual,
    }

    public enum TimeUnit
    {
        Days,
        Hours,
        Minutes,
        Seconds,
    }

    public enum ResultField
    {
        Id,
        Status,
        StartedAt,
        UpdatedAt,
        ProgramName,
        SystemId,
        HostName,
        Operator,
        SerialNumber,
        Product,
        TotalTimeInSeconds,
        Keywords,
        Properties,
        FileIds,
    }

    public enum StepField
    {
        Name,
        StepType,
        Id,
        StepId,
        ParentId,
        ResultId,
        Path,
        PathIds,
        Status,
        TotalTimeInSeconds,
        StartedAt,
        UpdatedAt,
        DataModel,
        Data,
    }

    public class ErrorEntry
    {
        public string Name { get; set; }

        public string Message { get; set; }

        public List<string> Args { get; set; }

        public List<ErrorEntry> InnerErrors { get; set; }
    }

    /// <summary>
    /// Auto-mapped by the MongoDB driver: the property names are field names.
    /// </summary>
    public class Status
    {
        public StatusType StatusType { get; set; }

        public string StatusName { get; set; }
    }

    public class TimeQuery
    {
        public QueryOperator Operation { get; set; }

        public DateTime ComparisonValue { get; set; }
    }

    public class RelativeTimeQuery
    {
        public TimeUnit Unit { get; set; }

        public int Value { get; set; }
    }

    public class ResultCreateRequest
    {
        public Status Status { get; set; }

        public DateTime StartedAt { get; set; }

        public string ProgramName { get; set; }

        public string SystemId { get; set; }

        public string HostName { get; set; }

        public string Operator { get; set; }

        public string SerialNumber { get; set; }

        public string Product { get; set; }

        public double TotalTimeInSeconds { get; set; }

        public List<string> Keywords { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public List<string> FileIds { get; set; }
    }

    public class ResultUpdateRequest
    {
        public string Id { get; set; }

        public Status Status { get; set; }

        public DateTime StartedAt { get; set; }

        public string ProgramName { get; set; }

        public string SystemId { get; set; }

        public string HostName { get; set; }

        public string Operator { get; set; }

        public string SerialNumber { get; set; }

        public string Product { get; set; }

        public double TotalTimeInSeconds { get; set; }

        public List<string> Keywords { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public List<string> FileIds { get; set; }
    }

    public class ResultResponse
    {
        public string Id { get; set; }

        public Status Status { get; set; }

        public DateTime StartedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public string ProgramName { get; set; }

        public string SystemId { get; set; }

        public string HostName { get; set; }

        public string Operator { get; set; }

        public string SerialNumber { get; set; }

        public string Product { get; set; }

        public double TotalTimeInSeconds { get; set; }

        public List<string> Keywords { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public List<string> FileIds { get; set; }

        public Dictionary<StatusType, int> StatusTypeSummary { get; set; }
    }

    public class ResultSortDefinition
    {
        public ResultField Field { get; set; }

        public bool OrderByDescending { get; set; }
    }

    public class ResultQuery
    {
        public List<string> Ids { get; set; }

        public List<string> ProgramNames { get; set; }

        public List<string> SystemIds { get; set; }

        public List<string> HostNames { get; set; }

        public List<string> Operators { get; set; }

        public List<string> SerialNumbers { get; set; }

        public List<string> Products { get; set; }

        public List<string> Keywords { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public List<string> FileIds { get; set; }

        public List<Status> Statuses { get; set; }

        public List<TimeQuery> StartedAtQuery { get; set; }

        public List<TimeQuery> UpdatedAtQuery { get; set; }

        public RelativeTimeQuery StartedWithin { get; set; }

        public RelativeTimeQuery UpdatedWithin { get; set; }

        public List<ResultSortDefinition> SortBy { get; set; }
    }

    public class StepData
    {
        public string Text { get; set; }

        public List<Dictionary<string, string>> Parameters { get; set; }
    }

    public class StepCreateRequest
    {
        public string StepId { get; set; }

        public string ParentId { get; set; }

        public string ResultId { get; set; }

        public string Name { get; set; }

        public string StepType { get; set; }

        public Status Status { get; set; }

        public DateTime StartedAt { get; set; }

        public double TotalTimeInSeconds { get; set; }

        public string DataModel { get; set; }

        public StepData Data { get; set; }

        public List<StepCreateRequest> Children { get; set; }
    }

    public class StepUpdateRequest
    {
        public string StepId { get; set; }

        public string ResultId { get; set; }

        public string Name { get; set; }

        public string StepType { get; set; }

        public Status Status { get; set; }

        public DateTime StartedAt { get; set; }

        public double TotalTimeInSeconds { get; set; }

        public string DataModel { get; set; }

        public StepData Data { get; set; }
    }

    /// <summary>
    /// Equal by (StepId, ResultId): the delete queue de-duplicates with List.Contains.
    /// </summary>
    public class StepDeleteRequest
    {
        public string StepId { get; set; }

        public string ResultId { get; set; }

        public override bool Equals(object obj)
        {
            return obj is StepDeleteRequest other && StepId == other.StepId && ResultId == other.ResultId;
        }

        public override int GetHashCode() => HashCode.Combine(StepId, ResultId);
    }

    public class StepResponse
    {
        public string StepId { get; set; }

        public string ParentId { get; set; }

        public string ResultId { get; set; }

        public string Path { get; set; }

        public List<string> PathIds { get; set; }

        public string Name { get; set; }

        public string StepType { get; set; }

        public Status Status { get; set; }

        public DateTime StartedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public double TotalTimeInSeconds { get; set; }

        public string DataModel { get; set; }

        public StepData Data { get; set; }
    }

    public class StepSortDefinition
    {
        public StepField Field { get; set; }

        public bool OrderByDescending { get; set; }
    }

    public class StepQuery
    {
        public List<string> StepIds { get; set; }

        public List<string> Names { get; set; }

        public List<string> ParentIds { get; set; }

        public List<string> ResultIds { get; set; }

        public string Path { get; set; }

        public List<string> PathIds { get; set; }

        public List<Status> Statuses { get; set; }

        public List<TimeQuery> StartedAtQuery { get; set; }

        public List<TimeQuery> UpdatedAtQuery { get; set; }

        public List<StepSortDefinition> SortBy { get; set; }
    }

    public class TestMonitorCreateTestResultsRequest : RequestMessage
    {
        public List<ResultCreateRequest> Results { get; set; }
    }

    public class TestMonitorCreateTestResultsResponse : ResponseMessage
    {
        public TestMonitorCreateTestResultsResponse()
        {
        }

        public TestMonitorCreateTestResultsResponse(TestMonitorCreateTestResultsRequest request, Error error)
            : base(request, error)
        {
        }

        public TestMonitorCreateTestResultsResponse(TestMonitorCreateTestResultsRequest request, List<ResultResponse> results, List<ResultCreateRequest> failed, ErrorEntry errors)
            : base(request, null)
        {
            Results = results;
            Failed = failed;
            Errors = errors;
        }

        public List<ResultResponse> Results { get; set; }

        public List<ResultCreateRequest> Failed { get; set; }

        public ErrorEntry Errors { get; set; }
    }

    public class TestMonitorUpdateTestResultsRequest : RequestMessage
    {
        public List<ResultUpdateRequest> Results { get; set; }

        public bool Replace { get; set; }

        public bool DetermineStatusFromSteps { get; set; }
    }

    public class TestMonitorUpdateTestResultsResponse : ResponseMessage
    {
        public TestMonitorUpdateTestResultsResponse()
        {
        }

        public TestMonitorUpdateTestResultsResponse(TestMonitorUpdateTestResultsRequest request, Error error)
            : base(request, error)
        {
        }

        public TestMonitorUpdateTestResultsResponse(TestMonitorUpdateTestResultsRequest request, List<ResultResponse> results, List<ResultUpdateRequest> failed, ErrorEntry errors)
            : base(request, null)
        {
            Results = results;
            Failed = failed;
            Errors = errors;
        }

        public List<ResultResponse> Results { get; set; }

        public List<ResultUpdateRequest> Failed { get; set; }

        public ErrorEntry Errors { get; set; }
    }

    public class TestMonitorDeleteResultsRequest : RequestMessage
    {
        public List<string> Ids { get; set; }

        public bool DeleteSteps { get; set; }
    }

    public class TestMonitorDeleteResultsResponse : ResponseMessage
    {
        public TestMonitorDeleteResultsResponse()
        {
        }

        public TestMonitorDeleteResultsResponse(TestMonitorDeleteResultsRequest request, Error error)
            : base(request, error)
        {
        }

        public TestMonitorDeleteResultsResponse(TestMonitorDeleteResultsRequest request, List<string> ids, List<string> failed, ErrorEntry errors)
            : base(request, null)
        {
            Ids = ids;
            Failed = failed;
            Errors = errors;
        }

        public List<string> Ids { get; set; }

        public List<string> Failed { get; set; }

        public ErrorEntry Errors { get; set; }
    }

    public class TestMonitorDeleteAllResultsRoutedMessage : RoutedMessage
    {
    }

    public class TestMonitorQueryResultsRequest : RequestMessage
    {
        public ResultQuery Query { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }
    }

    public class TestMonitorQueryResultsResponse : ResponseMessage
    {
        public TestMonitorQueryResultsResponse()
        {
        }

        public TestMonitorQueryResultsResponse(TestMonitorQueryResultsRequest request, Error error)
            : base(request, error)
        {
        }

        public TestMonitorQueryResultsResponse(TestMonitorQueryResultsRequest request, List<ResultResponse> results, int totalCount)
            : base(request, null)
        {
            Results = results;
            TotalCount = totalCount;
        }

        public List<ResultResponse> Results { get; set; }

        public int TotalCount { get; set; }
    }

    public class TestMonitorCreateTestStepsRequest : RequestMessage
    {
        public List<StepCreateRequest> Steps { get; set; }

        public bool UpdateResultTotalTime { get; set; }
    }

    public class TestMonitorCreateTestStepsResponse : ResponseMessage
    {
        public TestMonitorCreateTestStepsResponse()
        {
        }

        public TestMonitorCreateTestStepsResponse(TestMonitorCreateTestStepsRequest request, Error error)
            : base(request, error)
        {
        }

        public TestMonitorCreateTestStepsResponse(TestMonitorCreateTestStepsRequest request, List<StepResponse> steps, List<StepCreateRequest> failed, ErrorEntry errors)
            : base(request, null)
        {
            Steps = steps;
            Failed = failed;
            Errors = errors;
        }

        public List<StepResponse> Steps { get; set; }

        public List<StepCreateRequest> Failed { get; set; }

        public ErrorEntry Errors { get; set; }
    }

    public class TestMonitorUpdateTestStepsRequest : RequestMessage
    {
        public List<StepUpdateRequest> Steps { get; set; }

        public bool UpdateResultTotalTime { get; set; }
    }

    public class TestMonitorUpdateTestStepsResponse : ResponseMessage
    {
        public TestMonitorUpdateTestStepsResponse()
        {
        }

        public TestMonitorUpdateTestStepsResponse(TestMonitorUpdateTestStepsRequest request, Error error)
            : base(request, error)
        {
        }

        public TestMonitorUpdateTestStepsResponse(TestMonitorUpdateTestStepsRequest request, List<StepResponse> steps, List<StepUpdateRequest> failed, ErrorEntry errors)
            : base(request, null)
        {
            Steps = steps;
            Failed = failed;
            Errors = errors;
        }

        public List<StepResponse> Steps { get; set; }

        public List<StepUpdateRequest> Failed { get; set; }

        public ErrorEntry Errors { get; set; }
    }

    public class TestMonitorDeleteStepsRequest : RequestMessage
    {
        public List<StepDeleteRequest> Steps { get; set; }

        public bool UpdateResultTotalTime { get; set; }
    }

    public class TestMonitorDeleteStepsResponse : ResponseMessage
    {
        public TestMonitorDeleteStepsResponse()
        {
        }

        public TestMonitorDeleteStepsResponse(TestMonitorDeleteStepsRequest request, Error error)
            : base(request, error)
        {
        }

        public TestMonitorDeleteStepsResponse(TestMonitorDeleteStepsRequest request, List<StepResponse> steps, List<StepDeleteRequest> failed, ErrorEntry errors)
            : base(request, null)
        {
            Steps = steps;
            Failed = failed;
            Errors = errors;
        }

        public List<StepResponse> Steps { get; set; }

        public List<StepDeleteRequest> Failed { get; set; }

        public ErrorEntry Errors { get; set; }
    }

    public class TestMonitorQueryStepsRequest : RequestMessage
    {
        public StepQuery Query { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }
    }

    public class TestMonitorQueryStepsResponse : ResponseMessage
    {
        public TestMonitorQueryStepsResponse()
        {
        }

        public TestMonitorQueryStepsResponse(TestMonitorQueryStepsRequest request, Error error)
            : base(request, error)
        {
        }

        public TestMonitorQueryStepsResponse(TestMonitorQueryStepsRequest request, List<StepResponse> steps, int totalCount)
            : base(request, null)
        {
            Steps = steps;
            TotalCount = totalCount;
        }

        public List<StepResponse> Steps { get; set; }

        public int TotalCount { get; set; }
    }

    public class TestMonitorSendResultEmailRoutedMessage : RoutedMessage
    {
        public string ResultId { get; set; }

        public string TemplateId { get; set; }

        public string TemplateName { get; set; }

        public string AddressGroupId { get; set; }

        public List<string> ToAddresses { get; set; }
    }

    public class TestMonitorResultsCreatedBroadcast : BroadcastMessage
    {
        public TestMonitorResultsCreatedBroadcast()
        {
        }

        public TestMonitorResultsCreatedBroadcast(List<ResultResponse> results)
        {
            Results = results;
        }

        public List<ResultResponse> Results { get; set; }
    }

    public class TestMonitorResultsUpdatedBroadcast : BroadcastMessage
    {
        public TestMonitorResultsUpdatedBroadcast()
        {
        }

        public TestMonitorResultsUpdatedBroadcast(List<ResultResponse> results)
        {
            Results = results;
        }

        public List<ResultResponse> Results { get; set; }
    }

    public class TestMonitorResultsDeletedBroadcast : BroadcastMessage
    {
        public TestMonitorResultsDeletedBroadcast()
        {
        }

        public TestMonitorResultsDeletedBroadcast(List<ResultResponse> results)
        {
            Results = results;
        }

        public List<ResultResponse> Results { get; set; }
    }

    public static class TestMonitorGenericMessageExtensions
    {
        public static TestMonitorCreateTestResultsRequest ToTestMonitorCreateTestResultsRequest(this GenericMessage message) => message.To<TestMonitorCreateTestResultsRequest>();

        public static TestMonitorUpdateTestResultsRequest ToTestMonitorUpdateTestResultsRequest(this GenericMessage message) => message.To<TestMonitorUpdateTestResultsRequest>();

        public static TestMonitorDeleteResultsRequest ToTestMonitorDeleteResultsRequest(this GenericMessage message) => message.To<TestMonitorDeleteResultsRequest>();

        public static TestMonitorDeleteAllResultsRoutedMessage ToTestMonitorDeleteAllResultsRoutedMessage(this GenericMessage message) => message.To<TestMonitorDeleteAllResultsRoutedMessage>();

        public static TestMonitorQueryResultsRequest ToTestMonitorQueryResultsRequest(this GenericMessage message) => message.To<TestMonitorQueryResultsRequest>();

        public static TestMonitorCreateTestStepsRequest ToTestMonitorCreateTestStepsRequest(this GenericMessage message) => message.To<TestMonitorCreateTestStepsRequest>();

        public static TestMonitorUpdateTestStepsRequest ToTestMonitorUpdateTestStepsRequest(this GenericMessage message) => message.To<TestMonitorUpdateTestStepsRequest>();

        public static TestMonitorDeleteStepsRequest ToTestMonitorDeleteStepsRequest(this GenericMessage message) => message.To<TestMonitorDeleteStepsRequest>();

        public static TestMonitorQueryStepsRequest ToTestMonitorQueryStepsRequest(this GenericMessage message) => message.To<TestMonitorQueryStepsRequest>();

        public static TestMonitorSendResultEmailRoutedMessage ToTestMonitorSendResultEmailRoutedMessage(this GenericMessage message) => message.To<TestMonitorSendResultEmailRoutedMessage>();

        public static TestMonitorCreateTestResultsResponse ToTestMonitorCreateTestResultsResponse(this GenericMessage message) => message.To<TestMonitorCreateTestResultsResponse>();

        public static TestMonitorUpdateTestResultsResponse ToTestMonitorUpdateTestResultsResponse(this GenericMessage message) => message.To<TestMonitorUpdateTestResultsResponse>();

        public static TestMonitorDeleteResultsResponse ToTestMonitorDeleteResultsResponse(this GenericMessage message) => message.To<TestMonitorDeleteResultsResponse>();

        public static TestMonitorQueryResultsResponse ToTestMonitorQueryResultsResponse(this GenericMessage message) => message.To<TestMonitorQueryResultsResponse>();

        public static TestMonitorCreateTestStepsResponse ToTestMonitorCreateTestStepsResponse(this GenericMessage message) => message.To<TestMonitorCreateTestStepsResponse>();

        public static TestMonitorUpdateTestStepsResponse ToTestMonitorUpdateTestStepsResponse(this GenericMessage message) => message.To<TestMonitorUpdateTestStepsResponse>();

        public static TestMonitorDeleteStepsResponse ToTestMonitorDeleteStepsResponse(this GenericMessage message) => message.To<TestMonitorDeleteStepsResponse>();

        public static TestMonitorQueryStepsResponse ToTestMonitorQueryStepsResponse(this GenericMessage message) => message.To<TestMonitorQueryStepsResponse>();
    }
}
