// Stand-in for the web server and its request dispatch (NationalInstruments.Skyline.SkylineUtilities.WebServices):
// not the real web server, but an HttpListener inside HttpHandler<T> that turns each HTTP request into
// a call on T through the route table of the generated handler. Sign-in is not rebuilt: every request
// carries the Read and Write privileges.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Errors;

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices
{
    /// <summary>
    /// HttpHandler&lt;T&gt; listens with an HttpListener on WebServerSettings.BaseUri, which reads
    /// SKYLINE_HTTP_URL and always ends in a slash. It hands each request to Serve on its own task.
    /// Serve strips the base path, takes the first route in Routes whose method and segments match,
    /// and fills each parameter of the named method of T: the IHttpRequest itself, a JSON body for
    /// [HttpRequestData], or else the path value and then the query value. It then invokes the
    /// method. Unless the method has already answered, its result is sent as JSON with the status
    /// from HttpResponseData. A JSON or format failure answers 400 and any other failure answers
    /// 500.
    /// </summary>
    internal static class WebServerSettings
    {
        /// <summary>
        /// SKYLINE_HTTP_URL, else http://localhost:9090/.
        /// </summary>
        public static string BaseUri
        {
            get
            {
                var uri = Environment.GetEnvironmentVariable("SKYLINE_HTTP_URL") ?? "http://localhost:9090/";
                return uri.EndsWith("/") ? uri : uri + "/";
            }
        }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class HttpRequestDataAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HttpResponseDataAttribute : Attribute
    {
        public HttpResponseDataAttribute(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    public static class WebServicesErrorCodes
    {
        public static ErrorCode NotFound { get; } = ErrorCode.Register("WebServices", "NotFound", "The requested resource was not found.");
    }

    public class HttpRequestInfo
    {
        public ICollection<string> Privileges { get; } = new List<string> { "Read", "Write" };
    }

    public interface IHttpRequest
    {
        HttpRequestInfo Data { get; }

        void SendResponse(HttpResponse response);
    }

    public class HttpError
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("args")]
        public List<string> Args { get; set; }

        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("resourceId")]
        public string ResourceId { get; set; }

        [JsonProperty("innerErrors")]
        public List<HttpError> InnerErrors { get; set; } = new List<HttpError>();

        public void AddInnerError(Error error, string resourceId, string resourceType)
        {
            InnerErrors.Add(FromError(error, resourceId, resourceType));
        }

        internal static HttpError FromError(Error error, string resourceId, string resourceType)
        {
            return new HttpError { Name = error.Name, Message = error.Info, Args = error.Args, ResourceId = resourceId, ResourceType = resourceType };
        }
    }

    public class HttpResponse
    {
        /// <summary>
        /// An error answer: 404 for NotFound, 500 for internal errors, else 400, with the error as JSON.
        /// </summary>
        public HttpResponse(Error error)
        {
            StatusCode = error.Code == WebServicesErrorCodes.NotFound ? HttpStatusCode.NotFound
                : error.Code == SkylineErrorCodes.InternalServiceError || error.Code == ErrorCode.Unknown ? HttpStatusCode.InternalServerError
                : HttpStatusCode.BadRequest;
            Body = new Dictionary<string, HttpError> { ["error"] = HttpError.FromError(error, null, null) };
        }

        private HttpResponse(HttpStatusCode statusCode, object body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public static HttpResponse NoContent => new HttpResponse(HttpStatusCode.NoContent, null);

        public HttpStatusCode StatusCode { get; }

        public object Body { get; }

        public static HttpResponse Json(object body) => new HttpResponse(HttpStatusCode.OK, body);

        public static HttpResponse Json(HttpStatusCode statusCode, object body) => new HttpResponse(statusCode, body);
    }

    /// <summary>
    /// One line of a route table: an HTTP method and a path whose {name} segments bind parameters of the named method of T.
    /// </summary>
    public class HttpRoute
    {
        public HttpRoute(string httpMethod, string path, string methodName)
        {
            HttpMethod = httpMethod;
            Segments = path.Trim('/').Split('/');
            MethodName = methodName;
        }

        public string HttpMethod { get; }

        public string[] Segments { get; }

        public string MethodName { get; }

        internal Dictionary<string, string> Match(string httpMethod, string[] segments)
        {
            if (httpMethod != HttpMethod || segments.Length != Segments.Length)
            {
                return null;
            }
            var pathParameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < segments.Length; i++)
            {
                if (Segments[i].StartsWith("{"))
                {
                    pathParameters[Segments[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
                }
                else if (!string.Equals(Segments[i], segments[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return pathParameters;
        }
    }

    public abstract class HttpHandler<T> : IDisposable where T : class
    {
        private static readonly ErrorCode BadRequest = ErrorCode.Register("WebServices", "BadRequest", "The request is malformed: {0}");

        private readonly T _target;
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;
        private readonly object _lock = new object();
        private bool _stopped;

        /// <summary>
        /// Starts listening on the configured URL; requests are served until Shutdown.
        /// </summary>
        protected HttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, T target)
        {
            _target = target;
            var baseUri = WebServerSettings.BaseUri;
            _basePath = new Uri(baseUri).AbsolutePath.Trim('/');
            _listener.Prefixes.Add(baseUri);
            _listener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// The route table: the generated part of each handler.
        /// </summary>
        protected abstract IReadOnlyList<HttpRoute> Routes { get; }

        public void Shutdown()
        {
            lock (_lock)
            {
                if (!_stopped)
                {
                    _stopped = true;
                    _listener.Close();
                }
            }
        }

        public void Dispose()
        {
            Shutdown();
        }

        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (_stopped)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = new ListenerRequest(context);
            try
            {
                var path = context.Request.Url.AbsolutePath.Trim('/');
                if (_basePath.Length > 0 && path.StartsWith(_basePath))
                {
                    path = path.Substring(_basePath.Length).Trim('/');
                }
                var segments = path.Split('/');
                var match = Routes.Select(r => (route: r, parameters: r.Match(context.Request.HttpMethod, segments))).FirstOrDefault(m => m.parameters != null);
                if (match.route == null)
                {
                    request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NotFound)));
                    return;
                }

                var method = typeof(T).GetMethod(match.route.MethodName);
                var arguments = method.GetParameters().Select(p => Bind(p, context.Request, request, match.parameters)).ToArray();
                var result = method.Invoke(_target, arguments);
                if (!request.Sent)
                {
                    var status = method.GetCustomAttribute<HttpResponseDataAttribute>()?.StatusCode ?? HttpStatusCode.OK;
                    request.SendResponse(HttpResponse.Json(status, result));
                }
            }
            catch (Exception ex)
            {
                var cause = ex is TargetInvocationException ? ex.InnerException : ex;
                Console.Error.WriteLine($"HTTP {context.Request.HttpMethod} {context.Request.Url}: {cause}");
                if (!request.Sent)
                {
                    var code = cause is JsonException || cause is FormatException ? BadRequest : SkylineErrorCodes.InternalServiceError;
                    request.SendResponse(new HttpResponse(new Error(code, cause.Message)));
                }
            }
        }

        private static object Bind(ParameterInfo parameter, HttpListenerRequest httpRequest, IHttpRequest request, Dictionary<string, string> pathParameters)
        {
            if (parameter.ParameterType == typeof(IHttpRequest))
            {
                return request;
            }
            if (parameter.GetCustomAttribute<HttpRequestDataAttribute>() != null)
            {
                using var reader = new StreamReader(httpRequest.InputStream, Encoding.UTF8);
                var body = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject(body, parameter.ParameterType);
            }
            var value = pathParameters.TryGetValue(parameter.Name, out var pathValue) ? pathValue : httpRequest.QueryString[parameter.Name];
            if (value == null)
            {
                return parameter.HasDefaultValue ? parameter.DefaultValue : null;
            }
            return parameter.ParameterType == typeof(string) ? value : Convert.ChangeType(value, parameter.ParameterType, System.Globalization.CultureInfo.InvariantCulture);
        }

        private class ListenerRequest : IHttpRequest
        {
            private readonly HttpListenerContext _context;

            public ListenerRequest(HttpListenerContext context)
            {
                _context = context;
            }

            public HttpRequestInfo Data { get; } = new HttpRequestInfo();

            public bool Sent { get; private set; }

            public void SendResponse(HttpResponse response)
            {
                Sent = true;
                var output = _context.Response;
                output.StatusCode = (int)response.StatusCode;
                if (response.Body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response.Body));
                    output.ContentType = "application/json";
                    output.ContentLength64 = bytes.Length;
                    output.OutputStream.Write(bytes, 0, bytes.Length);
                }
                output.Close();
            }
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    public class Operation
    {
        [Newtonsoft.Json.JsonProperty("available")]
        public bool Available { get; set; }

        [Newtonsoft.Json.JsonProperty("version")]
        public int Version { get; set; }
    }
}

namespace NationalInstruments.Web.ServerConfiguration.Utilities
{
    /// <summary>
    /// Stand-in for the web server's link generator: answers the web server stand-in's base URI.
    /// </summary>
    public class WebServerLinkGenerator
    {
        private readonly string baseUri = Skyline.SkylineUtilities.WebServices.WebServerSettings.BaseUri;

        public WebServerLinkGenerator(int staleUriIntervalSeconds)
        {
        }

        public Task<string> GetWebServerBaseUriAsync() => Task.FromResult(baseUri);
    }
}
