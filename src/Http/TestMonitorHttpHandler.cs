namespace NationalInstruments.Skyline.TestMonitor.Http
{
    using System.Linq;
    using System.CodeDom.Compiler;
    using SkylineUtilities.WebServices;

    /// <summary>
    /// Implementation for the TestMonitorHttpHandler
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    internal partial class TestMonitorHttpHandler : HttpHandler<ITestMonitorWebService> 
    {
        /// <summary>
        /// Constructor for the TestMonitorHttpHandler
        /// </summary>
        /// <param name="messageService">Message service</param>
        /// <param name="workSubscriber">Work subscriber instance from message service</param>
        /// <param name="instanceSubscriber">Instance subscriber instance from message service</param>
        /// <param name="target">Instance of ITestMonitorWebService</param>
        public TestMonitorHttpHandler(
            MessageBus.MessageService messageService, 
            MessageBus.MessageSubscriber workSubscriber, 
            MessageBus.MessageSubscriber instanceSubscriber, 
            ITestMonitorWebService target)
            : base(messageService, workSubscriber, instanceSubscriber, target)
            { }
    }
}
