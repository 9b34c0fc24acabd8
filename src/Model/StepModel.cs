using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.TestMonitor.Http;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

#pragma warning disable SA1402 // Somewhat arbitrary; class and subclasses are tightly related

namespace NationalInstruments.Skyline.TestMonitor.Model
{
    /// <summary>
    /// Stored test step document; ParentId "root" marks a top-level step, and Path and PathIds are
    /// filled in later by the data store.
    /// </summary>
    public class StepModel : ITestDataObject, ITimestamped, IStatusProvider
    {
        /// <summary>
        /// Gets or sets the test monitor ID.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.String)]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the step ID.
        /// </summary>
        public string StepId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the step type.
        /// </summary>
        public string StepType { get; set; }

        /// <summary>
        /// Gets or sets the parent ID.
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// Gets or sets the result ID.
        /// </summary>
        public string ResultId { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the list of path IDs in order starting from the root.
        /// </summary>
        public List<string> PathIds { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public Status Status { get; set; }

        /// <summary>
        /// Gets or sets the total time in seconds.
        /// </summary>
        public double TotalTimeInSeconds { get; set; }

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
        /// Gets or sets the data model.
        /// </summary>
        public string DataModel { get; set; }

        /// <summary>
        /// Gets or sets the step data.
        /// </summary>
        public StepDataModel Data { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StepModel" /> class.
        /// </summary>
        /// <param name="id">Test monitor ID.</param>
        /// <param name="stepId">Step ID.</param>
        /// <param name="name">Step name.</param>
        /// <param name="stepType">Step type.</param>
        /// <param name="parentId">Parent ID.</param>
        /// <param name="resultId">Result ID.</param>
        /// <param name="path">Path.</param>
        /// <param name="pathIds">List of path IDs in order from root.</param>
        /// <param name="status">Status.</param>
        /// <param name="totalTimeInSeconds">Total time in seconds.</param>
        /// <param name="startedAt">Started at time.</param>
        /// <param name="dataModel">Data model.</param>
        /// <param name="data">Step data.</param>
        public StepModel(
            string id,
            string stepId,
            string name,
            string stepType,
            string parentId,
            string resultId,
            string path,
            List<string> pathIds,
            Status status,
            double totalTimeInSeconds,
            DateTime startedAt,
            string dataModel,
            StepDataModel data)
        {
            // Id is set first because StepId falls back to it on the next line.
            Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            // Empty step IDs reuse the storage ID, so StepId is never null or empty.
            StepId = string.IsNullOrEmpty(stepId) ? Id : stepId;
            Name = name;
            StepType = stepType;
            // An empty or null parent becomes RootStepId, so a top-level step always has a
            // parent value to query on.
            ParentId = string.IsNullOrEmpty(parentId) ? TestMonitorService.RootStepId : parentId;
            ResultId = resultId;
            Path = path;
            // PathIds is not defaulted and may be null, unlike the result model's collections.
            PathIds = pathIds;
            Status = status;
            TotalTimeInSeconds = totalTimeInSeconds;
            // Only DateTime.MinValue counts as "not supplied" here, since this parameter cannot be
            // null.
            StartedAt = (startedAt == DateTime.MinValue) ? DateTime.UtcNow : startedAt;
            // UpdatedAt is always construction time, so an update request stamps the step as just
            // changed.
            UpdatedAt = DateTime.UtcNow;
            DataModel = dataModel;
            Data = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StepModel" /> class.
        /// </summary>
        /// <param name="stepCreateRequest">The step create request.</param>
        public StepModel(StepCreateRequest stepCreateRequest)
            : this(
                Guid.NewGuid().ToString(),
                stepCreateRequest.StepId,
                stepCreateRequest.Name,
                stepCreateRequest.StepType,
                stepCreateRequest.ParentId,
                stepCreateRequest.ResultId,
                null, // Set in data store
                null, // Set in data store
                stepCreateRequest.Status,
                stepCreateRequest.TotalTimeInSeconds,
                stepCreateRequest.StartedAt,
                stepCreateRequest.DataModel,
                new StepDataModel(stepCreateRequest.Data))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StepModel" /> class.
        /// </summary>
        /// <param name="stepUpdateRequest">The update request.</param>
        public StepModel(StepUpdateRequest stepUpdateRequest)
            : this(
                null, // Generated lazily in ctor
                stepUpdateRequest.StepId,
                stepUpdateRequest.Name,
                stepUpdateRequest.StepType,
                null,
                stepUpdateRequest.ResultId,
                null, // Path parsed on update
                null, // PathIds parsed on update
                stepUpdateRequest.Status,
                stepUpdateRequest.TotalTimeInSeconds,
                stepUpdateRequest.StartedAt,
                stepUpdateRequest.DataModel,
                new StepDataModel(stepUpdateRequest.Data))
        {
        }

        /// <summary>
        /// Converts to StepResponse to be transmitted on Messagebus.
        /// </summary>
        /// <returns>The step response.</returns>
        public StepResponse ToStepResponse()
        {
            // Data is dereferenced without a null check, so this needs Data to be set; the public
            // constructors always create it.
            return new StepResponse
            {
                StepId = StepId,
                Name = Name,
                ParentId = ParentId,
                ResultId = ResultId,
                Path = Path,
                PathIds = PathIds,
                StartedAt = StartedAt,
                Status = Status,
                StepType = StepType,
                TotalTimeInSeconds = TotalTimeInSeconds,
                UpdatedAt = UpdatedAt,
                DataModel = DataModel,
                Data = Data.ToStepData(),
            };
        }

        /// <summary>
        /// Create an HTTP response object.
        /// </summary>
        /// <param name="excludeFields">
        /// List of step fields to exclude from the output. If a required field is excluded, and
        /// error is returned.
        /// </param>
        /// <returns>The test step response object.</returns>
        public TestStepResponseObject ToTestStepResponseObject(List<Http.StepField> excludeFields)
        {
            // Unlike the message-bus conversion, Data and Status may be null here and their
            // members come through as null.
            return new TestStepResponseObject
            {
                ExcludeFields = excludeFields,
                Data = new StepDataObject
                {
                    Text = Data?.Text,
                    Parameters = Data?.Parameters,
                },
                DataModel = DataModel,
                Name = Name,
                ParentId = ParentId,
                ResultId = ResultId,
                Path = Path,
                PathIds = PathIds,
                StepId = StepId,
                StepType = StepType,
                Status = new StatusObject
                {
                    StatusType = StatusObject.ToStatusTypeEnum(Status?.StatusType),
                    StatusName = Status?.StatusName,
                },
                StartedAt = StartedAt,
                UpdatedAt = UpdatedAt,
                TotalTimeInSeconds = TotalTimeInSeconds,
            };
        }

        /// <summary>
        /// Converts MongoDB StepIdModel to a StepIdResultIdPair.
        /// </summary>
        /// <returns>Converted StepIdResultIdPair.</returns>
        public StepIdResultIdPair ToStepIdResultIdPair()
        {
            // Same pairing as StepIdModel, so full and slim step documents answer the same
            // lookups.
            return new StepIdResultIdPair
            {
                StepId = StepId,
                ResultId = ResultId,
            };
        }
    }
}
