using NationalInstruments.Skyline.MessageBus.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.TestMonitor.Extensions
{
    /// <summary>
    /// Extensions for tasks that are started and never awaited.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Helper function for running Task.ContinueWith to make sure exceptions thrown during a Task are logged.
        /// </summary>
        /// <example><code>
        /// Task.Run(() =>
        /// {
        ///     throw new Exception();
        /// }).FireAndForgetWithLogging(Logger);
        /// </code></example>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "This only triggers because the method begins " +
                                                                                                 "with 'Fire.' It does not make sense for this to be an event.")]
        public static void FireAndForgetWithLogging(this Task task, ITraceLogger logger)
        {
            // The continuation runs only when the task faults, so successful or cancelled tasks
            // log nothing.
            task.ContinueWith(t =>
            {
                // The AggregateException text includes every inner exception raised by the task.
                logger.Error($"Exception occurred in fire and forget async method: {t.Exception}");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
