using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// The data sent back when one or more test steps failed to complete a requested action.
    /// Each failed item will be returned, along with an error with details on the failure.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class StepsPartialSuccessResponse {
        /// <summary>
        /// Gets or Sets Steps
        /// </summary>
        [JsonProperty(PropertyName = "steps", Required = Required.Always)]
        public List<TestStepResponseObject> Steps { get; set; }
        /// <summary>
        /// Gets or Sets Failed
        /// </summary>
        [JsonProperty(PropertyName = "failed", Required = Required.Always)]
        public List<TestStepRequestObject> Failed { get; set; }
        /// <summary>
        /// Gets or Sets Error
        /// </summary>
        [JsonProperty(PropertyName = "error", Required = Required.Always)]
        public HttpError Error { get; set; }
    }
}
