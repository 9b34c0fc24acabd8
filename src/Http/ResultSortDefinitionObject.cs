using Newtonsoft.Json;
using System.ComponentModel;

using TestMonitorMessages = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
    /// <summary>
    /// Object encapsulating a result sort definition.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-swagger-codegen", "1.1.0")]
    public class ResultSortDefinitionObject
    {
        /// <summary>
        /// Converts this object into a result sort definition
        /// </summary>
        /// <returns>a result sort definition</returns>
        public TestMonitorMessages.ResultSortDefinition ToResultSortDefinition()
        {
            TestMonitorMessages.ResultField field = TestMonitorMessages.ResultField.FileIds;
            switch (this.Field)
            {
                case ResultField.FileIds:
                    field = TestMonitorMessages.ResultField.FileIds;
                    break;
                case ResultField.Id:
                    field = TestMonitorMessages.ResultField.Id;
                    break;
                case ResultField.Keywords:
                    field = TestMonitorMessages.ResultField.Keywords;
                    break;
                case ResultField.Operator:
                    field = TestMonitorMessages.ResultField.Operator;
                    break;
                case ResultField.ProgramName:
                    field = TestMonitorMessages.ResultField.ProgramName;
                    break;
                case ResultField.Properties:
                    field = TestMonitorMessages.ResultField.Properties;
                    break;
                case ResultField.SerialNumber:
                    field = TestMonitorMessages.ResultField.SerialNumber;
                    break;
                case ResultField.Product:
                    field = TestMonitorMessages.ResultField.Product;
                    break;
                case ResultField.StartedAt:
                    field = TestMonitorMessages.ResultField.StartedAt;
                    break;
                case ResultField.Status:
                    field = TestMonitorMessages.ResultField.Status;
                    break;
                case ResultField.SystemId:
                    field = TestMonitorMessages.ResultField.SystemId;
                    break;
                case ResultField.HostName:
                    field = TestMonitorMessages.ResultField.HostName;
                    break;
                case ResultField.TotalTimeInSeconds:
                    field = TestMonitorMessages.ResultField.TotalTimeInSeconds;
                    break;
                case ResultField.UpdatedAt:
                    field = TestMonitorMessages.ResultField.UpdatedAt;
                    break;
                default:
                    throw new System.InvalidOperationException("Unrecognized result field enum value: " + this.Field);
            }

            return new TestMonitorMessages.ResultSortDefinition
            {
                Field = field,
                OrderByDescending = this.OrderByDescending,
            };
        }

        /// <summary>
        /// Identifies the <see cref="ResultField"/> to sort by
        /// </summary>
        /// <value>Identifies the <see cref="ResultField"/> to sort by</value>
        [JsonProperty("field", Required = Required.Always)]
        public ResultField Field { get; set; }

        /// <summary>
        /// Sort test results by descending order if true, else sort by ascending order
        /// </summary>
        /// <value>Sort test results by descending order if true, else sort by ascending order</value>
        [DefaultValue(false)]
        [JsonProperty("orderByDescending", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool OrderByDescending { get; set; }
    }
}
