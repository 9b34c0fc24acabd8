using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class CreateTestResultsRequest {
        /// <summary>
        /// Gets or Sets Results
        /// </summary>
        [JsonProperty(PropertyName = "results", Required = Required.Always)]
        public List<TestResultRequestObject> Results { get; set; }
    }
}
