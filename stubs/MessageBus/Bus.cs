// Stand-in for the message bus (NationalInstruments.Skyline.MessageBus): an in-process bus. Messages
// are routed by type between the MessageServices of one process, serialized as JSON the way they
// would cross a real bus.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Common base of the messages: the correlation id ties a reply to its request.
    /// </summary>
    public abstract class BusMessage
    {
        public string CorrelationId { get; set; } = Guid.NewGuid().ToString();
    }

    public abstract class RequestMessage : BusMessage
    {
    }

    public abstract class RoutedMessage : BusMessage
    {
    }

    public abstract class BroadcastMessage : BusMessage
    {
    }

    public abstract class ResponseMessage : BusMessage
    {
        protected ResponseMessage()
        {
        }

        /// <summary>
        /// A response built from its request answers that request.
        /// </summary>
        protected ResponseMessage(RequestMessage request, Error error)
        {
            CorrelationId = request?.CorrelationId;
            Error = error;
        }

        [JsonIgnore]
        public Error Error { get; set; }
    }

    /// <summary>
    /// A message as it travels: its type name, its JSON body, its correlation id and an optional error.
    /// </summary>
    public class GenericMessage
    {
        public GenericMessage(string messageType, string body, string correlationId, Error error)
        {
            MessageType = messageType;
            Body = body;
            CorrelationId = correlationId;
            Error = error;
        }

        public string MessageType { get; }

        public string Body { get; }

        public string CorrelationId { get; }

        public Error Error { get; }

        public bool HasError => Error != null;

        public T To<T>() => JsonConvert.DeserializeObject<T>(Body);

        internal static GenericMessage From(BusMessage message, Error error)
        {
            return new GenericMessage(message.GetType().FullName, JsonConvert.SerializeObject(message), message.CorrelationId, error);
        }
    }

    public enum ServiceState
    {
        Starting,
        Running,
        Stopping,
    }

    /// <summary>
    /// Receives the messages of the types it registered for, until it is disposed.
    /// </summary>
    public class MessageSubscriber : IDisposable
    {
        private readonly ConcurrentDictionary<string, Action<GenericMessage>> _callbacks = new ConcurrentDictionary<string, Action<GenericMessage>>();

        internal MessageSubscriber()
        {
        }

        public void RegisterCallback(Type messageType, Action<GenericMessage> callback)
        {
            _callbacks[messageType.FullName] = callback;
        }

        internal Action<GenericMessage> CallbackFor(string messageType) => _callbacks.TryGetValue(messageType, out var callback) ? callback : null;

        public void Dispose()
        {
            MessageService.Unsubscribe(this);
        }
    }

    public class MessageService
    {
        /// <summary>
        /// How long a synchronous request waits for its reply.
        /// </summary>
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);

        private static readonly List<MessageSubscriber> Subscribers = new List<MessageSubscriber>();
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>> PendingReplies = new ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>>();

        public MessageSubscriber CreateSubscriber()
        {
            var subscriber = new MessageSubscriber();
            lock (Subscribers)
            {
                Subscribers.Add(subscriber);
            }
            return subscriber;
        }

        internal static void Unsubscribe(MessageSubscriber subscriber)
        {
            lock (Subscribers)
            {
                Subscribers.Remove(subscriber);
            }
        }

        /// <summary>
        /// Delivers the message to a subscriber of its type and waits for the reply; null when nobody answers.
        /// </summary>
        public GenericMessage PublishSynchronousMessage(BusMessage request)
        {
            var reply = new TaskCompletionSource<GenericMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            PendingReplies[request.CorrelationId] = reply;
            try
            {
                if (!Deliver(request, toAll: false) || !reply.Task.Wait(ReplyTimeout))
                {
                    return null;
                }
                return reply.Task.Result;
            }
            finally
            {
                PendingReplies.TryRemove(request.CorrelationId, out _);
            }
        }

        /// <summary>
        /// Delivers the message to a subscriber of its type without waiting. The in-process bus keeps
        /// nothing, so persistence has no effect here.
        /// </summary>
        public void PublishRoutedMessage(RoutedMessage message, bool persistent)
        {
            Deliver(message, toAll: false);
        }

        public void PublishBroadcast(BroadcastMessage broadcast)
        {
            Deliver(broadcast, toAll: true);
        }

        /// <summary>
        /// Answers the request with the given correlation id, if its sender is waiting.
        /// </summary>
        public void PublishReply(BusMessage reply, Error error)
        {
            if (reply.CorrelationId != null && PendingReplies.TryGetValue(reply.CorrelationId, out var pending))
            {
                pending.TrySetResult(GenericMessage.From(reply, error));
            }
        }

        private static bool Deliver(BusMessage message, bool toAll)
        {
            var generic = GenericMessage.From(message, null);
            List<Action<GenericMessage>> callbacks;
            lock (Subscribers)
            {
                callbacks = Subscribers.Select(s => s.CallbackFor(generic.MessageType)).Where(c => c != null).ToList();
            }
            foreach (var callback in toAll ? callbacks : callbacks.Take(1))
            {
                Task.Run(() =>
                {
                    try
                    {
                        callback(generic);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Message handler for {generic.MessageType} failed: {ex}");
                    }
                });
            }
            return callbacks.Count > 0;
        }
    }
}
