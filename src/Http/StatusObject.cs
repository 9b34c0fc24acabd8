using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class StatusObject {
        /// <summary>
        /// ToStatus
        /// </summary>
        /// <returns>NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.Status</returns>
        public NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.Status ToStatus()
        {
            NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType statusType;
            switch(this.StatusType)
            {
                case (StatusObject.StatusTypeEnum.Looping):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Looping;
                    break;
              case (StatusObject.StatusTypeEnum.Skipped):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Skipped;
                    break;
              case (StatusObject.StatusTypeEnum.Custom):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Custom;
                    break;
              case (StatusObject.StatusTypeEnum.Done):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Done;
                    break;
              case (StatusObject.StatusTypeEnum.Passed):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Passed;
                    break;
              case (StatusObject.StatusTypeEnum.Failed):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Failed;
                    break;
              case (StatusObject.StatusTypeEnum.Running):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Running;
                    break;
              case (StatusObject.StatusTypeEnum.Waiting):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Waiting;
                    break;
              case (StatusObject.StatusTypeEnum.Terminated):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Terminated;
                    break;
              case (StatusObject.StatusTypeEnum.Errored):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Errored;
                    break;
              case (StatusObject.StatusTypeEnum.TimedOut):
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.TimedOut;
                    break;
                default:
                    statusType = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Custom;
                    break;
            }

            return new NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.Status
            {
                StatusType = statusType,
                StatusName=this.StatusName,
            };
        }

        
        /// <summary>
        /// ToStatusTypeEnum
        /// </summary>
        /// <param name="amqpStatusType">NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType? amqpStatusType </param>
        /// <returns>StatusObject.StatusTypeEnum</returns>
        public static StatusObject.StatusTypeEnum ToStatusTypeEnum(NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType? amqpStatusType)
        {
            if (!amqpStatusType.HasValue)
                return StatusObject.StatusTypeEnum.Custom;

            switch(amqpStatusType)
            {
                case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Looping:
                     return StatusObject.StatusTypeEnum.Looping;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Skipped:
                     return StatusObject.StatusTypeEnum.Skipped;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Custom:
                     return StatusObject.StatusTypeEnum.Custom;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Done:
                     return StatusObject.StatusTypeEnum.Done;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Passed:
                     return StatusObject.StatusTypeEnum.Passed;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Failed:
                     return StatusObject.StatusTypeEnum.Failed;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Running:
                     return StatusObject.StatusTypeEnum.Running;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Waiting:
                     return StatusObject.StatusTypeEnum.Waiting;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Terminated:
                     return StatusObject.StatusTypeEnum.Terminated;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Errored:
                     return StatusObject.StatusTypeEnum.Errored;
              case NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.TimedOut:
                     return StatusObject.StatusTypeEnum.TimedOut;
                default:
                    return StatusObject.StatusTypeEnum.Custom;
            }
        }

        /// <summary>
        /// ToStatusType
        /// </summary>
        /// <param name="statusTypeEnum">StatusObject.StatusTypeEnum? statusTypeEnum </param>
        /// <returns>NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType</returns>
        public static NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType ToStatusType(StatusObject.StatusTypeEnum? statusTypeEnum)
        {
            if (!statusTypeEnum.HasValue)
                return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Custom;

            switch (statusTypeEnum)
            {
                case StatusObject.StatusTypeEnum.Looping:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Looping;
                case StatusObject.StatusTypeEnum.Skipped:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Skipped;
                case StatusObject.StatusTypeEnum.Custom:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Custom;
                case StatusObject.StatusTypeEnum.Done:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Done;
                case StatusObject.StatusTypeEnum.Passed:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Passed;
                case StatusObject.StatusTypeEnum.Failed:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Failed;
                case StatusObject.StatusTypeEnum.Running:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Running;
                case StatusObject.StatusTypeEnum.Waiting:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Waiting;
                case StatusObject.StatusTypeEnum.Terminated:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Terminated;
                case StatusObject.StatusTypeEnum.Errored:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Errored;
                case StatusObject.StatusTypeEnum.TimedOut:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.TimedOut;
                default:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StatusType.Custom;
            }
        }
        
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum StatusTypeEnum
        {
            [EnumMember(Value = "LOOPING")]
            Looping,
            [EnumMember(Value = "SKIPPED")]
            Skipped,
            [EnumMember(Value = "CUSTOM")]
            Custom,
            [EnumMember(Value = "DONE")]
            Done,
            [EnumMember(Value = "PASSED")]
            Passed,
            [EnumMember(Value = "FAILED")]
            Failed,
            [EnumMember(Value = "RUNNING")]
            Running,
            [EnumMember(Value = "WAITING")]
            Waiting,
            [EnumMember(Value = "TERMINATED")]
            Terminated,
            [EnumMember(Value = "ERRORED")]
            Errored,
            [EnumMember(Value = "TIMED_OUT")]
            TimedOut
        }
    }



        public partial class StatusObject {
        /// <summary>
        /// Gets or Sets StatusType
        /// </summary>
        [JsonProperty(PropertyName = "statusType", Required = Required.Always)]
        public StatusTypeEnum StatusType { get; set; }
        /// <summary>
        /// Gets or Sets StatusName
        /// </summary>
        [JsonProperty(PropertyName = "statusName")]
        public string StatusName { get; set; }
    }

}
