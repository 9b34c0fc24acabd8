// Stand-in for the framework's service base (NationalInstruments.Skyline.MessageBus): gives a service
// its bus connection, subscribers and logger, reads its configuration file, and shuts it down when
// the host sets the shutdown event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus
{
    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly string _name;
        private readonly RegisteredWaitHandle _shutdownRegistration;

        protected ManagedServiceBase(string name, ManualResetEvent shutdownEvent)
        {
            _name = name;
            CurrentState = ServiceState.Starting;
            MessageService = new MessageService();
            WorkSubscriber = MessageService.CreateSubscriber();
            InstanceSubscriber = MessageService.CreateSubscriber();
            TraceLogger = new ConsoleTraceLogger(name);
            _shutdownRegistration = ThreadPool.RegisterWaitForSingleObject(shutdownEvent, (state, timedOut) => Shutdown(), null, Timeout.Infinite, true);
        }

        public ServiceState CurrentState { get; protected set; }

        public MessageService MessageService { get; }

        public MessageSubscriber WorkSubscriber { get; }

        public MessageSubscriber InstanceSubscriber { get; }

        public ITraceLogger TraceLogger { get; }

        /// <summary>
        /// Reads &lt;configuration directory&gt;/&lt;service name&gt;.json and hands its sections to TrySetConfiguration;
        /// a missing file gives no sections.
        /// </summary>
        protected void Initialize()
        {
            var sections = new List<SectionKeyValues>();
            var file = Path.Combine(SkylinePathConstants.ConfigurationDirectory, _name + ".json");
            if (File.Exists(file))
            {
                sections = JObject.Parse(File.ReadAllText(file)).Properties()
                    .Select(section => new SectionKeyValues
                    {
                        Name = section.Name,
                        KeyValues = ((JObject)section.Value).Properties().ToDictionary(p => p.Name, p => p.Value.ToString())
                    })
                    .ToList();
            }

            var error = TrySetConfiguration(sections);
            if (error != null)
            {
                TraceLogger.Error($"Configuration failed: {error}");
                return;
            }
            CurrentState = ServiceState.Running;
        }

        protected virtual Error TrySetConfiguration(List<SectionKeyValues> sections) => null;

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            WorkSubscriber.RegisterCallback(messageType, callback);
        }

        protected void PublishResponse(ResponseMessage response)
        {
            MessageService.PublishReply(response, response.Error);
        }

        /// <summary>
        /// Answers a routed message with its own body and the error, if any.
        /// </summary>
        protected void PublishGenericResponse(RoutedMessage request, Error error = null)
        {
            MessageService.PublishReply(request, error);
        }

        protected void PublishBroadcast(BroadcastMessage broadcast)
        {
            MessageService.PublishBroadcast(broadcast);
        }

        /// <summary>
        /// Stops taking messages.
        /// </summary>
        protected virtual void Shutdown()
        {
            WorkSubscriber.Dispose();
            InstanceSubscriber.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _shutdownRegistration.Unregister(null);
                WorkSubscriber.Dispose();
                InstanceSubscriber.Dispose();
            }
        }
    }
}
