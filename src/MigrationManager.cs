using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TestMonitor.Extensions;
using NationalInstruments.Skyline.TestMonitor.Model;
using NationalInstruments.Skyline.TestMonitor.Model.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.TestMonitor
{
    public class MigrationManager : DataMigrationManager
    {
        private readonly string _resultsCollectionName;
        private readonly string _stepsCollectionName;
        private readonly ITraceLogger _traceLogger;
        private readonly IMongoDatabase _database;
        private readonly IMongoCollection<DataVersionModel> _dataVersionCollection;
        private readonly IMongoCollection<BsonDocument> _resultsCollection;
        private readonly IMongoCollection<BsonDocument> _stepsCollection;
        private readonly Dictionary<int, Func<int>> _migrations;
        private readonly TracePoint _migrationTracePoint;

        /// <summary>
        /// This must equal the value returned by the last migration in _migrations.
        /// </summary>
        public override int LatestVersion { get; } = 4;

        public MigrationManager(ITraceLogger traceLogger, IMongoDatabase database, string dataVersionCollectionName, string resultsCollectionName, string stepsCollectionName)
        {
            _traceLogger = traceLogger;
            _migrationTracePoint = _traceLogger.MakeTracePoint("DatabaseMigration");
            _database = database;
            _resultsCollectionName = resultsCollectionName;
            _stepsCollectionName = stepsCollectionName;
            _dataVersionCollection = _database.GetCollection<DataVersionModel>(dataVersionCollectionName);
            _resultsCollection = _database.GetCollection<BsonDocument>(_resultsCollectionName);
            _stepsCollection = _database.GetCollection<BsonDocument>(_stepsCollectionName);

            // Each key is the version a migration starts from, and each function returns the
            // version it reaches. Keys must run 0 to LatestVersion minus 1 with no gaps. Any other
            // version gets null from GetMigration.
            _migrations = new Dictionary<int, Func<int>>() {
                { 0, RunMigrationZero},
                { 1, RunMigrationOne },
                { 2, RunMigrationTwo },
                { 3, RunMigrationThree }
            };
        }

        public override int GetCurrentVersion()
        {
            var filter = Builders<DataVersionModel>.Filter.Empty;
            // All version records are loaded and sorted in memory. The one with the newest
            // timestamp wins, so the most recent UpdateVersion call decides the version even if it
            // is lower than an earlier one.
            var latestVersion = _dataVersionCollection.Find(filter).ToEnumerable().OrderByDescending(t => t.Timestamp).FirstOrDefault();
            if (latestVersion == null)
            {
                _traceLogger.Log(_migrationTracePoint, "No data model version found.  Assuming version 0.");
                // An empty version collection is treated as version 0, so every migration runs
                // from the start.
                return 0;
            }

            _traceLogger.Log(_migrationTracePoint, $"Data model version {latestVersion.Version}.");
            return latestVersion.Version;
        }

        public override void UpdateVersion(int version)
        {
            _traceLogger.Log(_migrationTracePoint, $"Updating Data model version to {version}.");
            DataVersionModel dataModel = new DataVersionModel
            {
                Id = ObjectId.GenerateNewId().ToString(),
                Timestamp = DateTime.UtcNow,
                Version = version
            };
            _dataVersionCollection.InsertOne(dataModel);
        }

        /// <summary>
        /// Get Migration for specifide version number.
        /// </summary>
        /// <param name="version">version we are trying to upgrade to</param>
        /// <returns>Func<int></returns>
        public override Func<int> GetMigration(int version)
        {
            if (_migrations.TryGetValue(version, out var migration))
            {
               return migration;
            }
            return null;
        }

        public override void HandleDowngrade()
        {
            // LatestVersion is what this code supports. The stored data is newer, so it is moved
            // aside rather than converted, and the version is then stamped back to LatestVersion.
            _traceLogger.Log(_migrationTracePoint, $"Handling data model version downgrade to {LatestVersion}.");
            BackupCollection(_resultsCollectionName);
            BackupCollection(_stepsCollectionName);
            UpdateVersion(LatestVersion);
        }

        /// <summary>
        /// Backups collection by renaming them with datastamp
        /// </summary>
        /// <param name="collectionName"></param>
        private void BackupCollection(string collectionName)
        {
            _traceLogger.Log(_migrationTracePoint, "Backing up collections.");
            // determine if the collections exist with the expected names, backup if they do
            var filter = Builders<BsonDocument>.Filter.Eq("name", collectionName);
            // Renaming a missing collection would fail, so a collection that does not exist is
            // skipped.
            if (_database.ListCollections(new ListCollectionsOptions { Filter = filter }).ToEnumerable().Any())
            {
                // The timestamp is formatted with the process culture, so the backup name varies
                // by locale and holds a new value on each downgrade. After the rename the original
                // collection name no longer exists until it is written to again.
                _database.RenameCollection(collectionName, $"{collectionName}_backup_{DateTime.UtcNow}");
            }
        }

        /// <summary>
        /// Migration to add ParentPath and ParentPathIds to Steps collection
        /// </summary>
        /// <returns>The version number of the migration</returns>
        private int RunMigrationZero()
        {
            _traceLogger.Log(_migrationTracePoint, "Migrating to data model version 1...");
            // Top-level steps have ParentId RootStepId. With a null resultId the first pass matches
            // root steps across every result, and deeper calls then narrow the search to one
            // result.
            RecursivelyUpdateStepPaths(null, TestMonitorService.RootStepId, TestMonitorService.RootStepId, new List<string> { TestMonitorService.RootStepId });
            _traceLogger.Log(_migrationTracePoint, "Done migrating to data model version 1.");
            return 1;
        }

        /// <summary>
        /// Migration to create a new Results HostName field
        /// </summary>
        /// <returns>The version number of the migration</returns>
        private int RunMigrationOne()
        {
            _traceLogger.Log(_migrationTracePoint, "Migrating to data model version 2...");
            CreateNewField(_resultsCollection, nameof(ResultModel.HostName), (string)null);
            _traceLogger.Log(_migrationTracePoint, "Done migrating to data model version 2.");
            return 2;
        }

        /// <summary>
        /// Migration to create a new Results StatusTypeSummary field
        /// </summary>
        /// <returns>The version number of the migration</returns>
        private int RunMigrationTwo()
        {
            _traceLogger.Log(_migrationTracePoint, "Migrating to data model version 3...");
            AddStatusTypeSummary();
            _traceLogger.Log(_migrationTracePoint, "Done migrating to data model version 3.");
            return 3;
        }

        /// <summary>
        /// Migration to create a new Results Product field and
        /// convert property nitmPartNumber to Product.
        /// </summary>
        /// <returns>The version number of the migration</returns>
        private int RunMigrationThree()
        {
            _traceLogger.Log(_migrationTracePoint, "Migrating to data model version 4...");
            CreateNewField(_resultsCollection, nameof(ResultModel.Product), (string)null);
            ExtractProductFromProperty();
            _traceLogger.Log(_migrationTracePoint, "Done migrating to data model version 4.");
            return 4;
        }

        /// <summary>
        /// Only set the path and path ids for all of the steps because results have not been introduced yet.  This function is
        /// to modify the collection slightly to match a new model.  This is migration zero.
        /// </summary>
        /// <param name="resultId">The parent of the current step</param>
        /// <param name="parentId">The parent id of the current step</param>
        /// <param name="parentPath">The path from root to the parent of the current step</param>
        /// <param name="parentIds">The list of ids from the root to the parent of the current step</param>
        public void RecursivelyUpdateStepPaths(string resultId, string parentId, string parentPath, List<string> parentIds)
        {
            _traceLogger.Log(_migrationTracePoint, $"Recursively updating step paths for steps with parentId {parentId}.");
            // find all of the steps that have a given result parent, this recursively calls this function
            var stepsFilter = Builders<BsonDocument>.Filter.Eq(nameof(StepModel.ParentId), parentId);
            // Step ids are only matched within a result, so every call below the root level must
            // also filter by ResultId.
            if (!string.IsNullOrEmpty(resultId))
            {
                stepsFilter &= Builders<BsonDocument>.Filter.Eq(nameof(StepModel.ResultId), resultId);
            }
            foreach (var step in _stepsCollection.Find(stepsFilter).ToEnumerable())
            {
                _traceLogger.Log(_migrationTracePoint, $"Updating step paths for result {step.GetElement(nameof(StepModel.ResultId)).Value} step {step.GetElement(nameof(StepModel.StepId)).Value}.");
                // find the current parent step and update the path
                var filter = Builders<BsonDocument>.Filter.Eq(nameof(StepModel.StepId), step.GetElement(nameof(StepModel.StepId)).Value.ToString());
                filter &= Builders<BsonDocument>.Filter.Eq(nameof(StepModel.ResultId), step.GetElement(nameof(StepModel.ResultId)).Value.ToString());
                var update = Builders<BsonDocument>.Update
                    .Set(nameof(StepModel.Path), $"{parentPath}.{step.GetElement(nameof(StepModel.Name)).Value.ToString()}")
                    .Set(nameof(StepModel.PathIds), new List<string>(parentIds) { step.GetElement(nameof(StepModel.StepId)).Value.ToString() });
                _stepsCollection.UpdateOne(filter, update);
                // recursively call the next step and pass it the path and path ids list
                RecursivelyUpdateStepPaths(step.GetElement(nameof(StepModel.ResultId)).Value.ToString(),
                    step.GetElement(nameof(StepModel.StepId)).Value.ToString(),
                    $"{parentPath}.{step.GetElement(nameof(StepModel.Name)).Value.ToString()}",
                    new List<string>(parentIds) { step.GetElement(nameof(StepModel.StepId)).Value.ToString() });
            }
        }

        /// <summary>
        /// Create new field in every document of the given collection with the given default value
        /// </summary>
        private void CreateNewField<T> (IMongoCollection<BsonDocument> collection, string fieldName, T defaultValue)
        {
            var filter = Builders<BsonDocument>.Filter.Empty;
            // The field is overwritten in every document, including any that already hold a value,
            // so running this a second time resets the field to its default.
            var update = Builders<BsonDocument>.Update.Set(fieldName, defaultValue);
            collection.UpdateMany(filter, update);
        }

        /// <summary>
        /// Returns true if the given result and step id matches any child steps
        /// </summary>
        /// <param name="resultId">Result id</param>
        /// <param name="stepId">Step id</param>
        /// <returns>Whether the given step has any children</returns>
        private bool HasAnyChildren (string resultId, string stepId)
        {
            var stepFilter = Builders<BsonDocument>.Filter.Eq(nameof(StepModel.ParentId), stepId);
            stepFilter &= Builders<BsonDocument>.Filter.Eq(nameof(StepModel.ResultId), resultId);
            var options = new CountOptions
            {
                Limit = 1
            };
            // A limit of one stops the count after the first match, which is enough to answer
            // whether any child exists.
            return _stepsCollection.Count(stepFilter, options) > 0;
        }

        /// <summary>
        /// Adds StatusTypeSummary field to the Result collection
        /// by querying the step collection for child steps
        /// </summary>
        private void AddStatusTypeSummary()
        {
            // get all result IDs
            var resultFilter = Builders<BsonDocument>.Filter.Where(_ => true);
            // ToList loads every result id into memory before any writes are issued.
            foreach (var result in _resultsCollection
                .Find(resultFilter)
                .Project<ResultIdModel>(ResultIdModel.ProjectionString)
                .ToList())
            {
                _traceLogger.Log(_migrationTracePoint, $"Adding StatusTypeSummary for ResultId {result.Id}.");
                var statusTypeSummary = ResultModel.CreateEmptyStatusTypeSummary();

                var stepFilter = Builders<BsonDocument>.Filter.Eq(nameof(StepModel.ResultId), result.Id);
                // get all steps that match result id
                // see if each step has child steps
                // if not child steps exist, add it to the status type summary
                foreach (var step in _stepsCollection
                    .Find(stepFilter)
                    .Project<StepStatusModel>(StepStatusModel.ProjectionString)
                    .ToList())
                {
                    // This issues one count query per step, so the cost grows with the number of
                    // steps in each result.
                    if (!HasAnyChildren(step.ResultId, step.StepId))
                    {
                        // Only leaf steps are counted, so a parent step and its children are not
                        // both tallied. For example, a sequence step with three passing children
                        // adds three to the passed count, not four.
                        statusTypeSummary[step.Status.StatusType]++;
                    }
                }

                // update result status type summary
                var resultUpdateFilter = Builders<BsonDocument>.Filter.Eq("_id", result.Id);
                var resultUpdate = Builders<BsonDocument>.Update.Set(nameof(ResultModel.StatusTypeSummary), statusTypeSummary.ToStringKeyStatusTypeSummary());
                // The write completes before the loop moves on, and a failure ends the migration
                // before its version number is recorded.
                _resultsCollection.UpdateOne(resultUpdateFilter, resultUpdate);
            }
        }

        /// <summary>
        /// Get nitmPartNumber from properties and add it to the Product
        /// </summary>
        private void ExtractProductFromProperty()
        {
            var resultFilter = Builders<BsonDocument>.Filter.Exists($"{nameof(ResultModel.Properties)}.nitmPartNumber");
            foreach (var result in _resultsCollection
                .Find(resultFilter)
                .Project<ProductConversionModel>(ProductConversionModel.ProjectionString)
                .ToEnumerable())
            {
                // A result that already has a Product keeps it, and its nitmPartNumber property is
                // then left in place. The filter only guarantees the key exists, so the value read
                // here is whatever that property held.
                if (result.Properties.TryGetValue("nitmPartNumber", out var product) && string.IsNullOrEmpty(result.Product))
                {
                    result.Product = product;
                    // The property is removed from the local copy, and the whole Properties map is
                    // then written back, so the stored map loses only this key.
                    result.Properties.Remove("nitmPartNumber");

                    var resultUpdateFilter = Builders<BsonDocument>.Filter.Eq("_id", result.Id);
                    var resultUpdate = Builders<BsonDocument>.Update
                        .Set(nameof(ResultModel.Product), result.Product)
                        .Set(nameof(ResultModel.Properties), result.Properties);
                    // As with the status summary writes, each update completes before the next,
                    // so migration four reports completion only after every write has landed.
                    _resultsCollection.UpdateOne(resultUpdateFilter, resultUpdate);
                }
            }
        }
    }
}
