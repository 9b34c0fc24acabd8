using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// The data sent back when one or more test results failed to complete a requested action.
    /// Each failed item will be returned, along with an error with details on the failure.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class ResultsPartialSuccessResponse {
        /// <summary>
        /// Gets or Sets Results
        /// </summary>
        [JsonProperty(PropertyName = "results", Required = Required.Always)]
        public List<TestResultResponseObject> Results { get; set; }
        /// <summary>
        /// Gets or Sets Failed
        /// </summary>
        [JsonProperty(PropertyName = "failed", Required = Required.Always)]
        public List<TestResultRequestObject> Failed { get; set; }
        /// <summary>
        /// Gets or Sets Error
        /// </summary>
        [JsonProperty(PropertyName = "error", Required = Required.Always)]
        public SkylineUtilities.WebServices.HttpError Error { get; set; }
    }
}
