using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using System.ComponentModel;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class DeleteResultsRequest {
        /// <summary>
        /// Gets or Sets Ids
        /// </summary>
        [JsonProperty(PropertyName = "ids", Required = Required.Always)]
        public List<string> Ids { get; set; }
        /// <summary>
        /// Gets or Sets DeleteSteps
        /// </summary>
        [DefaultValue(true)]
        [JsonProperty(PropertyName = "deleteSteps", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public bool DeleteSteps { get; set; }
    }
}
