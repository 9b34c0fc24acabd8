/*
 * Deletes test steps together with their descendants while keeping each owning result's
 * status-type summary and total time current, and builds the MongoDB filters, exclusion
 * projections and sort definitions used to query steps, plus sort definitions for results.
 * DeleteSteps drains a queue: each request is removed with DeleteStep, then its children are
 * looked up; a step with children has them enqueued, while a leaf step produces status deltas that
 * are written back before the optional total-time update. QuerySteps composes one filter from the
 * parts of a StepQuery, then counts or finds with skip, take, optional sort and optional
 * projection. Both DeleteSteps and the database part of QuerySteps run under the shared _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TestMonitor.Model;
using ErrorEntry = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.ErrorEntry;
using Status = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.Status;

namespace NationalInstruments.Skyline.TestMonitor
{
    /// <summary>
    /// TestMonitor service
    /// </summary>
    public partial class TestMonitorService : ManagedServiceBase
    {
        #region Private members

        ///<summary>
        ///Deletes a list of steps by StepId.
        ///</summary>
        ///<param name="deleteRequests">A list of step delete request messages.</param>
        ///<param name="updateResultTotalTime">Whether to update an affected result total time after each step is deleted.</param>
        ///
        ///<param name="deletedSteps">Returns a list of successfully deleted <see cref="StepModel"/>.</param>
        ///<param name="failedRequests">
        ///<para>Returns a list of step delete requests that were unable to be successfully processed.</para>
        ///</param>
        ///<returns>Null if the request was successful, or all the errors if the request failed.</returns>
        internal ErrorEntry DeleteSteps(List<StepDeleteRequest> deleteRequests, bool updateResultTotalTime,
            out List<StepModel> deletedSteps, out List<StepDeleteRequest> failedRequests)
        {
            TraceLogger.Log(_infoPoint, string.Format("Received a request to delete {0} test steps",
                deleteRequests.Count));

            // The queue grows while it is drained, because deleting a step that has children
            // enqueues those children, so a whole subtree is removed one level at a time.
            var deleteQueue = new Queue<StepDeleteRequest>(deleteRequests);
            deletedSteps = new List<StepModel>();
            failedRequests = new List<StepDeleteRequest>();

            // Stays null until the first failure; each later error is folded in through
            // AddErrorToInnerErrors, so the caller gets null or one entry covering every failed
            // request.
            ErrorEntry allErrors = null;

            // The whole batch, cascaded children included, runs under _lock, so a QuerySteps call
            // on the same instance waits until the batch has finished.
            lock (_lock)
            {
                while (deleteQueue.Count != 0)
                {

                    var deleteRequest = deleteQueue.Dequeue();

                    // A fresh summary for each request, so only this step's own deltas are applied
                    // to its result below.
                    var statusTypeSummary = ResultModel.CreateEmptyStatusTypeSummary();

                    StepModel deletedStep;
                    // The database deletion happens first; if a later step in this iteration
                    // fails, the step is already gone but the request is still reported in
                    // failedRequests.
                    var deleteError = DeleteStep(deleteRequest, out deletedStep);
                    if (deleteError != null)
                    {
                        allErrors = AddErrorToInnerErrors(allErrors, deleteError);
                        failedRequests.Add(deleteRequest);
                        continue;
                    }
                    // No error but no returned document means no step matched both ResultId and
                    // StepId, which is reported as an invalid ID.
                    if (deletedStep == null)
                    {
                        allErrors = AddErrorToInnerErrors(allErrors,
                            new Error(TestMonitorErrorCodes.InvalidId, deleteRequest.StepId));
                        failedRequests.Add(deleteRequest);
                        continue;
                    }

                    //Use deleteRequest instead of deletedStep because they are equivalent,
                    //and we don't need to be compute any model from get data.
                    IEnumerable<StepModel> childrenSteps;
                    int childrenStepCount;
                    var getChildError = GetChildren(deleteRequest.ResultId, deleteRequest.StepId, out childrenSteps,
                        out childrenStepCount);
                    if (getChildError != null)
                    {
                        allErrors = AddErrorToInnerErrors(allErrors, getChildError);
                        failedRequests.Add(deleteRequest);
                        continue;
                    }

                    // Only leaf steps change the status counts, so the summary appears to count
                    // leaf steps: a deleted parent is not counted, and its children adjust the
                    // counts when they are dequeued later.
                    if (childrenStepCount == 0)
                    {
                        statusTypeSummary[deletedStep.Status.StatusType] -= 1;

                        // When a leaf is removed, its parent may become a leaf itself and must
                        // then be counted in its place.
                        if (!string.IsNullOrEmpty(deletedStep.ParentId))
                        {
                            StepModel parentStep;
                            var getParentError = GetStep(deleteRequest.ResultId, deletedStep.ParentId,
                                out parentStep);
                            // On this error the request is listed as failed without a continue, so
                            // the delta for the deleted leaf is still applied and the step still
                            // ends up in deletedSteps.
                            if (getParentError != null)
                            {
                                allErrors = AddErrorToInnerErrors(allErrors, getParentError);
                                failedRequests.Add(deleteRequest);
                            }
                            else if (parentStep != null)
                            {
                                bool hasSibling;
                                // Runs after the deletion, so it tells whether the parent still
                                // has any remaining children.
                                var siblingError = HasAnyChildren(deleteRequest.ResultId, deletedStep.ParentId,
                                    out hasSibling);
                                if (siblingError != null)
                                {
                                    allErrors = AddErrorToInnerErrors(allErrors, siblingError);
                                    failedRequests.Add(deleteRequest);
                                    continue;
                                }
                                // Example: parent P with status Failed and a single Passed child
                                // C; deleting C gives Passed -1, P now has no children, so Failed
                                // +1 and P is counted as a leaf.
                                if (!hasSibling)
                                {
                                    statusTypeSummary[parentStep.Status.StatusType] += 1;
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (var step in childrenSteps)
                        {
                            // Child requests carry the child's own ResultId and StepId, and are
                            // dequeued after everything already waiting.
                            var newRequest = new StepDeleteRequest
                            {
                                StepId = step.StepId,
                                ResultId = step.ResultId
                            };
                            // Contains uses the request type's equality, so a child that is
                            // already queued, for example because it was also in the original
                            // list, is not added twice.
                            if (!deleteQueue.Contains(newRequest))
                            {
                                deleteQueue.Enqueue(newRequest);
                            }
                        }
                    }

                    // Applied even when the step had children; the summary then holds only the
                    // unchanged values from CreateEmptyStatusTypeSummary.
                    var updateStatusSummaryError = UpdateStatusTypeSummaryByDeltas(deleteRequest.ResultId,
                        statusTypeSummary, true);
                    if (updateStatusSummaryError != null)
                    {
                        allErrors = AddErrorToInnerErrors(allErrors, updateStatusSummaryError);
                        failedRequests.Add(deleteRequest);
                        continue;
                    }

                    // Total time is recomputed from the remaining steps after each deletion rather
                    // than once per result, when the caller asks for it.
                    if (updateResultTotalTime)
                    {
                        var updateResultDurationError = UpdateTotalTimeFromSteps(deleteRequest.ResultId);
                        // On this error the request is listed as failed, yet the step, already
                        // removed, is still added to deletedSteps, so it can appear in both lists.
                        if (updateResultDurationError != null)
                        {
                            allErrors = AddErrorToInnerErrors(allErrors, updateResultDurationError);
                            failedRequests.Add(deleteRequest);
                        }
                    }

                    deletedSteps.Add(deletedStep);
                }
            }

            // Null when every request succeeded.
            return allErrors;
        }

        /// <summary>
        /// Deletes a step by StepId.
        /// Deletes from the database, but does not update result total time.
        /// </summary>
        /// <param name="request">step delete request message,</param>
        /// <param name="deletedStep">Returns the deleted <see cref="StepModel"/></param>
        /// <returns>Null if the request was successful, or the error if the request failed.</returns>
        internal Error DeleteStep(StepDeleteRequest request, out StepModel deletedStep)
        {
            // Both ResultId and StepId must match, so a StepId paired with a different ResultId
            // deletes nothing.
            FilterDefinition<StepModel> filter = Builders<StepModel>.Filter
                .Where(s => s.ResultId.Equals(request.ResultId));
            filter &= Builders<StepModel>.Filter.Where(s => s.StepId.Equals(request.StepId));

            // deletedStep receives the removed document; DeleteSteps treats a null result as no
            // match.
            return _mongoHelper.FindOneAndDelete(filter, out deletedStep);
        }

        /// <summary>
        /// Queries all the steps matching with the query, returns some or all fields for each step as requested.
        /// </summary>
        /// <param name="query">The query for the steps, null if query all.</param>
        /// <param name="fields">The fields to leave out of each step, null if all fields are needed.</param>
        /// <param name="skip">The number of steps that want to skip.</param>
        /// <param name="take">The number of steps that want to take.</param>
        /// <param name="stepModels">Returns queried of steps in the format specified</param>
        /// <param name="totalCount">Returns the total count of matching steps without pagination.</param>
        /// <returns>An error if the query failed, null if succeeded.</returns>
        internal Error QuerySteps(StepQuery query, List<StepField> fields, int skip, int take, out IEnumerable<StepModel> stepModels, out int totalCount)
        {
            TraceLogger.Log(_infoPoint, "Querying test steps.");
            // Starts empty and is narrowed with & by each query part that is set, so all set parts
            // must match.
            var stepFilter = Builders<StepModel>.Filter.Empty;

            // if there is no StepQuery, there is no filter
            if (query == null)
            {
                // This early return also bypasses the negative-skip check and the _lock further
                // down.
                return this.SkipAndLimitFind(stepFilter, skip, take, out stepModels, out totalCount);
            }

            // Querying with the updated at date must be processed first since it requires no mongodb database calls
            if (query.UpdatedAtQuery != null)
            {
                FilterDefinition<StepModel> updatedAtFilter;
                var tryQueryError = this.TryGenerateMongoUpdatedAtQuery(query.UpdatedAtQuery, out updatedAtFilter);
                if (tryQueryError != null)
                {
                    stepModels = null;
                    totalCount = 0;
                    return tryQueryError;
                }
                stepFilter &= updatedAtFilter;
            }

            if (query.StartedAtQuery != null)
            {
                FilterDefinition<StepModel> startedAtFilter;
                var tryQueryError = this.TryGenerateMongoStartedAtQuery(query.StartedAtQuery, out startedAtFilter);
                if (tryQueryError != null)
                {
                    stepModels = null;
                    totalCount = 0;
                    return tryQueryError;
                }
                stepFilter &= startedAtFilter;
            }

            // Each ID list is a membership test: a step matches when its value is any one of the
            // listed values.
            if (!this.IsNullOrEmpty(query.StepIds))
            {
                stepFilter = stepFilter & Builders<StepModel>.Filter.Where(q => query.StepIds.Contains(q.StepId));
            }

            if (!this.IsNullOrEmpty(query.Names))
            {
                stepFilter = stepFilter & Builders<StepModel>.Filter.Where(q => query.Names.Contains(q.Name));
            }

            if (!this.IsNullOrEmpty(query.ParentIds))
            {
                stepFilter = stepFilter & Builders<StepModel>.Filter.Where(q => query.ParentIds.Contains(q.ParentId));
            }

            if (!this.IsNullOrEmpty(query.ResultIds))
            {
                stepFilter = stepFilter & Builders<StepModel>.Filter.Where(q => query.ResultIds.Contains(q.ResultId));
            }

            if (!this.IsNullOrEmpty(query.Path))
            {
                // Splits on asterisks that are not preceded by a backslash and escapes every
                // piece, so no other character acts as a regex operator.
                var statements = Regex.Split(query.Path, @"(?<!\\)\*") // wildcard pattern
                    .Select(s => Regex.Escape(s));  //remaining characters are escaped
                // Each unescaped asterisk becomes .*, and the anchors force a full-path match:
                // "Main*Loop" gives "^Main.*Loop$". For "A\*B", the escaped backslash and asterisk
                // stay literal and only the path A\*B matches.
                string partialPattern = string.Join(".*", statements);
                string regexPattern = "^" + partialPattern + "$";

                stepFilter = stepFilter & Builders<StepModel>.Filter.Regex(s => s.Path, regexPattern);
            }

            if (!this.IsNullOrEmpty(query.PathIds))
            {
                // Unlike the other lists, PathIds is compared with Equals against the step's
                // PathIds as a whole, not checked for membership.
                stepFilter = stepFilter & Builders<StepModel>.Filter.Where(q => query.PathIds.Equals(q.PathIds));
            }
            if (!this.IsNullOrEmpty(query.Statuses))
            {
                stepFilter = IntersectFilterWithStatusQuery(stepFilter, query.Statuses);
            }

            // Checked only after the filter is built, so a date query error takes precedence over
            // a negative skip.
            if (skip < 0)
            {
                totalCount = 0;
                stepModels = null;
                return new Error(TestMonitorErrorCodes.SkipCannotBeNegative);
            }

            lock (_lock)
            {
                // A take of zero asks for the count alone: no documents are read and an empty list
                // is returned with the matching total.
                if (take == 0)
                {
                    stepModels = new List<StepModel>();
                    long countLong;
                    Error countError = this._mongoHelper.Count(stepFilter, out countLong);
                    // The long count is narrowed to int for the out parameter.
                    totalCount = (int)countLong;
                    return countError;
                }
                if (take < 0)
                {
                    // Any negative take falls back to DefaultTake instead of being rejected.
                    take = DefaultTake;
                }
                // Skip and take go into the find operation first; a sort, if any, is then added to
                // that same operation.
                var findOperation = this.AddSkipAndTakeOp<StepModel, StepModel>(skip, take);
                if (!this.IsNullOrEmpty(query.SortBy))
                {
                    var sort = BuildStepSortDefinition(query.SortBy);
                    findOperation = this.AddSortOp(sort, findOperation);
                }

                // The fields list names fields to exclude, so the projected models come back with
                // those members left unset.
                if (!this.IsNullOrEmpty(fields))
                {
                    var projection = BuildStepProjectionFromFields(fields);

                    return _mongoHelper.FindAndProject(stepFilter, projection, out stepModels, out totalCount, findOperation);
                }

                return this._mongoHelper.Find(stepFilter, out stepModels, out totalCount, findOperation);
            }
        }

        /// <summary>
        /// Builds one exclusion per requested field and combines them; a field with no case here,
        /// such as Id, adds nothing, and duplicates just repeat the same exclusion.
        /// </summary>
        private ProjectionDefinition<StepModel> BuildStepProjectionFromFields(List<StepField> fields)
        {
            var projectionBuilder = Builders<StepModel>.Projection;
            List<ProjectionDefinition<StepModel>> builders = new List<ProjectionDefinition<StepModel>>();
            foreach (StepField field in fields)
            {
                switch (field)
                {
                    case StepField.Name:
                        builders.Add(projectionBuilder.Exclude(s => s.Name));
                        break;
                    case StepField.StepId:
                        builders.Add(projectionBuilder.Exclude(s => s.StepId));
                        break;
                    case StepField.StepType:
                        builders.Add(projectionBuilder.Exclude(s => s.StepType));
                        break;
                    case StepField.ParentId:
                        builders.Add(projectionBuilder.Exclude(s => s.ParentId));
                        break;
                    case StepField.ResultId:
                        builders.Add(projectionBuilder.Exclude(s => s.ResultId));
                        break;
                    case StepField.Path:
                        builders.Add(projectionBuilder.Exclude(s => s.Path));
                        break;
                    case StepField.PathIds:
                        builders.Add(projectionBuilder.Exclude(s => s.PathIds));
                        break;
                    case StepField.Status:
                        builders.Add(projectionBuilder.Exclude(s => s.Status));
                        break;
                    case StepField.TotalTimeInSeconds:
                        builders.Add(projectionBuilder.Exclude(s => s.TotalTimeInSeconds));
                        break;
                    case StepField.StartedAt:
                        builders.Add(projectionBuilder.Exclude(s => s.StartedAt));
                        break;
                    case StepField.UpdatedAt:
                        builders.Add(projectionBuilder.Exclude(s => s.UpdatedAt));
                        break;
                    case StepField.DataModel:
                        builders.Add(projectionBuilder.Exclude(s => s.DataModel));
                        break;
                    case StepField.Data:
                        builders.Add(projectionBuilder.Exclude(s => s.Data));
                        break;
                }
            }

            return projectionBuilder.Combine(builders);
        }

        private SortDefinition<StepModel> BuildStepSortDefinition(
            List<StepSortDefinition> requestSortDefinitions
        )
        {
            //available sorting definitions
            var sortDefinitionBuilder = Builders<StepModel>.Sort;
            // The order of the request list is kept, so the first definition is the primary sort
            // key and later ones break ties.
            List<SortDefinition<StepModel>> builders = new List<SortDefinition<StepModel>>();
            foreach (StepSortDefinition definition in requestSortDefinitions)
            {
                // The null-conditional turns a null definition into a null field, which falls to
                // the default branch and is skipped.
                switch (definition?.Field)
                {
                    case StepField.Name:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.Name, definition.OrderByDescending));
                        break;
                    case StepField.StepType:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.StepType, definition.OrderByDescending));
                        break;
                    case StepField.Id:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.Id, definition.OrderByDescending));
                        break;
                    case StepField.StepId:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.StepId, definition.OrderByDescending));
                        break;
                    case StepField.ParentId:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.ParentId, definition.OrderByDescending));
                        break;
                    case StepField.ResultId:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.ResultId, definition.OrderByDescending));
                        break;
                    case StepField.Path:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.Path, definition.OrderByDescending));
                        break;
                    case StepField.PathIds:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.PathIds, definition.OrderByDescending));
                        break;
                    case StepField.TotalTimeInSeconds:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.TotalTimeInSeconds, definition.OrderByDescending));
                        break;

                    case StepField.StartedAt:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.StartedAt, definition.OrderByDescending));
                        break;

                    case StepField.UpdatedAt:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.UpdatedAt, definition.OrderByDescending));
                        break;
                    case StepField.DataModel:
                        builders.Add(this.BuildSortDefinition<StepModel>(t => t.DataModel, definition.OrderByDescending));
                        break;
                    // Status and Data are not sortable, so these fields and any other unlisted
                    // ones are ignored instead of raising an error.
                    default:
                        continue;
                }
            }

            // Combines only the definitions that were recognised.
            return sortDefinitionBuilder.Combine(builders.ToArray());
        }


        /// <summary>
        /// Same pattern as BuildStepSortDefinition but for ResultModel: list order sets sort
        /// priority, and a null definition or an unlisted field adds no entry because no case
        /// matches.
        /// </summary>
        private SortDefinition<ResultModel> BuildResultSortDefinition(
            List<ResultSortDefinition> requestSortDefinitions
        )
        {
            //available sorting definitions
            var sortDefinitionBuilder = Builders<ResultModel>.Sort;
            List<SortDefinition<ResultModel>> builders = new List<SortDefinition<ResultModel>>();
            foreach (ResultSortDefinition definition in requestSortDefinitions)
            {
                switch (definition?.Field)
                {
                    case ResultField.Id:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.Id, definition.OrderByDescending));
                        break;
                    case ResultField.StartedAt:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.StartedAt, definition.OrderByDescending));
                        break;
                    case ResultField.UpdatedAt:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.UpdatedAt, definition.OrderByDescending));
                        break;
                    case ResultField.ProgramName:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.ProgramName, definition.OrderByDescending));
                        break;
                    case ResultField.SystemId:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.SystemId, definition.OrderByDescending));
                        break;
                    case ResultField.HostName:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.HostName, definition.OrderByDescending));
                        break;
                    case ResultField.Operator:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.Operator, definition.OrderByDescending));
                        break;

                    case ResultField.SerialNumber:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.SerialNumber, definition.OrderByDescending));
                        break;
                    case ResultField.Product:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.Product, definition.OrderByDescending));
                        break;
                    case ResultField.TotalTimeInSeconds:
                        builders.Add(this.BuildSortDefinition<ResultModel>(t => t.TotalTimeInSeconds, definition.OrderByDescending));
                        break;
                }
            }

            // Unmatched entries were simply never added, so only the recognised result fields take
            // part in the combined sort.
            return sortDefinitionBuilder.Combine(builders.ToArray());
        }

        #endregion
    }
}
