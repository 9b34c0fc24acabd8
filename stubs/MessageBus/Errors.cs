// Stand-in for the framework's error types (NationalInstruments.Skyline.MessageBus): error codes
// registered by name, errors built from them, and the result-or-error tuple.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// An error code registered under "service.key", with a message in which {0}, {1}… are filled from an error's args.
    /// </summary>
    public class ErrorCode
    {
        private static readonly ConcurrentDictionary<string, ErrorCode> Registered = new ConcurrentDictionary<string, ErrorCode>();

        private ErrorCode(string serviceName, string key, string message)
        {
            Name = serviceName + "." + key;
            Message = message;
        }

        public static ErrorCode Unknown { get; } = Register("Skyline", "Unknown", "An unknown error occurred.");

        public string Name { get; }

        public string Message { get; }

        public static ErrorCode Register(string serviceName, string name, string message)
        {
            return Registered.GetOrAdd(serviceName + "." + name, _ => new ErrorCode(serviceName, name, message));
        }

        /// <summary>
        /// The code registered under the name an error carries; Unknown for a name nobody registered.
        /// </summary>
        public static ErrorCode Lookup(string name)
        {
            return name != null && Registered.TryGetValue(name, out var code) ? code : Unknown;
        }

        public override string ToString() => Name;
    }

    public class Error
    {
        private readonly string _message;

        public Error(ErrorCode code, params string[] args)
        {
            Code = code;
            Args = args?.ToList() ?? new List<string>();
        }

        public Error(ErrorCode code, string message, List<string> args)
        {
            Code = code;
            _message = message;
            Args = args ?? new List<string>();
        }

        public ErrorCode Code { get; }

        public List<string> Args { get; }

        public string Name => Code.Name;

        /// <summary>
        /// The message given at construction, else the code's message with the args filled in.
        /// </summary>
        public string Info => _message ?? (Args.Count == 0 ? Code.Message : string.Format(Code.Message, Args.Cast<object>().ToArray()));

        public override string ToString() => $"{Name}: {Info}";
    }

    public class ResultTuple<T>
    {
        public ResultTuple(T result)
        {
            Result = result;
        }

        public ResultTuple(Error error)
        {
            Error = error;
        }

        public T Result { get; }

        public Error Error { get; }

        public bool HasError => Error != null;
    }
}

namespace NationalInstruments.Skyline.MessageBus.Errors
{
    public static class SkylineErrorCodes
    {
        public static ErrorCode InternalServiceError { get; } = ErrorCode.Register("Skyline", "InternalServiceError", "An internal service error occurred.");
    }
}
