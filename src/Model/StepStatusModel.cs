using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using MongoDB.Bson.Serialization.Attributes;

namespace NationalInstruments.Skyline.TestMonitor.Model
{
    /// <summary>
    /// Step key document plus status, for status queries that need no step data.
    /// </summary>
    public class StepStatusModel : StepIdModel, IStatusProvider
    {
        /// <summary>
        /// Projection string used for querying StepStatusModels in MongoDB.
        /// </summary>
        [BsonIgnore]
        public static readonly string ProjectionString = @"{ _id: 1, StepId: 1, ResultId: 1, Status: 1 }";

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public Status Status { get; set; }

        /// <summary>
        /// Initializes a new instance of the Model.StepStatusModel class.
        /// </summary>
        /// <param name="id">The test monitor ID.</param>
        /// <param name="stepId">The step ID.</param>
        /// <param name="resultId">The associated result ID.</param>
        /// <param name="status">The status.</param>
        public StepStatusModel(string id, string stepId, string resultId, Status status)
            : base(id, stepId, resultId)
        {
            // Status is not defaulted and may be null.
            Status = status;
        }
    }
}
