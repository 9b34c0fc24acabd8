using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

using TestMonitorMessages = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
    /// <summary>
    /// Object encapsulating a relative time query
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-swagger-codegen", "1.1.0")]
    public class RelativeTimeQueryObject
    {
        /// <summary>
        /// Converts this object into a relative time query
        /// </summary>
        public TestMonitorMessages.RelativeTimeQuery ToRelativeTimeQuery()
        {
            TestMonitorMessages.TimeUnit unit = TestMonitorMessages.TimeUnit.Days;
            switch (this.Unit)
            {
                case UnitEnum.Days:
                    unit = TestMonitorMessages.TimeUnit.Days;
                    break;
                case UnitEnum.Hours:
                    unit = TestMonitorMessages.TimeUnit.Hours;
                    break;

                case UnitEnum.Minutes:
                    unit = TestMonitorMessages.TimeUnit.Minutes;
                    break;

                case UnitEnum.Seconds:
                    unit = TestMonitorMessages.TimeUnit.Seconds;
                    break;
                default:
                    throw new System.InvalidOperationException("Unrecognized relative time query enum value: " + this.Unit);
            }

            return new TestMonitorMessages.RelativeTimeQuery
            {
                Unit = unit,
                Value = this.Value,
            };
        }

        /// <summary>
        /// Allowed values for the time unit.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum UnitEnum
        {
            /// <summary>
            /// Days
            /// </summary>
            [EnumMember(Value = "DAYS")]
            Days = 0,
            /// <summary>
            /// Hours
            /// </summary>
            [EnumMember(Value = "HOURS")]
            Hours = 1,
            /// <summary>
            /// Minutes
            /// </summary>
            [EnumMember(Value = "MINUTES")]
            Minutes = 2,
            /// <summary>
            /// Seconds
            /// </summary>
            [EnumMember(Value = "SECONDS")]
            Seconds = 3,
        }

        /// <summary>
        /// Indicates the time unit relative to a reference time (current time minus value).
        /// </summary>
        /// <value>Indicates the time unit relative to a reference time (current time minus value).</value>
        [JsonProperty("unit", Required = Required.Always)]
        public UnitEnum Unit { get; set; }

        /// <summary>
        /// Value indicating unit of time from the unit property.
        /// </summary>
        /// <value>Value indicating unit of time from the unit property.</value>
        [JsonProperty("value", Required = Required.Always)]
        public int Value { get; set; }
    }
}
