// Stand-in for the framework's trace logging: trace points are names, and the logger writes to the console.
using System;

namespace NationalInstruments.Skyline.MessageBus
{
    public class TracePoint
    {
        public TracePoint(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ConsoleTraceLogger : Interfaces.ITraceLogger
    {
        private readonly string _serviceName;

        public ConsoleTraceLogger(string serviceName)
        {
            _serviceName = serviceName;
        }

        public TracePoint MakeTracePoint(string name) => new TracePoint(name);

        public void Log(TracePoint tracePoint, string message) => Console.WriteLine($"[{_serviceName}] {tracePoint?.Name}: {message}");

        public void Error(string message) => Console.Error.WriteLine($"[{_serviceName}] Error: {message}");
    }
}

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);

        void Log(TracePoint tracePoint, string message);

        void Error(string message);
    }
}
