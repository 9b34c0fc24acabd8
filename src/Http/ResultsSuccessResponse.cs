using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// The data sent with a single test result
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class ResultsSuccessResponse {
        /// <summary>
        /// Gets or Sets Results
        /// </summary>
        [JsonProperty(PropertyName = "results", Required = Required.Always)]
        public List<TestResultResponseObject> Results { get; set; }
        /// <summary>
        /// The total count of returned test results
        /// </summary>
        [JsonProperty(PropertyName = "totalCount", Required = Required.Always)]
        public int TotalCount { get; set; }
    }
}
