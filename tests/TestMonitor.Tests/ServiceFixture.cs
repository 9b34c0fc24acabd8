using System;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.SmtpMessages;
using NationalInstruments.Skyline.SmtpService;
using Xunit;

namespace TestMonitor.Tests
{
    /// <summary>
    /// One per test run: the database stand-in on a free port, a temporary Config directory pointing
    /// at it, and the service started the way the host starts it (its class maps are process-wide).
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string User = "nitestmonitor";
        public const string Password = "test-secret";

        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private readonly CompositionContainer _container;

        public ServiceFixture()
        {
            Mongo = new MongoStandIn();
            ConfigDirectory = TempDirectory("config");
            MailDirectory = TempDirectory("mail");
            File.WriteAllText(Path.Combine(ConfigDirectory, "TestMonitor.json"), ConfigJson(Mongo.Port, "nitestmonitor"));
            CopyPredefinedItems(ConfigDirectory);
            HttpUrl = $"http://localhost:{FreePort()}/";
            Environment.SetEnvironmentVariable("SKYLINE_CONFIG_DIR", ConfigDirectory);
            Environment.SetEnvironmentVariable("SKYLINE_HTTP_URL", HttpUrl);
            Environment.SetEnvironmentVariable("SKYLINE_MAIL_DIR", MailDirectory);

            EmailService = new EmailServiceStandIn();
            Bus = new MessageService();
            // The e-mail service already holds the shipped templates, so the service's load must skip them.
            foreach (var file in Directory.GetFiles(Path.Combine(ConfigDirectory, "TestMonitorEmailTemplates")))
            {
                Bus.PublishSynchronousMessage(new SmtpUpdateOrCreateTemplateRequest(JsonConvert.DeserializeObject<SmtpTemplateEntry>(File.ReadAllText(file))));
            }
            StartedAt = DateTime.UtcNow;
            _container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "NationalInstruments.Skyline.TestMonitor.dll"));
            Service = Host.Program.Load(_container, "-tm", _shutdownEvent);
            Http = new HttpClient { BaseAddress = new Uri(HttpUrl) };
            Database = Mongo.Database("nitestmonitor");
        }

        public MongoStandIn Mongo { get; }

        public DateTime StartedAt { get; }

        public string ConfigDirectory { get; }

        public string MailDirectory { get; }

        public string HttpUrl { get; }

        public EmailServiceStandIn EmailService { get; }

        public ManagedServiceBase Service { get; }

        public HttpClient Http { get; }

        public MessageService Bus { get; }

        public IMongoDatabase Database { get; }

        /// <summary>
        /// Sends a request to the web-server stand-in; the answer's status and JSON body (null when empty).
        /// </summary>
        public async Task<(HttpStatusCode Status, JObject Body)> Send(HttpMethod method, string url, string json = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JObject.Parse(text));
        }

        public static string RepositoryRoot
        {
            get
            {
                var directory = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "TestMonitor.slnx")))
                {
                    directory = directory.Parent;
                }
                return directory.FullName;
            }
        }

        public static string ConfigJson(int mongoPort, string database, string password = Password, int cleanupTimeoutMinutes = 1440) =>
            $"{{\"TestMonitor\": {{\"Mongo.Host\": \"localhost\", \"Mongo.Port\": \"{mongoPort}\", \"Mongo.User\": \"{User}\", " +
            $"\"Mongo.Password\": \"{password}\", \"Mongo.Database\": \"{database}\", \"CleanupTimeoutMinutes\": \"{cleanupTimeoutMinutes}\"}}}}";

        public static string TempDirectory(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "testmonitor-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Copies the predefined templates and address groups that ship in Config/.
        /// </summary>
        public static void CopyPredefinedItems(string configDirectory)
        {
            foreach (var folder in new[] { "TestMonitorEmailTemplates", "TestMonitorAddressGroups" })
            {
                var source = Path.Combine(RepositoryRoot, "Config", folder);
                Directory.CreateDirectory(Path.Combine(configDirectory, folder));
                foreach (var file in Directory.Exists(source) ? Directory.GetFiles(source) : new string[0])
                {
                    File.Copy(file, Path.Combine(configDirectory, folder, Path.GetFileName(file)));
                }
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _shutdownEvent.Set();
            Service?.Dispose();
            _container.Dispose();
            EmailService.Dispose();
            Mongo.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The database stand-in started as `node stubs/mongod/server.js`, on a free port.
    /// </summary>
    public sealed class MongoStandIn : IDisposable
    {
        private readonly Process _process;

        public MongoStandIn()
        {
            Port = ServiceFixture.FreePort();
            var start = new ProcessStartInfo("node", $"stubs/mongod/server.js --port {Port} --user {ServiceFixture.User} --password {ServiceFixture.Password}")
            {
                WorkingDirectory = ServiceFixture.RepositoryRoot,
                RedirectStandardOutput = true,
            };
            _process = Process.Start(start);
            var ready = _process.StandardOutput.ReadLine();
            Assert.Contains("ready", ready);
            _ = _process.StandardOutput.ReadToEndAsync();
        }

        public int Port { get; }

        public IMongoDatabase Database(string name) =>
            new MongoClient($"mongodb://{ServiceFixture.User}:{ServiceFixture.Password}@localhost:{Port}/{name}").GetDatabase(name);

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>
    /// The host started as a child process with its own configuration directory, for the cases that
    /// need a service of their own (refusals, migration, cleanup, shutdown).
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringWriter _output = new StringWriter();

        public HostProcess(string configDirectory)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "TestMonitor.Host.dll") + " -tm")
            {
                WorkingDirectory = configDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["SKYLINE_CONFIG_DIR"] = configDirectory;
            start.Environment["SKYLINE_HTTP_URL"] = $"http://localhost:{ServiceFixture.FreePort()}/";
            start.Environment["SKYLINE_MAIL_DIR"] = Path.Combine(configDirectory, "mail");
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) => Append(e.Data);
            _process.ErrorDataReceived += (sender, e) => Append(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public Process Process => _process;

        /// <summary>
        /// Waits until the host has written the given text; false after the timeout.
        /// </summary>
        public bool WaitFor(string text, int timeoutSeconds = 30)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                if (stopwatch.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private void Append(string line)
        {
            if (line != null)
            {
                lock (_output)
                {
                    _output.WriteLine(line);
                }
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }
    }
}
