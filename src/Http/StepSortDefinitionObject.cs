using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using System.ComponentModel;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
    /// <summary>
    /// Specifies a data field to sort by, and whether to sort in
    /// descending or ascending order.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class StepSortDefinitionObject
    {
        /// <summary>
        /// Gets or Sets Field
        /// </summary>
        [JsonProperty(PropertyName = "field", Required = Required.Always)]
        public StepField Field { get; set; }

        /// <summary>
        /// Gets or Sets OrderByDescending
        /// </summary>
        [DefaultValue(false)]
        [JsonProperty(PropertyName = "orderByDescending", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public bool OrderByDescending { get; set; }

        /// <summary>
        /// Converts the data from the HTTP world to equivalent data for AMQP.
        /// </summary>
        public StepSortDefinition ToStepSortDefinition()
        {
            var amqpStepField = this.Field.ToAmqpStepField();

            return new StepSortDefinition
            {
                Field = amqpStepField,
                OrderByDescending = OrderByDescending
            };
        }
    }
}
