using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.TestMonitor.Extensions;
using NationalInstruments.Skyline.TestMonitor.Http;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

#pragma warning disable SA1402 // Somewhat arbitrary; class and subclasses are tightly related
#pragma warning disable SA1201 // Somewhat arbitrary; constructors are paralleled and should be next to each other

namespace NationalInstruments.Skyline.TestMonitor.Model
{
    /// <summary>
    /// Stored test result document; the constructors fill defaults so a stored result never has a
    /// null Id, keyword, property, file or summary collection.
    /// </summary>
    public class ResultModel : ITestDataObject, ITimestamped, IStatusProvider
    {
        /// <summary>
        /// Gets or sets the result ID.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.String)]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public Status Status { get; set; }

        /// <summary>
        /// Gets or sets the date and time the result started.
        /// </summary>
        [BsonRepresentation(BsonType.Document)]
        public DateTime StartedAt { get; set; }

        /// <summary>
        /// Gets or sets the last updated timestamp.
        /// </summary>
        [BsonRepresentation(BsonType.Document)]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Gets or sets the program name.
        /// </summary>
        public string ProgramName { get; set; }

        /// <summary>
        /// Gets or sets the system ID.
        /// </summary>
        public string SystemId { get; set; }

        /// <summary>
        /// Gets or sets the host name.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the operator name.
        /// </summary>
        public string Operator { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the product.
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the total time in seconds.
        /// </summary>
        public double TotalTimeInSeconds { get; set; }

        /// <summary>
        /// Gets or sets the keywords.
        /// </summary>
        public List<string> Keywords { get; set; }

        /// <summary>
        /// Gets or sets the user properties.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Gets or sets the list of file IDs.
        /// </summary>
        public List<string> FileIds { get; set; }

        /// <summary>
        /// Gets or sets the status type summary.
        /// </summary>
        public Dictionary<StatusType, int> StatusTypeSummary { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultModel
        /// " /> class.
        /// </summary>
        /// <param name="id">Result ID.</param>
        /// <param name="status">Status.</param>
        /// <param name="startedAt">Started at time.</param>
        /// <param name="programName">Program name.</param>
        /// <param name="systemId">System ID.</param>
        /// <param name="hostName">Host name.</param>
        /// <param name="op">Operator.</param>
        /// <param name="serialNumber">Serial number.</param>
        /// <param name="product">Product.</param>
        /// <param name="totalTimeInSeconds">Total time in seconds.</param>
        /// <param name="keywords">Keywords.</param>
        /// <param name="properties">User properties.</param>
        /// <param name="fileIds">List of file IDs.</param>
        /// <param name="statusTypeSummary">Status type summary.</param>
        public ResultModel(
            string id,
            Status status,
            DateTime? startedAt,
            string programName,
            string systemId,
            string hostName,
            string op,
            string serialNumber,
            string product,
            double totalTimeInSeconds,
            List<string> keywords,
            Dictionary<string, string> properties,
            List<string> fileIds,
            Dictionary<StatusType, int> statusTypeSummary)
        {
            // A null or empty ID gets a new GUID string, so the create-request constructor can
            // pass null and still get a unique key.
            Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            Status = status;
            // A missing start time or DateTime.MinValue both mean "not supplied" and fall back to
            // the current UTC time.
            StartedAt = (startedAt == null || startedAt == DateTime.MinValue) ? DateTime.UtcNow : startedAt.Value;
            // UpdatedAt is always set to construction time, even when rebuilding an existing
            // result.
            UpdatedAt = DateTime.UtcNow;
            ProgramName = programName;
            SystemId = systemId;
            HostName = hostName;
            Operator = op;
            SerialNumber = serialNumber;
            Product = product;
            TotalTimeInSeconds = totalTimeInSeconds;
            // Null collections become empty ones so callers and serializers can iterate without
            // null checks.
            Keywords = keywords ?? new List<string>();
            Properties = properties ?? new Dictionary<string, string>();
            FileIds = fileIds ?? new List<string>();
            // A null summary is replaced by one holding every StatusType at zero.
            StatusTypeSummary = statusTypeSummary ?? CreateEmptyStatusTypeSummary();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultModel" /> class.
        /// </summary>
        /// <param name="resultCreateRequest">The result create request.</param>
        public ResultModel(ResultCreateRequest resultCreateRequest)
            : this(
                null, // generated in the other constructor
                resultCreateRequest.Status,
                resultCreateRequest.StartedAt,
                resultCreateRequest.ProgramName,
                resultCreateRequest.SystemId,
                resultCreateRequest.HostName,
                resultCreateRequest.Operator,
                resultCreateRequest.SerialNumber,
                resultCreateRequest.Product,
                resultCreateRequest.TotalTimeInSeconds,
                resultCreateRequest.Keywords,
                resultCreateRequest.Properties,
                resultCreateRequest.FileIds,
                CreateEmptyStatusTypeSummary())
        {
        }

        /// <summary>
        /// Convert this result to a TestMonitorMessages.ResultResponse to be sent on messagebus.
        /// </summary>
        /// <returns>The result response.</returns>
        public ResultResponse ToResultResponse()
        {
            // The collections are assigned by reference, so the response shares them with this
            // model.
            return new ResultResponse
            {
                Id = Id,
                ProgramName = ProgramName,
                SystemId = SystemId,
                HostName = HostName,
                StartedAt = StartedAt,
                UpdatedAt = UpdatedAt,
                Status = Status,
                Operator = Operator,
                SerialNumber = SerialNumber,
                Product = Product,
                TotalTimeInSeconds = TotalTimeInSeconds,
                Keywords = Keywords,
                Properties = Properties,
                FileIds = FileIds,
                StatusTypeSummary = StatusTypeSummary,
            };
        }

        /// <summary>
        /// Creates the HTTP response result object.
        /// </summary>
        /// <returns>The test result response object.</returns>
        public TestResultResponseObject ToTestResultResponseObject()
        {
            // Status may be null; the null-conditional reads then pass null name and type into the
            // status object.
            var retVal = new TestResultResponseObject
            {
                Status = new StatusObject
                {
                    StatusName = Status?.StatusName,
                    StatusType = StatusObject.ToStatusTypeEnum(Status?.StatusType),
                },
                StartedAt = StartedAt,
                ProgramName = ProgramName,
                SystemId = SystemId,
                HostName = HostName,
                Operator = Operator,
                SerialNumber = SerialNumber,
                Product = Product,
                TotalTimeInSeconds = TotalTimeInSeconds,
                Keywords = Keywords,
                Properties = Properties,
                FileIds = FileIds,
                UpdatedAt = UpdatedAt,
                Id = Id,
            };
            // The summary is re-keyed by string for the HTTP shape; a null summary stays null
            // here.
            retVal.StatusTypeSummary = StatusTypeSummary?.ToStringKeyStatusTypeSummary();
            return retVal;
        }

        /// <summary>
        /// Creates an empty status type summary.
        /// </summary>
        /// <returns>The empty status type summary.</returns>
        public static Dictionary<StatusType, int> CreateEmptyStatusTypeSummary()
        {
            // Every StatusType value is seeded with 0 so counts can be incremented without
            // checking for a missing key; adding an enum member adds a key automatically.
            var retVal = new Dictionary<StatusType, int>();
            foreach (var type in (StatusType[])Enum.GetValues(typeof(StatusType)))
            {
                // Indexer assignment, so duplicate enum values with the same underlying number
                // collapse to one key instead of throwing.
                retVal[type] = 0;
            }

            return retVal;
        }
    }
}
