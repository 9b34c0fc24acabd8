/*
 * Translates each HTTP-side StepField value into the AMQP StepField member of the same name, so
 * that a step sort field read from JSON, as in StepSortDefinitionObject.ToStepSortDefinition, can
 * be sent on in an AMQP message.
 */
using AmqpStepField = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.StepField;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
    public static class StepFieldExtensions
    {
        /// <summary>
        /// The mapping is done case by case rather than by casting the underlying integer, so the
        /// two enums need not share numeric values or member order.
        /// </summary>
        public static AmqpStepField ToAmqpStepField(this StepField stepField)
        {
            switch (stepField)
            {
                case StepField.Data:
                    return AmqpStepField.Data;
                case StepField.DataModel:
                    return AmqpStepField.DataModel;
                case StepField.Id:
                    return AmqpStepField.Id;
                case StepField.Name:
                    return AmqpStepField.Name;
                case StepField.ParentId:
                    return AmqpStepField.ParentId;
                case StepField.Path:
                    return AmqpStepField.Path;
                case StepField.PathIds:
                    return AmqpStepField.PathIds;
                case StepField.ResultId:
                    return AmqpStepField.ResultId;
                case StepField.StartedAt:
                    return AmqpStepField.StartedAt;
                case StepField.Status:
                    return AmqpStepField.Status;
                case StepField.StepId:
                    return AmqpStepField.StepId;
                case StepField.StepType:
                    return AmqpStepField.StepType;
                case StepField.TotalTimeInSeconds:
                    return AmqpStepField.TotalTimeInSeconds;
                case StepField.UpdatedAt:
                    return AmqpStepField.UpdatedAt;
                default:
                    // Any value without a case, such as an integer cast to StepField or a newly
                    // added member, throws here instead of mapping silently, so each new StepField
                    // member needs its own case.
                    throw new System.InvalidOperationException("Unrecognized StepField enum value: " + stepField);
            }
        }
    }
}
