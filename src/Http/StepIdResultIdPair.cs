using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class StepIdResultIdPair {
        public StepIdResultIdPair() { }
        
        public StepIdResultIdPair(string stepId, string resultId)
        {
            this.StepId = stepId;
            this.ResultId = resultId;
        }

        public NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StepDeleteRequest ToStepDeleteRequest()
        {
            return new NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StepDeleteRequest
            {
                StepId = this.StepId,
                ResultId = this.ResultId
            };
        }

        /// <summary>
        /// Gets or Sets StepId
        /// </summary>
        [JsonProperty(PropertyName = "stepId", Required = Required.Always)]
        public string StepId { get; set; }
        /// <summary>
        /// Gets or Sets ResultId
        /// </summary>
        [JsonProperty(PropertyName = "resultId", Required = Required.Always)]
        public string ResultId { get; set; }
    }
}
