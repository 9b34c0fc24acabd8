/*
 * Runs the Test Monitor service: it routes result, step and email request messages to handlers,
 * stores results and steps in MongoDB, and owns a background cleanup thread. The constructor
 * registers message callbacks and BSON mappings and prepares the cleanup thread without starting
 * it. TrySetConfiguration reads the service section, connects to MongoDB, migrates the database
 * and creates indexes, and only then starts the cleanup thread. The result handlers shown turn a
 * request message into create or update calls and publish a response that carries both successes
 * and failures.
 */
namespace NationalInstruments.Skyline.TestMonitor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using MongoDB.Bson.Serialization;
    using MongoDB.Bson.Serialization.IdGenerators;
    using MongoDB.Bson.Serialization.Options;
    using MongoDB.Bson.Serialization.Serializers;
    using MongoDB.Driver;
    using SkylineMessageLibrary.ConfigurationMessages;
    using SkylineMessageLibrary.TestMonitorMessages;
    using SkylineUtilities;
    using MessageBus;
    using MessageBus.Interfaces;
    using Model;
    using TestMonitorMessages = SkylineMessageLibrary.TestMonitorMessages;
    using Web.ServerConfiguration.Utilities;

    /// <summary>
    /// Service managing Skyline Test Monitor
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-tm")]
    public partial class TestMonitorService : ManagedServiceBase
    {
        /// <summary>
        ///     Name
        /// </summary>
        public const string Name = "TestMonitor";

        private const int DefaultTake = 1000;
        /// <summary>
        /// The cleanup thread wakes this often, but marks only what has passed
        /// CleanupTimeoutMinutes, so this sets how late a cleanup can start, not how old data gets.
        /// </summary>
        private const int CleanupIntervalMilliseconds = 60000; // run the cleanup thread once each minute

        /// <summary>
        /// Identifying string for Root Step
        /// </summary>
        public const string RootStepId = "root";

        /// <summary>
        /// Passed to WebServerLinkGenerator in the constructor as its stale interval: 300 seconds.
        /// </summary>
        private const int StaleWebserverUriIntervalSeconds = 300;   // 5 Minutes

        /// <summary>
        /// Not const because TrySetConfiguration overwrites it from the "CleanupTimeoutMinutes"
        /// key, using the current value as the fallback.
        /// </summary>
        private int CleanupTimeoutMinutes = 1440;   // 1 Day. 

        /// <summary>
        /// These database handles stay null until TrySetConfiguration reaches them; the client and
        /// collections are assigned before the connection test, so a failed test still leaves them
        /// pointing at the newly configured server.
        /// </summary>
        private MongoClient _client;
        private IMongoDatabase _database;
        private readonly TracePoint _infoPoint;
        private IMongoCollection<ResultModel> _resultsCollection;

        private IMongoCollection<StepModel> _stepsCollection;

        private MongoHelper _mongoHelper;
        private readonly HttpHandler _httpCommunicator;
        private INotificationHandler _emailHandler;
        private PredefinedTemplateLoader _predefinedTemplateLoader;
        private PredefinedAddressGroupLoader _predefinedAddressGroupLoader;

        /// <summary>
        /// Guards the cleanup thread's single start, since a Thread object cannot be started twice.
        /// </summary>
        private bool _threadsStarted;

        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp.
        /// </summary>
        private DateTime _lastCleanupTime;
        private readonly SemaphoreSlim _cleanupThreadShutdownSemaphore;
        private readonly CancellationTokenSource _cleanupThreadCancellation;
        private readonly Thread _cleanupThread;

        private object _lock;
        private bool _disposed;

        /// <summary>
        /// Test Monitor Service Constructor
        /// </summary>
        /// <param name="shutdownEvent">Event signaling shutdown</param>
        [ImportingConstructor]
        public TestMonitorService([Import] ManualResetEvent shutdownEvent)
            : base(Name, shutdownEvent)
        {
            _lock = new object();
            _infoPoint = TraceLogger.MakeTracePoint("Info");

            _threadsStarted = false;

            _lastCleanupTime = DateTime.MinValue;
            // Initial count 0 means a wait on this semaphore blocks until something releases it;
            // the int.MaxValue ceiling lets releases accumulate without overflow.
            _cleanupThreadShutdownSemaphore = new SemaphoreSlim(0, int.MaxValue);
            _cleanupThreadCancellation = new CancellationTokenSource();
            // Created here but not started; StartThreads starts it only after configuration has
            // succeeded, so cleanup never runs against unset collections.
            _cleanupThread = new Thread(CleanupThread) { Name = "TestMonitorCleanup" };

            var smtpClient = new SmtpAmqpApi(MessageService, TraceLogger);
            var webserverLinkGenerator = new WebServerLinkGenerator(StaleWebserverUriIntervalSeconds);
            // The email handler gets this service instance plus the link generator, so email
            // building can reach back into the service and produce web links.
            _emailHandler = new EmailHandler(smtpClient, this, webserverLinkGenerator);
            _predefinedTemplateLoader = new PredefinedTemplateLoader(MessageService, TraceLogger, TraceLogger.MakeTracePoint("PredefinedTemplatesInfo"));
            _predefinedAddressGroupLoader = new PredefinedAddressGroupLoader(MessageService, TraceLogger, TraceLogger.MakeTracePoint("PredefinedAddressGroupsInfo"));

            _httpCommunicator = new HttpHandler(this);

            // Each request type is bound to one handler method; messages of these types arriving
            // on the bus are dispatched to the matching Handle method.
            RegisterWorkSubscriberCallback(typeof(TestMonitorCreateTestResultsRequest), HandleCreateTestResults);
            RegisterWorkSubscriberCallback(typeof(TestMonitorUpdateTestResultsRequest), HandleUpdateTestResults);
            RegisterWorkSubscriberCallback(typeof(TestMonitorDeleteResultsRequest), HandleDeleteResults);
            RegisterWorkSubscriberCallback(typeof(TestMonitorDeleteAllResultsRoutedMessage), HandleDeleteAllResults);
            RegisterWorkSubscriberCallback(typeof(TestMonitorQueryResultsRequest), HandleQueryResults);

            RegisterWorkSubscriberCallback(typeof(TestMonitorCreateTestStepsRequest), HandleCreateTestSteps);
            RegisterWorkSubscriberCallback(typeof(TestMonitorUpdateTestStepsRequest), HandleUpdateTestSteps);
            RegisterWorkSubscriberCallback(typeof(TestMonitorDeleteStepsRequest), HandleDeleteSteps);
            RegisterWorkSubscriberCallback(typeof(TestMonitorQueryStepsRequest), HandleQuerySteps);

            RegisterWorkSubscriberCallback(typeof(TestMonitorSendResultEmailRoutedMessage), HandleSendEmail);

            // BsonClassMap registration is global to the process, not per service instance, so
            // these maps apply to every serializer use of these types.
            BsonClassMap.RegisterClassMap<Status>(cm =>
            {
                cm.AutoMap();
            });

            BsonClassMap.RegisterClassMap<ResultModel>(cm =>
            {
                // AutoMap maps public members first; the calls below then override only the Id
                // handling.
                cm.AutoMap();

                // We need to maintain the existing Id since it used for updating the result value
                cm.MapIdMember(c => c.Id).SetIdGenerator(StringObjectIdGenerator.Instance);

                // Tell MongoDB to use the existing member for Id. Without this, creating a document with an already
                // created Id will throw an exception.
                cm.SetIdMember(cm.GetMemberMap(c => c.Id));

                // Need to set the serializer explicitly since the encoding used for this property needs to consider '.' as a valid character and map it to MongoDB's '\uff0e' which is what the
                // C# driver will do by default.
                var statusTypeSerializer = new DictionaryInterfaceImplementerSerializer<Dictionary<SkylineMessageLibrary.TestMonitorMessages.StatusType, int>>(DictionaryRepresentation.Document, new StatusTypeSerializer(), BsonSerializer.SerializerRegistry.GetSerializer<int>());
                cm.GetMemberMap(c => c.StatusTypeSummary).SetSerializer(statusTypeSerializer);
            });

            BsonClassMap.RegisterClassMap<StepModel>(cm =>
            {
                // Same Id handling as ResultModel, so step documents keep caller-supplied Ids and
                // get a generated string ObjectId only when none is set.
                cm.AutoMap();

                // We need to maintain the existing Id since it used for updating the result value
                cm.MapIdMember(c => c.Id).SetIdGenerator(StringObjectIdGenerator.Instance);

                // Tell MongoDB to use the existing member for Id. Without this, creating a document with an already
                // created Id will throw an exception.
                cm.SetIdMember(cm.GetMemberMap(c => c.Id));
            });

            // Registered globally, so every Dictionary<string, string> serialized in this process
            // uses the key-encoding serializer, not only those in the models here.
            BsonSerializer.RegisterSerializer(typeof(Dictionary<string, string>), new KeyEncodingDictionarySerializer());
            // Called last, so all callbacks, class maps and serializers above are already in place
            // when it runs.
            Initialize();
        }

        /// <summary>
        /// Attempts to set the TestMonitorService configuration.
        /// </summary>
        /// <param name="sections">The sections containing the configuration for the service.</param>
        /// <returns>The error that occurred, if any.</returns>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            // A null section means the configuration has no TestMonitor entry at all; nothing is
            // connected in that case.
            Dictionary<string, string> section = ConfigurationManagerService.GetSection(sections, Name);

            if (section == null)
            {
                TraceLogger.Error("Test Monitor configuration missing. Please check TestMonitor.json in the Config directory.");
                return new Error(TestMonitorErrorCodes.ConfigurationMissing);
            }

            string databaseHost = ConfigurationManagerService.GetValue(section, "Mongo.Host", "localhost");
            string databasePort = ConfigurationManagerService.GetValue(section, "Mongo.Port", "27018");
            // A configured port of "0" is treated as unset and replaced with 27018.
            databasePort = databasePort != "0" ? databasePort : "27018";

            var databaseUser = ConfigurationManagerService.GetValue(section, "Mongo.User", DefaultMongoUser);
            var databasePassword = ConfigurationManagerService.GetValue(section, "Mongo.Password", DefaultMongoPassword);
            var databaseName = ConfigurationManagerService.GetValue(section, "Mongo.Database", DefaultMongoDatabase);

            string connectionString;
            // If any of the five values is empty the method stops with
            // InvalidDatabaseConfiguration before creating a client, leaving earlier database
            // handles unchanged.
            if (!string.IsNullOrEmpty(databaseHost) && !string.IsNullOrEmpty(databasePort) && !string.IsNullOrEmpty(databaseUser) &&
                !string.IsNullOrEmpty(databasePassword) && !string.IsNullOrEmpty(databaseName))
            {
                // Only the password is URL-encoded, so characters such as '@' or ':' in it become
                // escapes (for example '@' becomes "%40") and do not break the URI's user-info and
                // host separation.
                connectionString = "mongodb://" + databaseUser + ":" + WebUtility.UrlEncode(databasePassword) + "@" + databaseHost + ":" + databasePort + "/" + databaseName;
            }
            else
            {
                TraceLogger.Error("Invalid database configuration.");
                return new Error(TestMonitorErrorCodes.InvalidDatabaseConfiguration);
            }

            // Because the current field value is the fallback, a later configuration without this
            // key keeps the previous timeout rather than resetting to 1440.
            CleanupTimeoutMinutes = ConfigurationManagerService.GetValue(section, "CleanupTimeoutMinutes", CleanupTimeoutMinutes);

            // A new client is built on every configuration call that gets this far, replacing the
            // previous client and collections.
            _client = new MongoClient(connectionString);
            _database = _client.GetDatabase(databaseName);
            _resultsCollection = _database.GetCollection<ResultModel>(MongoHelper.ResultsCollectionName);
            _stepsCollection = _database.GetCollection<StepModel>(MongoHelper.StepsCollectionName);
            _mongoHelper = new MongoHelper(_database, TraceLogger, _resultsCollection, _stepsCollection);

            // The connection check runs before migration and index creation; on error the method
            // returns early, so no indexes are created and the cleanup thread is not started.
            var error = _mongoHelper.TestMongoConnection(databaseUser);

            if (error != null)
            {
                return error;
            }

            // Migration runs before the indexes below are created, so indexes are built on the
            // migrated document shape.
            _mongoHelper.MigrateDatabase();

            // Each configuration re-issues every index; MongoDB accepts a request for an index
            // that already exists with the same keys without changing it.
            var stepNameIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.Name);
            _stepsCollection.Indexes.CreateOne(stepNameIndexKeys);

            var stepParentIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.ParentId);
            _stepsCollection.Indexes.CreateOne(stepParentIndexKeys);

            var stepResultIdIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.ResultId);
            _stepsCollection.Indexes.CreateOne(stepResultIdIndexKeys);

            var stepPathIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.Path);
            _stepsCollection.Indexes.CreateOne(stepPathIndexKeys);

            var stepPathIdsIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.PathIds);
            _stepsCollection.Indexes.CreateOne(stepPathIdsIndexKeys);

            var stepStartedAtIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.StartedAt);
            _stepsCollection.Indexes.CreateOne(stepStartedAtIndexKeys);

            var stepStatusIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.Status);
            _stepsCollection.Indexes.CreateOne(stepStatusIndexKeys);

            var stepTypeIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.StepType);
            _stepsCollection.Indexes.CreateOne(stepTypeIndexKeys);

            var stepUpdatedAtIndexKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.UpdatedAt);
            _stepsCollection.Indexes.CreateOne(stepUpdatedAtIndexKeys);

            var stepTotalTimeInSecondskeys = Builders<StepModel>.IndexKeys.Ascending(r => r.TotalTimeInSeconds);
            _stepsCollection.Indexes.CreateOne(stepTotalTimeInSecondskeys);

            // Indexes the nested StatusType inside Status, stored under the dotted path
            // Status.StatusType, separately from the index on the whole Status value.
            var stepStatusTypekeys = Builders<StepModel>.IndexKeys.Ascending(r => r.Status.StatusType);
            _stepsCollection.Indexes.CreateOne(stepStatusTypekeys);

            var stepStepIdKeys = Builders<StepModel>.IndexKeys.Ascending(r => r.StepId);
            _stepsCollection.Indexes.CreateOne(stepStepIdKeys);

            // Compound index on ResultId then StepId, for lookups that identify a step within a
            // particular result.
            var stepResultIdStepIdKeys = Builders<StepModel>.IndexKeys
                .Ascending(r => r.ResultId)
                .Ascending(r => r.StepId);

            _stepsCollection.Indexes.CreateOne(stepResultIdStepIdKeys);

            var resultProgramNameIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.ProgramName);
            _resultsCollection.Indexes.CreateOne(resultProgramNameIndexKeys);

            var resultStartedAtIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.StartedAt);
            _resultsCollection.Indexes.CreateOne(resultStartedAtIndexKeys);

            var resultStatusIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.Status);
            _resultsCollection.Indexes.CreateOne(resultStatusIndexKeys);

            var resultSystemIdIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.SystemId);
            _resultsCollection.Indexes.CreateOne(resultSystemIdIndexKeys);

            var resultHostNameIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.HostName);
            _resultsCollection.Indexes.CreateOne(resultHostNameIndexKeys);

            var resultUpdatedAtIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.UpdatedAt);
            _resultsCollection.Indexes.CreateOne(resultUpdatedAtIndexKeys);

            var resultOperatorIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.Operator);
            _resultsCollection.Indexes.CreateOne(resultOperatorIndexKeys);

            var resultSerialNumberIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.SerialNumber);
            _resultsCollection.Indexes.CreateOne(resultSerialNumberIndexKeys);

            var resultProductIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.Product);
            _resultsCollection.Indexes.CreateOne(resultProductIndexKeys);

            var resultTotalTimeInSecondsIndexKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.TotalTimeInSeconds);
            _resultsCollection.Indexes.CreateOne(resultTotalTimeInSecondsIndexKeys);

            // Mirrors the step index on Status.StatusType for results.
            var resultStatusTypeKeys = Builders<ResultModel>.IndexKeys.Ascending(r => r.Status.StatusType);
            _resultsCollection.Indexes.CreateOne(resultStatusTypeKeys);

            // Started only once every earlier step has succeeded; a later successful configuration
            // leaves the running thread as it is.
            StartThreads();
            // A null return reports that no error occurred.
            return null;
        }

        /// <summary>
        /// Starts the cleanup thread at most once; later successful configurations reach here but
        /// skip the start because the flag is already set.
        /// </summary>
        private void StartThreads()
        {
            if (!_threadsStarted)
            {
                // The flag is set only after Start returns, so if Start throws the flag stays
                // false.
                _cleanupThread.Start();
                _threadsStarted = true;
            }
        }

        /// <summary>
        /// Converts the message, creates the results, and publishes a response that reports partial
        /// success: created results and failed requests travel together.
        /// </summary>
        private void HandleCreateTestResults(GenericMessage message)
        {
            var request = message.ToTestMonitorCreateTestResultsRequest();
            // The returned value is the list of errors; the two out lists separate the results
            // that were created from the requests that failed.
            var results = CreateTestResults(request.Results, out List<ResultModel> createdResults, out List<ResultCreateRequest> failedResults);

            var resultResponses = createdResults.Select(m => m.ToResultResponse()).ToList();

            TestMonitorCreateTestResultsResponse response;
            // Any single failure marks the whole response with OneOrMoreErrorsOccurred while still
            // returning the created results; for example, three requests with one failure give two
            // Results, one Failed entry and the error code.
            if (failedResults.Any())
            {
                response = new TestMonitorCreateTestResultsResponse(request, new Error(TestMonitorErrorCodes.OneOrMoreErrorsOccurred))
                {
                    Results = resultResponses,
                    Failed = failedResults,
                    Errors = results
                };
            }
            else
            {
                // With no failures the response gets an empty Failed list and a null error rather
                // than leaving those unset.
                response = new TestMonitorCreateTestResultsResponse(request, resultResponses, new List<ResultCreateRequest>(), null);
            }
            PublishResponse(response);
        }

        /// <summary>
        /// Same pattern as HandleCreateTestResults, for updates of existing results.
        /// </summary>
        private void HandleUpdateTestResults(GenericMessage message)
        {
            var request = message.ToTestMonitorUpdateTestResultsRequest();

            // Replace and DetermineStatusFromSteps are passed through unchanged from the request
            // to UpdateResults.
            var results = UpdateResults(request.Results, request.Replace, request.DetermineStatusFromSteps, out List<ResultModel> updatedResults, out List<ResultUpdateRequest> failedResults);

            var resultResponses = updatedResults.Select(s => s.ToResultResponse()).ToList();

            TestMonitorUpdateTestResultsResponse response;
            // One failed update is enough to set OneOrMoreErrorsOccurred; the successfully updated
            // results are still returned alongside the failures and their errors.
            if (failedResults.Any())
            {
                response = new TestMonitorUpdateTestResultsResponse(request, new Error(TestMonitorErrorCodes.OneOrMoreErrorsOccurred))
                {
                    Results = resultResponses,
                    Failed = failedResults,
                    Errors = results
                };
            }
            else
            {
                response = new TestMonitorUpdateTestResultsResponse(request, resultResponses, new List<ResultUpdateRequest>(), null);
            }

            PublishResponse(response);
        }
    }
}
