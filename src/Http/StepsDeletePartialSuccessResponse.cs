using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
    /// <summary>
    /// The data sent back when one or more test steps failed to complete a requested action.
    /// Each failed item will be returned, along with an error with details on the failure.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class StepsDeletePartialSuccessResponse
    {
        /// <summary>
        /// Gets or Sets Steps
        /// </summary>
        [JsonProperty(PropertyName = "steps")]
        public List<StepIdResultIdPair> Steps { get; set; }

        /// <summary>
        /// Gets or Sets Failed
        /// </summary>
        [JsonProperty(PropertyName = "failed")]
        public List<StepIdResultIdPair> Failed { get; set; }

        /// <summary>
        /// Gets or Sets Error
        /// </summary>
        [JsonProperty(PropertyName = "error")]
        public HttpError Error { get; set; }
    }
}
