/*
 * Wraps MongoDB driver calls on the test results and steps collections so that most operations
 * return an Error, null on success, instead of throwing. Each data operation picks the results or
 * steps collection from its generic type through GetCollectionForDatabaseObjectType. It then runs
 * the driver call as a delegate through HandleMongoOperation, which logs timeout, connection,
 * write and other Mongo exceptions and turns them into error codes. Find and FindAndProject first
 * build the query and count its matches in GetFindFluentAndCount, then apply any caller operations
 * and read the documents into a list. The database and both collections come from the constructor
 * and are shared by every call.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TestMonitor.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.TestMonitor
{
    /// <summary>
    /// This class provides simple APIs that provide IO handling around Mongo database operations, and error handling results.
    /// This is to remove boilerplate like try-catch when making calls to the database.
    /// </summary>
    internal class MongoHelper
    {
        /// <summary>
        /// Used only for database-level work: the usersInfo command in TestMongoConnection and the
        /// migration in MigrateDatabase.
        /// </summary>
        private readonly IMongoDatabase _database;
        private readonly ITraceLogger _traceLogger;
        /// <summary>
        /// GetCollectionForDatabaseObjectType hands these out to the generic operations:
        /// ResultModel maps to this field and StepModel to the next one.
        /// </summary>
        private readonly IMongoCollection<ResultModel> _resultsCollection;
        private readonly IMongoCollection<StepModel> _stepsCollection;

        /// <summary>
        /// Static and writable. They are passed only to MigrationManager; the collections used by
        /// the operations come from the constructor instead.
        /// </summary>
        public static string DataVersionCollectionName = "DataVersion";
        public static string ResultsCollectionName = "results";
        public static string StepsCollectionName = "steps";

        public MongoHelper(IMongoDatabase database, ITraceLogger traceLogger, IMongoCollection<ResultModel> resultsCollection, IMongoCollection<StepModel> stepsCollection)
        {
            _database = database;
            _traceLogger = traceLogger;
            _resultsCollection = resultsCollection;
            _stepsCollection = stepsCollection;
        }

        #region Service-level database operations

        /// <summary>
        /// Returns null when the commands succeed. Timeout and Mongo exceptions both map to
        /// InvalidDatabaseConfiguration; any other exception reaches the caller.
        /// </summary>
        public Error TestMongoConnection(string mongoUser)
        {
            try
            {
                // Perform a simple query to verify connection
                _database.RunCommand<BsonDocument>(new BsonDocument("usersInfo", mongoUser));
                _resultsCollection.Find(new BsonDocument());
                _stepsCollection.Find(new BsonDocument());
            }
            catch (Exception e) when (e is TimeoutException || e is MongoException)
            {
                _traceLogger.Error("Unable to connect to Mongo database. Please check TestMonitor.json in the Config directory: " + e.Message);
                return new Error(TestMonitorErrorCodes.InvalidDatabaseConfiguration);
            }
            return null;
        }

        public void MigrateDatabase()
        {
            var migrationManager = new MigrationManager(_traceLogger, _database, DataVersionCollectionName, ResultsCollectionName, StepsCollectionName);
            migrationManager.Migrate();
        }

        /// <summary>
        /// True only when id parses as a BSON ObjectId. The parsed value is discarded.
        /// </summary>
        public bool IsObjectIdValid(string id)
        {
            return ObjectId.TryParse(id, out ObjectId objectId);
        }

        /// <summary>
        /// This function is used to find a single item in the database when it's expected that a single item will
        /// be returned. If more than one item is matched, the first one is returned.
        /// </summary>
        public Error TryGetItemById<T>(string id, out T item) where T : ITestDataObject
        {
            // The lookup goes through Find, so a count query also runs and its totalCount is
            // ignored. A Find error is passed on with item left at default, and no match yields
            // InvalidId carrying the id.
            var filter = Builders<T>.Filter.Where(i => i.Id.Equals(id));
            Error error = Find(filter, out IEnumerable<T> items, out int totalCount);
            if (error != null)
            {
                item = default(T);
                return error;
            }

            item = items.FirstOrDefault();
            if (item == null)
            {
                return new Error(TestMonitorErrorCodes.InvalidId, id);
            }
            return null;
        }

        /// <summary>
        /// Same lookup as the overload above, but the filter is also handed back, and it is set
        /// even when the lookup fails. A caller can reuse it to update or delete the same document.
        /// </summary>
        public Error TryGetItemById<T>(string id, out T item, out FilterDefinition<T> filter) where T : ITestDataObject
        {
            filter = Builders<T>.Filter.Where(i => i.Id.Equals(id));
            Error error = Find(filter, out IEnumerable<T> items, out int totalCount);
            if (error != null)
            {
                item = default(T);
                return error;
            }

            item = items.FirstOrDefault();
            if (item == null)
            {
                return new Error(TestMonitorErrorCodes.InvalidId, id);
            }
            return null;
        }

        /// <summary>
        /// models is null when building or counting the query fails, and default when reading it
        /// fails. totalCount is 0 on a build or count failure.
        /// </summary>
        public Error Find<T>(FilterDefinition<T> filter, out IEnumerable<T> models, out int totalCount, FluentFindOperation<T, T> additionalOps = null) where T : ITestDataObject
        {
            Error error = GetFindFluentAndCount(filter, out IFindFluent<T, T> findFluent, out totalCount);
            if (error != null)
            {
                models = null;
                return error;
            }
            if (additionalOps != null)
            {
                // totalCount has already been taken from the bare filter. For example, with 250
                // matches and an additionalOps that applies Skip(0).Limit(50), models holds 50
                // documents while totalCount stays 250.
                findFluent = additionalOps(findFluent);
            }
            // The query runs here, inside the error handling, and its documents are read once
            // into a list.
            return HandleMongoOperation(new MongoOperation<IEnumerable<T>>(() => { return findFluent.ToList(); }), out models);
        }

        public Error FindAndProject<TDocument, TProjection>(FilterDefinition<TDocument> filter, ProjectionDefinition<TDocument, TProjection> projection, out IEnumerable<TProjection> models, out int totalCount, FluentFindOperation<TDocument, TProjection> additionalOps = null )
            where TDocument : ITestDataObject
        {
            // As in Find, the count ignores projection and additionalOps.
            Error error = GetFindFluentAndCount(filter, out IFindFluent<TDocument, TDocument> findFluent, out totalCount);
            if (error != null)
            {
                models = null;
                return error;
            }
            // The projection is applied before additionalOps, so the delegate works on the
            // projected fluent and can sort or page it.
            IFindFluent<TDocument, TProjection> projectFindFluent = findFluent.Project(projection);
            if (additionalOps != null)
            {
                projectFindFluent = additionalOps(projectFindFluent);
            }
            return HandleMongoOperation(new MongoOperation<IEnumerable<TProjection>>(() => { return projectFindFluent.ToList(); }), out models);
        }

        public Error InsertOne<T>(T item) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();

            var action = new MongoOperation<object>(() =>
            {
                // A document whose Id already exists fails with a DuplicateKey write error, which
                // HandleMongoOperation reports as InvalidId.
                collection.InsertOne(item);
                return null;
            });
            return HandleMongoOperation(action, out object unused);
        }

        public Error InsertMany<T>(IEnumerable<T> items) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();

            var action = new MongoOperation<object>(() =>
            {
                // Unordered, so the server still tries every document after one fails. Any
                // failures arrive as MongoBulkWriteException and are reported as MongoError.
                var options = new InsertManyOptions() { IsOrdered = false };
                collection.InsertMany(items, options);
                return null;
            });
            return HandleMongoOperation(action, out object unused);
        }

        public Error UpdateOne<T>(FilterDefinition<T> filter, UpdateDefinition<T> update, out UpdateResult result) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            // A filter that matches nothing is not an error: this returns null, and result reports
            // zero matched documents.
            return HandleMongoOperation(new MongoOperation<UpdateResult>(() => { return collection.UpdateOne(filter, update); }), out result);
        }

        /// <summary>
        /// Counts the documents matching filter. The overload below also passes CountOptions, such
        /// as a limit or skip, to the driver.
        /// </summary>
        public Error Count<T>(FilterDefinition<T> filter, out long result) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            return HandleMongoOperation(new MongoOperation<long>(() => { return collection.Count(filter); }), out result);
        }

        public Error Count<T>(FilterDefinition<T> filter, CountOptions countOptions, out long result) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            return HandleMongoOperation(new MongoOperation<long>(() => { return collection.Count(filter, countOptions); }), out result);
        }

        /// <summary>
        /// Has its own try/catch instead of using HandleMongoOperation. ReturnDocument.After makes
        /// model the updated document, and model stays default when nothing matches.
        /// </summary>
        public Error FindOneAndUpdate<T>(FilterDefinition<T> filter, UpdateDefinition<T> update, out T model) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            model = default(T);
            try
            {
                var options = new FindOneAndUpdateOptions<T>
                {
                    ReturnDocument = ReturnDocument.After
                };
                model = collection.FindOneAndUpdate(filter, update, options);
            }
            catch (TimeoutException e)
            {
                _traceLogger.Error("Connection to Mongo database timed out: " + e.Message);
                return new Error(TestMonitorErrorCodes.MongoConnectionTimedOut);
            }
            catch (MongoConnectionException e)
            {
                _traceLogger.Error("Mongo connection was interrupted: " + e.Message);
                return new Error(TestMonitorErrorCodes.MongoConnectionInterrupted);
            }
            catch (MongoWriteException)
            {
                return new Error(TestMonitorErrorCodes.InvalidId);
            }
            catch (MongoException e)
            {
                _traceLogger.Error("A Mongo-related error occurred: " + e.Message);
                return new Error(TestMonitorErrorCodes.MongoError);
            }

            return null;
        }

        public Error UpdateMany<T>(FilterDefinition<T> filter, UpdateDefinition<T> update, out UpdateResult result) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            return HandleMongoOperation(new MongoOperation<UpdateResult>(() => { return collection.UpdateMany(filter, update); }), out result);
        }

        /// <summary>
        /// With options left null the driver defaults apply; an UpdateOptions with IsUpsert set
        /// inserts replacement when nothing matches.
        /// </summary>
        public Error ReplaceOne<T>(FilterDefinition<T> filter, T replacement, out ReplaceOneResult result, UpdateOptions options = null) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            return HandleMongoOperation(new MongoOperation<ReplaceOneResult>(() => { return collection.ReplaceOne(filter, replacement, options); }), out result);
        }

        public Error FindOneAndDelete<T>(FilterDefinition<T> filter, out T model) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            // model is the deleted document, or default when the filter matched nothing.
            return HandleMongoOperation(new MongoOperation<T>(() => { return collection.FindOneAndDelete(filter); }), out model);
        }

        public Error DeleteOne<T>(FilterDefinition<T> filter, out DeleteResult result) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            // The number of removed documents is in result.DeletedCount; zero means no match and
            // is still a success.
            return HandleMongoOperation(new MongoOperation<DeleteResult>(() => { return collection.DeleteOne(filter); }), out result);
        }

        public Error DeleteMany<T>(FilterDefinition<T> filter, out DeleteResult result) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();
            return HandleMongoOperation(new MongoOperation<DeleteResult>(() => { return collection.DeleteMany(filter); }), out result);
        }
        #endregion

        #region Base database calls

        /// <summary>
        /// This method is used for every Mongo operation to abstract out repeated error handling code from the calling code.
        /// This way, the calling method doesn't need to worry about error handling and exception catching. 
        /// </summary>
        public Error HandleMongoOperation<T>(MongoOperation<T> action, out T result)
        {
            // The catch order is required. MongoConnectionException, MongoWriteException and
            // MongoBulkWriteException derive from MongoException, so they must come before it.
            // Every failure sets result to default, and exceptions of any other type reach the
            // caller.
            try
            {
                result = action();
                return null;
            }
            catch (TimeoutException e)
            {
                _traceLogger.Error("Connection to Mongo database timed out: " + e.Message);
                result = default(T);
                return new Error(TestMonitorErrorCodes.MongoConnectionTimedOut);
            }
            catch (MongoConnectionException e)
            {
                _traceLogger.Error("Mongo connection was interrupted: " + e.Message);
                result = default(T);
                return new Error(TestMonitorErrorCodes.MongoConnectionInterrupted);
            }
            catch (MongoWriteException e)
            {
                _traceLogger.Error("A Mongo write failed: " + e.WriteError.Message);
                result = default(T);
                // For example, inserting a second document with an existing Id gives a
                // DuplicateKey category and InvalidId. Any other write category gives MongoError.
                if(e.WriteError.Category.Equals(ServerErrorCategory.DuplicateKey))
                {
                    return new Error(TestMonitorErrorCodes.InvalidId);
                }
                return new Error(TestMonitorErrorCodes.MongoError);
            }
            catch (MongoBulkWriteException e)
            {
                // Joins the message of each failed document, separated by "; ", into one log line.
                _traceLogger.Error("A Mongo bulk-write failed: " + string.Join("; ", e.WriteErrors.Select(writeError => writeError.Message)));
                result = default(T);
                return new Error(TestMonitorErrorCodes.MongoError);
            }
            catch (MongoException e)
            {
                _traceLogger.Error("A Mongo-related error occurred: " + e.Message);
                result = default(T);
                return new Error(TestMonitorErrorCodes.MongoError);
            }
        }

        /// <summary>
        /// Builds the find fluent for filter, then counts its matches, each step under
        /// HandleMongoOperation. On either failure findFluent is null and totalCount is 0.
        /// </summary>
        private Error GetFindFluentAndCount<T>(FilterDefinition<T> filter, out IFindFluent<T, T> findFluent, out int totalCount) where T : ITestDataObject
        {
            var collection = GetCollectionForDatabaseObjectType<T>();

            var action = new MongoOperation<IFindFluent<T, T>>(() =>
            {
                return collection.Find(filter);
            });
            Error error = HandleMongoOperation(action, out findFluent);
            if (error != null)
            {
                totalCount = 0;
                findFluent = null;
                return error;
            }

            // Count runs a separate query after Find, with the same error handling. The cast to int
            // overflows for more than int.MaxValue matches.
            var countFluent = findFluent;
            // The lambda captures the local copy because C# does not let a lambda use an out
            // parameter.
            error = HandleMongoOperation(new MongoOperation<long>(() => { return countFluent.Count(); }), out long count);
            if (error != null)
            {
                totalCount = 0;
                findFluent = null;
                return error;
            }
            totalCount = (int) count;

            return null;
        }

        /// <summary>
        /// Maps the generic type to one of the two injected collections. Any other type gets null.
        /// </summary>
        private IMongoCollection<T> GetCollectionForDatabaseObjectType<T>() where T : ITestDataObject
        {
            if (typeof(T) == typeof(StepModel))
            {
                return _stepsCollection as IMongoCollection<T>;
            }
            if (typeof(T) == typeof(ResultModel))
            {
                return _resultsCollection as IMongoCollection<T>;
            }
            return null;
        }
        #endregion
    }
}
