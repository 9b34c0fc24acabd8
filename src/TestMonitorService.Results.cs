/*
 * Stores, changes, removes and searches test result records in MongoDB for the test monitor
 * service. Updates and deletes run under the shared _lock, so writes made by these methods don't
 * interleave. A batch never stops on a failed item: each failure is added as an inner error of one
 * ErrorEntry, and the request or id is listed separately. A single update gathers every supplied
 * field into one update definition, applies it with FindOneAndUpdate and then broadcasts the
 * record it returns. Queries AND together one filter clause per populated criterion and pass the
 * result, with an optional sort, to SkipAndLimitFind for paging.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TestMonitor.Model;

namespace NationalInstruments.Skyline.TestMonitor
{
    public partial class TestMonitorService : ManagedServiceBase
    {
        /// <summary>
        /// Runs UpdateResult on each request in order and sorts each into a success or a failure. A
        /// request fails when UpdateResult returns an error, or when it returns no error and no
        /// model, meaning no record had that id. Returns null when every request succeeded,
        /// including an empty input, which yields null and two empty lists.
        /// </summary>
        internal ErrorEntry UpdateResults(List<ResultUpdateRequest> updates,
            bool replace,
            bool determineStatusFromSteps,
            out List<ResultModel> updatedResultModels,
            out List<ResultUpdateRequest> failedUpdateRequests)
        {
            updatedResultModels = new List<ResultModel>();
            failedUpdateRequests = new List<ResultUpdateRequest>();

            TraceLogger.Log(_infoPoint, "Received result update request");

            ErrorEntry errorEntry = null;

            // The lock is held for the whole batch; UpdateResult takes the same lock again, which
            // works because a C# lock can be re-entered by the thread that already holds it.
            lock (_lock)
            {
                foreach (ResultUpdateRequest updateRequest in updates)
                {
                    ResultModel updatedResultModel;
                    Error updateError = UpdateResult(updateRequest, replace, determineStatusFromSteps, out updatedResultModel);

                    if (updateError != null)
                    {
                        errorEntry = AddErrorToInnerErrors(errorEntry, updateError);
                        failedUpdateRequests.Add(updateRequest);
                    }
                    else if (updatedResultModel == null)
                    {
                        // No error but no model means the filter matched nothing, so this case is
                        // reported as InvalidId for that id.
                        errorEntry = AddErrorToInnerErrors(errorEntry, new Error(TestMonitorErrorCodes.InvalidId, updateRequest.Id));
                        failedUpdateRequests.Add(updateRequest);
                    }
                    else
                    {
                        updatedResultModels.Add(updatedResultModel);
                    }
                }
            }
            return errorEntry;
        }

        /// <summary>
        /// Builds a single update from the request. UpdatedAt is always set to now, and every other
        /// field is set only when the request carries a value. For example, a request with only
        /// Operator set changes just Operator and UpdatedAt. Status or total-time errors return
        /// before the database is touched, and updatedResultModel then stays null.
        /// </summary>
        internal Error UpdateResult(ResultUpdateRequest updateRequest, bool replace, bool determineStatusFromSteps,
            out ResultModel updatedResultModel)
        {
            lock (_lock)
            {
                TraceLogger.Log(_infoPoint, $"Updating test result {updateRequest.Id}.");
                updatedResultModel = null;
                var filter = Builders<ResultModel>.Filter.Where(r => r.Id.Equals(updateRequest.Id));

                var updateDefinitions = Builders<ResultModel>.Update
                                                             .Set(r => r.UpdatedAt, DateTime.UtcNow);

                if (updateRequest.ProgramName != null)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.ProgramName, updateRequest.ProgramName);
                }

                // DateTime.MinValue counts as "not supplied", so a default StartedAt leaves the
                // stored start time unchanged.
                if (updateRequest.StartedAt != DateTime.MinValue)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.StartedAt, updateRequest.StartedAt);
                }

                // Holds the effective status, which may come from the steps, so the total-time
                // branch below sees the same status that is written.
                Status status = updateRequest.Status;
                // With determineStatusFromSteps set, the request's own Status is ignored and
                // replaced by the one DetermineStatusForUpdateRequest derives; a failure there
                // aborts the whole update.
                if (determineStatusFromSteps)
                {
                    Status determinedStatus;
                    Error determineStatusError = DetermineStatusForUpdateRequest(updateRequest, out determinedStatus);
                    if (determineStatusError != null)
                    {
                        return determineStatusError;
                    }
                    updateDefinitions = updateDefinitions.Set(r => r.Status, determinedStatus);
                    status = determinedStatus;
                }
                else if (updateRequest.Status != null)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.Status, updateRequest.Status);
                }

                if (updateRequest.SystemId != null)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.SystemId, updateRequest.SystemId);
                }

                if (updateRequest.HostName != null)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.HostName, updateRequest.HostName);
                }

                if (updateRequest.Operator != null)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.Operator, updateRequest.Operator);
                }

                if (updateRequest.SerialNumber != null)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.SerialNumber, updateRequest.SerialNumber);
                }

                if (updateRequest.Product != null)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.Product, updateRequest.Product);
                }

                // A positive total time from the caller wins; zero or a negative value means "not
                // supplied". Without one, a terminal effective status makes the time computed from
                // this result's stored steps. A non-terminal status leaves the stored value
                // unchanged.
                if (updateRequest.TotalTimeInSeconds > 0)
                {
                    updateDefinitions = updateDefinitions.Set(r => r.TotalTimeInSeconds, updateRequest.TotalTimeInSeconds);
                }
                else if ((status != null) && IsTerminal(status.StatusType))
                {
                    Error totalTimeError = CalculateTotalTimeFromSteps(updateRequest.Id, out double totalTimeInSeconds);
                    if (totalTimeError != null)
                    {
                        return totalTimeError;
                    }
                    updateDefinitions = updateDefinitions.Set(r => r.TotalTimeInSeconds, totalTimeInSeconds);
                }

                if (updateRequest.Keywords != null)
                {
                    // Replace overwrites the whole array. Merge uses AddToSetEach, which appends
                    // only values not already present, so merging ["a","b"] into ["b","c"] gives
                    // ["b","c","a"].
                    if (replace)
                    {
                        TraceLogger.Log(_infoPoint, $"Replacing test result's keywords: {String.Join(", ", updateRequest.Keywords.Select(keyword => $"\"{keyword}\""))}.");
                        updateDefinitions = updateDefinitions.Set(r => r.Keywords, updateRequest.Keywords);
                    }
                    else
                    {
                        TraceLogger.Log(_infoPoint, $"Merging test result's keywords: {String.Join(", ", updateRequest.Keywords.Select(keyword => $"\"{keyword}\""))}.");
                        updateDefinitions = updateDefinitions.AddToSetEach(r => r.Keywords, updateRequest.Keywords);
                    }
                }

                if (updateRequest.Properties != null)
                {
                    // Properties are folded in by BuildPropertyUpdateDefinition, which gets the
                    // replace flag and the request's Product and returns the extended definition.
                    updateDefinitions = BuildPropertyUpdateDefinition(updateRequest.Properties, updateRequest.Product, replace, updateDefinitions);
                }

                if (updateRequest.FileIds != null)
                {
                    // Same replace-or-merge rule as keywords: replace overwrites the stored file
                    // id list, and merge adds only ids that are missing.
                    if (replace)
                    {
                        TraceLogger.Log(_infoPoint, $"Replacing test result's file ids: {String.Join(", ", updateRequest.FileIds.Select(fileId => $"\"{fileId}\""))}.");
                        updateDefinitions = updateDefinitions.Set(r => r.FileIds, updateRequest.FileIds);
                    }
                    else
                    {
                        TraceLogger.Log(_infoPoint, $"Merging test result's file ids: {String.Join(", ", updateRequest.FileIds.Select(fileId => $"\"{fileId}\""))}.");
                        updateDefinitions = updateDefinitions.AddToSetEach(r => r.FileIds, updateRequest.FileIds);
                    }
                }

                // update database and get updated results back
                Error updateError =
                    _mongoHelper.FindOneAndUpdate(filter, updateDefinitions, out updatedResultModel);

                // The broadcast goes out only when a document matched, and it is sent while the
                // lock is still held.
                if (updatedResultModel != null)
                {
                    // publish message containing updated result
                    PublishBroadcast(
                            new TestMonitorResultsUpdatedBroadcast(new List<ResultResponse>
                                                                     {updatedResultModel.ToResultResponse()}));
                }
                
                // A null error with a null model is how a missing id reaches UpdateResults, which
                // turns it into InvalidId.
                return updateError;
            }
        }

        /// <summary>
        /// Removes each result by id with FindOneAndDelete and, when deleteSteps is set, deletes
        /// every step whose ResultId matches. A database error or no match puts the id in
        /// failedToDeleteResultIds. A duplicate id is deleted on its first occurrence and reported
        /// as InvalidId on the second.
        /// </summary>
        internal ErrorEntry DeleteResults(List<string> ids, bool deleteSteps, out List<ResultModel> deletedResults, out List<string> failedToDeleteResultIds)
        {
            TraceLogger.Log(_infoPoint, $"Received a request to delete {ids.Count} test results");
            deletedResults = new List<ResultModel>();
            failedToDeleteResultIds = new List<string>();
            ErrorEntry errorEntry = null;

            lock (_lock)
            {
                foreach (string id in ids)
                {
                    FilterDefinition<ResultModel> filter =
                        Builders<ResultModel>.Filter.Where(r => r.Id.Equals(id));

                    ResultModel deleteResult;
                    Error deleteError =
                        _mongoHelper.FindOneAndDelete(filter, out deleteResult);

                    if (deleteError == null)
                    {
                        // The delete succeeded but matched nothing, so the id is reported as
                        // InvalidId and step deletion is skipped.
                        if (deleteResult == null)
                        {
                            failedToDeleteResultIds.Add(id);
                            errorEntry = AddErrorToInnerErrors(errorEntry, new Error(TestMonitorErrorCodes.InvalidId, id));
                            continue;
                        }
                        deletedResults.Add(deleteResult);

                        // Steps are removed only after their result was actually deleted, so a bad
                        // id never removes steps.
                        if (deleteSteps)
                        {
                            FilterDefinition<StepModel> stepFilter =
                                Builders<StepModel>.Filter.Where(r => r.ResultId.Equals(id));

                            DeleteResult deleteStepsResult;
                            Error deleteStepsError =
                                _mongoHelper.DeleteMany(stepFilter, out deleteStepsResult);

                            // The result itself is already gone, so it stays in deletedResults and
                            // out of the failed list; only the step error is recorded.
                            if (deleteStepsError != null)
                            {
                                errorEntry = AddErrorToInnerErrors(errorEntry, deleteStepsError);
                            }
                        }
                    }
                    else
                    {
                        failedToDeleteResultIds.Add(id);
                        errorEntry = AddErrorToInnerErrors(errorEntry, deleteError);
                        continue;
                    }
                }
            }

            // publish message containing deleted results
            if (deletedResults.Any())
            {
                // One broadcast covers the whole batch and is sent after the lock is released;
                // nothing is published when no result was deleted.
                PublishBroadcast(
                    new TestMonitorResultsDeletedBroadcast(
                        deletedResults.Select(r => r.ToResultResponse()).ToList()));
            }
            return errorEntry;
        }

        /// <summary>
        /// Empty filters match every document. Results are removed first, then steps. If removing
        /// results fails, its error is returned and the steps are left untouched; no broadcast is
        /// sent.
        /// </summary>
        internal Error DeleteAllResults()
        {
            TraceLogger.Log(_infoPoint, "Deleting all tracked results");
            var resultFilter = Builders<ResultModel>.Filter.Empty;
            var stepFilter = Builders<StepModel>.Filter.Empty;
            lock (_lock)
            {
                DeleteResult deleteResult;
                Error error = _mongoHelper.DeleteMany(resultFilter, out deleteResult);
                if (error != null)
                {
                    return error;
                }

                return _mongoHelper.DeleteMany(stepFilter, out deleteResult);
            }
        }

        /// <summary>
        /// The filter starts empty, which matches everything, and each populated criterion ANDs
        /// another clause onto it. Any failure while building a time filter returns at once with
        /// resultModels null and totalCount 0. A null query returns an unfiltered, unsorted page.
        /// </summary>
        internal Error QueryResults(ResultQuery query, int skip, int take, out IEnumerable<ResultModel> resultModels,
            out int totalCount)
        {
            TraceLogger.Log(_infoPoint, "Received query results request");

            FilterDefinition<ResultModel> filter = Builders<ResultModel>.Filter.Empty;

            if (query == null)
            {
                return SkipAndLimitFind(filter, skip, take, out resultModels, out totalCount, null);
            }

            // Handle Updated At queries
            if (query.UpdatedAtQuery != null)
            {
                FilterDefinition<ResultModel> updatedAtFilter;
                Error updatedAtQueryError = TryGenerateMongoUpdatedAtQuery(query.UpdatedAtQuery, out updatedAtFilter);
                if (updatedAtQueryError != null)
                {
                    resultModels = null;
                    totalCount = 0;
                    return updatedAtQueryError;
                }
                // Combining with & means an explicit UpdatedAtQuery and an UpdatedWithin window
                // must both hold.
                filter = filter & updatedAtFilter;
            }

            // Handle Started At queries
            if (query.StartedAtQuery != null)
            {
                FilterDefinition<ResultModel> startedAtFilter;
                Error startedAtQueryError = TryGenerateMongoStartedAtQuery(query.StartedAtQuery, out startedAtFilter);
                if (startedAtQueryError != null)
                {
                    resultModels = null;
                    totalCount = 0;
                    return startedAtQueryError;
                }
                filter = filter & startedAtFilter;
            }

            // The relative window becomes absolute: GetRelativeTime gives the start, and UtcNow
            // read here gives the end, as a Since/Until pair. For example, a computed 10:00 at
            // 10:30 matches results started in that half hour.
            if (query.StartedWithin != null)
            {
                DateTime calculatedTime;
                Error relativeTimeError = GetRelativeTime(query.StartedWithin, out calculatedTime);
                if (relativeTimeError != null)
                {
                    resultModels = null;
                    totalCount = 0;
                    return relativeTimeError;
                }

                List<TimeQuery> timeQuery = new List<TimeQuery>
                {
                    new TimeQuery
                    {
                        Operation = QueryOperator.Since,
                        ComparisonValue = calculatedTime
                    },
                    new TimeQuery
                    {
                        Operation = QueryOperator.Until,
                        ComparisonValue = DateTime.UtcNow
                    }
                };
                FilterDefinition<ResultModel> startedAtFilter;
                relativeTimeError = TryGenerateMongoStartedAtQuery(timeQuery, out startedAtFilter);
                if (relativeTimeError != null)
                {
                    resultModels = null;
                    totalCount = 0;
                    return relativeTimeError;
                }
                filter = filter & startedAtFilter;
            }

            // Same conversion as StartedWithin, applied to UpdatedAt.
            if (query.UpdatedWithin != null)
            {
                DateTime calculatedTime;
                Error relativeTimeError = GetRelativeTime(query.UpdatedWithin, out calculatedTime);
                if (relativeTimeError != null)
                {
                    resultModels = null;
                    totalCount = 0;
                    return relativeTimeError;
                }

                List<TimeQuery> timeQuery = new List<TimeQuery>
                {
                    new TimeQuery
                    {
                        Operation = QueryOperator.Since,
                        ComparisonValue = calculatedTime
                    },
                    new TimeQuery
                    {
                        Operation = QueryOperator.Until,
                        ComparisonValue = DateTime.UtcNow
                    }
                };
                FilterDefinition<ResultModel> updatedAtFilter;
                relativeTimeError = TryGenerateMongoUpdatedAtQuery(timeQuery, out updatedAtFilter);
                if (relativeTimeError != null)
                {
                    resultModels = null;
                    totalCount = 0;
                    return relativeTimeError;
                }
                filter = filter & updatedAtFilter;
            }

            // Handle Ids
            if (!IsNullOrEmpty(query.Ids))
            {
                // Within one list a record matches if its value equals any listed value; different
                // criteria are ANDed with each other.
                filter = filter & Builders<ResultModel>.Filter.Where(q => query.Ids.Contains(q.Id));
            }

            // Handle Names
            if (!IsNullOrEmpty(query.ProgramNames))
            {
                filter = filter & Builders<ResultModel>.Filter.Where(q => query.ProgramNames.Contains(q.ProgramName));
            }

            // Handle System Ids
            if (!IsNullOrEmpty(query.SystemIds))
            {
                filter = filter & Builders<ResultModel>.Filter.Where(q => query.SystemIds.Contains(q.SystemId));
            }

            // Handle Hosts
            if (!IsNullOrEmpty(query.HostNames))
            {
                filter = filter & Builders<ResultModel>.Filter.Where(q => query.HostNames.Contains(q.HostName));
            }

            // Handle Operator
            if (!IsNullOrEmpty(query.Operators))
            {
                filter = filter & Builders<ResultModel>.Filter.Where(q => query.Operators.Contains(q.Operator));
            }

            // Handle Serial Number
            if (!IsNullOrEmpty(query.SerialNumbers))
            {
                filter = filter & Builders<ResultModel>.Filter.Where(q => query.SerialNumbers.Contains(q.SerialNumber));
            }

            // Handle Product
            if (!IsNullOrEmpty(query.Products))
            {
                filter = filter & Builders<ResultModel>.Filter.Where(q => query.Products.Contains(q.Product));
            }

            // Handle Keywords
            if (!IsNullOrEmpty(query.Keywords))
            {
                // Each keyword adds its own clause, so a result must carry all of them: ["a","b"]
                // matches only results that have both a and b.
                foreach (string keywordQuery in query.Keywords)
                {
                    filter = filter & Builders<ResultModel>.Filter.Where(q => q.Keywords.Contains(keywordQuery));
                }
            }

            // Handle Properties
            if (!IsNullOrEmpty(query.Properties))
            {
                foreach (KeyValuePair<string, string> propertyQuery in query.Properties)
                {
                    // Every listed property must be present with exactly the given value; the null
                    // check excludes results that lack the key.
                    filter =
                        filter &
                        Builders<ResultModel>.Filter.Where(
                            q => q.Properties[propertyQuery.Key] != null && q.Properties[propertyQuery.Key].Equals(propertyQuery.Value));
                }
            }

            // Handle File Ids
            if (!IsNullOrEmpty(query.FileIds))
            {
                // Like keywords, each file id adds its own clause, so all listed ids must be
                // attached.
                foreach (string fileIdQuery in query.FileIds)
                {
                    filter = filter & Builders<ResultModel>.Filter.Where(q => q.FileIds.Contains(fileIdQuery));
                }
            }

            if (!IsNullOrEmpty(query.Statuses))
            {
                // Status matching is delegated to IntersectFilterWithStatusQuery, which combines
                // it with the filter built so far.
                filter = IntersectFilterWithStatusQuery(filter, query.Statuses);
            }

            // Stays null when no SortBy is given, and SkipAndLimitFind then receives no sort.
            FluentFindOperation<ResultModel, ResultModel> sortOp = null;
            if (!IsNullOrEmpty(query.SortBy))
            {
                SortDefinition<ResultModel> resultSortDefinition = BuildResultSortDefinition(query.SortBy);
                sortOp = AddSortOp<ResultModel, ResultModel>(resultSortDefinition, null);
            }

            // Paging by skip and take and the total count of matches are produced by
            // SkipAndLimitFind from the combined filter.
            return SkipAndLimitFind(filter, skip, take, out resultModels, out totalCount, sortOp);
        }
    }
}
