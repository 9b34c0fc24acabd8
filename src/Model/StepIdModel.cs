using NationalInstruments.Skyline.TestMonitor.Http;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace NationalInstruments.Skyline.TestMonitor.Model
{
    /// <summary>
    /// Slim step document holding only the keys used to pair a step with its result, read back with
    /// the projection below.
    /// </summary>
    public class StepIdModel : ITestDataObject
    {
        /// <summary>
        /// Projection string used for querying StepIdModels in MongoDB.
        /// </summary>
        [BsonIgnore]
        public static readonly string ProjectionString = @"{ _id: 1, StepId: 1, ResultId: 1 }";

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
        /// Gets or sets the result ID.
        /// </summary>
        public string ResultId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StepIdModel" /> class.
        /// </summary>
        /// <param name="id">The test monitor ID.</param>
        /// <param name="stepId">The step ID.</param>
        /// <param name="resultId">The associated result ID.</param>
        public StepIdModel(string id, string stepId, string resultId)
        {
            // A new GUID is made when no ID is given, and it must be set before StepId because
            // StepId may copy it.
            Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            // Without a caller-supplied step ID the storage ID doubles as the step ID.
            StepId = string.IsNullOrEmpty(stepId) ? Id : stepId;
            ResultId = resultId;
        }

        /// <summary>
        /// Converts MongoDB StepIdModel to a StepIdResultIdPair.
        /// </summary>
        /// <returns>Converted StepIdResultIdPair.</returns>
        public StepIdResultIdPair ToStepIdResultIdPair()
        {
            // The storage Id is dropped; only the step/result pair is returned.
            return new StepIdResultIdPair
            {
                StepId = StepId,
                ResultId = ResultId,
            };
        }
    }
}
