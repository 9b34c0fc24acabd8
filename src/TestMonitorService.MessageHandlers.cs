/*
 * Handles message-bus requests for test results and steps. Each handler converts the generic
 * message into its typed request, calls a worker method that reports successes and failures
 * through out parameters, and publishes a typed response. The bulk handlers publish a
 * partial-failure response (error code OneOrMoreErrorsOccurred, plus the succeeded and failed
 * items) when any item failed, and a plain success response otherwise. The helpers below work on
 * MongoDB collections through _mongoHelper: looking up one step's status, listing or counting a
 * step's children, incrementing a result's per-status counters, and inserting new results under
 * _lock before broadcasting them.
 */
using MongoDB.Driver;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TestMonitor.Extensions;
using NationalInstruments.Skyline.TestMonitor.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace NationalInstruments.Skyline.TestMonitor
{
    public partial class TestMonitorService : ManagedServiceBase
    {
        #region Message Handlers

        #region Result Message Handlers
        /// <summary>
        /// Deletes results with the specified Ids and publishes a response
        /// </summary>
        /// <param name="message">Generic Message</param>
        private void HandleDeleteResults(GenericMessage message)
        {
            var genericRequest = message.ToTestMonitorDeleteResultsRequest();
            List<ResultModel> deletedResults;
            List<string> failedIds;
            // DeleteResults reports deleted results and failed ids through separate lists. The
            // response branch below is chosen by whether failedIds is non-empty, not by whether
            // the returned errors value is null.
            var errors = DeleteResults(genericRequest.Ids, genericRequest.DeleteSteps, out deletedResults, out failedIds);
            // Only ids of results actually deleted are echoed back. For example, requesting ids a,
            // b and c where b fails yields Ids [a, c] and Failed [b].
            List<string> successfulIds = deletedResults.Select(r => r.Id).ToList();

            TestMonitorDeleteResultsResponse response;
            // A single failed id turns the whole response into an error with code
            // OneOrMoreErrorsOccurred. The response still carries the successful ids and the
            // per-item errors gathered by DeleteResults.
            if (failedIds.Any())
            {
                response = new TestMonitorDeleteResultsResponse(genericRequest, new Error(TestMonitorErrorCodes.OneOrMoreErrorsOccurred))
                {
                    Ids = successfulIds,
                    Failed = failedIds,
                    Errors = errors
                };

            }
            else
            {
                // In this branch failedIds is empty, and the error slot is null.
                response = new TestMonitorDeleteResultsResponse(genericRequest, successfulIds, failedIds, null);
            }
            PublishResponse(response);
        }

        /// <summary>
        /// Deletes all results and publishes a response
        /// </summary>
        /// <param name="message">Generic Message</param>
        private void HandleDeleteAllResults(GenericMessage message)
        {
            var genericRequest = message.ToTestMonitorDeleteAllResultsRoutedMessage();
            // Deleting the whole collection yields one Error, null on success, which is passed
            // straight to the generic response.
            Error error = DeleteAllResults();
            PublishGenericResponse(genericRequest, error);
        }

        /// <summary>
        /// Returns results based on provided query
        /// </summary>
        /// <param name="generic"></param>
        private void HandleQueryResults(GenericMessage generic)
        {
            var genericRequest = generic.ToTestMonitorQueryResultsRequest();
            IEnumerable<ResultModel> resultModels;
            int totalResults;
            // Skip and Take select the page of results. totalResults comes back from QueryResults
            // alongside that page and is passed into the response with it.
            Error error = this.QueryResults(genericRequest.Query, genericRequest.Skip, genericRequest.Take, out resultModels, out totalResults);
            // resultModels is only enumerated when error is null. On error the response carries
            // just the error and no results.
            PublishResponse(error == null ?
                new TestMonitorQueryResultsResponse(genericRequest, resultModels.Select(r => r.ToResultResponse()).ToList(), totalResults) :
                new TestMonitorQueryResultsResponse(genericRequest, error)
            );
        }

        #endregion
        #region Step Message Handlers

        /// <summary>
        /// Processes the TestMonitorCreateTestStepsRequest and creates a TestMonitorCreateTestStepsResponse response
        /// </summary>
        /// <param name="message">request messages</param>
        private void HandleCreateTestSteps(GenericMessage message)
        {
            var genericRequest = message.ToTestMonitorCreateTestStepsRequest();
            List<StepModel> stepModels;
            List<StepCreateRequest> failedRequests;
            // CreateSteps splits the requests into created step models and failed requests. The
            // UpdateResultTotalTime flag from the request is passed through unchanged.
            var error = CreateSteps(genericRequest.Steps, genericRequest.UpdateResultTotalTime, out stepModels, out failedRequests);
            List<StepResponse> stepResponses = stepModels.Select(s => s.ToStepResponse()).ToList();
            
            TestMonitorCreateTestStepsResponse response;
            // This follows the same partial-failure pattern as result deletion. Any failed request
            // sets OneOrMoreErrorsOccurred while the response still returns the created steps, the
            // failed requests and the collected errors.
            if (failedRequests.Any())
            {
                response = new TestMonitorCreateTestStepsResponse(genericRequest, new Error(TestMonitorErrorCodes.OneOrMoreErrorsOccurred))
                {
                    Steps = stepResponses,
                    Failed = failedRequests,
                    Errors = error
                };

            }
            else
            {
                // The success branch passes a fresh empty failed list rather than failedRequests,
                // and a null error.
                response = new TestMonitorCreateTestStepsResponse(genericRequest, stepResponses, new List<StepCreateRequest>(), null);
            }
            PublishResponse(response);
        }

        /// <summary>
        /// Update test steps from request message and send response.
        /// </summary>
        /// <param name="message">Generic Message</param>
        private void HandleUpdateTestSteps(GenericMessage message)
        {
            var genericRequest = message.ToTestMonitorUpdateTestStepsRequest();
            List<StepModel> stepModels;
            List<StepUpdateRequest> failedRequests;
            // UpdateSteps reports updated models and failed update requests separately. The
            // response branch depends only on whether failedRequests has entries.
            var error = UpdateSteps(genericRequest.Steps, genericRequest.UpdateResultTotalTime, out stepModels, out failedRequests);
            List<StepResponse> stepResponses = stepModels.Select(s => s.ToStepResponse()).ToList();
            TestMonitorUpdateTestStepsResponse response;
            if (failedRequests.Any())
            {
                response = new TestMonitorUpdateTestStepsResponse(genericRequest, new Error(TestMonitorErrorCodes.OneOrMoreErrorsOccurred))
                {
                    Steps = stepResponses,
                    Failed = failedRequests,
                    Errors = error
                };
            }
            else
            {
                // With no failures the response carries the updated steps, an empty failed list
                // and no error.
                response = new TestMonitorUpdateTestStepsResponse(genericRequest, stepResponses, new List<StepUpdateRequest>(), null);
            }
            PublishResponse(response);
        }

        /// <summary>
        /// Delete steps and their children from request message and send response.
        /// </summary>
        /// <param name="message"></param>
        private void HandleDeleteSteps(GenericMessage message)
        {
            var genericRequest = message.ToTestMonitorDeleteStepsRequest();
            List<StepModel> deletedStepModels;
            List<StepDeleteRequest> failedRequests;
            // The steps returned in deletedStepModels are converted to responses, so the caller
            // sees exactly which steps were removed.
            var error = DeleteSteps(genericRequest.Steps, genericRequest.UpdateResultTotalTime, out deletedStepModels, out failedRequests);
            List<StepResponse> stepResponses = deletedStepModels.Select(s => s.ToStepResponse()).ToList();
            TestMonitorDeleteStepsResponse response;
            if (failedRequests.Any())
            {
                // Any failed delete request makes the response an error with
                // OneOrMoreErrorsOccurred, but it still lists the steps that were deleted.
                response = new TestMonitorDeleteStepsResponse(genericRequest, new Error(TestMonitorErrorCodes.OneOrMoreErrorsOccurred))
                {
                    Steps = stepResponses,
                    Failed = failedRequests,
                    Errors = error
                };

            }
            else
            {
                response = new TestMonitorDeleteStepsResponse(genericRequest, stepResponses, new List<StepDeleteRequest>(), null);
            }
            PublishResponse(response);
        }

        /// <summary>
        /// Returns steps based on provided query
        /// </summary>
        /// <param name="message"></param>
        private void HandleQuerySteps(GenericMessage message)
        {
            var genericRequest = message.ToTestMonitorQueryStepsRequest();
            IEnumerable<StepModel> stepModels;
            int totalSteps;
            // Unlike HandleQueryResults, QuerySteps takes an extra second argument, which is
            // passed as null here. Paging and total count work as in the results query.
            Error error = QuerySteps(genericRequest.Query, null, genericRequest.Skip, genericRequest.Take, out stepModels, out totalSteps);
            PublishResponse(error == null ?
                new TestMonitorQueryStepsResponse(genericRequest, stepModels.Select(s => s.ToStepResponse()).ToList(), totalSteps) :
                new TestMonitorQueryStepsResponse(genericRequest, error)
            );
        }

        #endregion
        #region Email Handling

        /// <summary>
        /// Processes the email request and calls NotificationHandler to send email
        /// </summary>
        /// <param name="message"></param>
        private void HandleSendEmail(GenericMessage message)
        {
            var genericRequest = message.ToTestMonitorSendResultEmailRoutedMessage();
            // Sending is delegated entirely to _emailHandler. The generic response is published
            // after the call returns and carries no error from it.
            _emailHandler.NotifyResultComplete(genericRequest.ResultId, genericRequest.ToAddresses, genericRequest.TemplateName, genericRequest.TemplateId, genericRequest.AddressGroupId);
            PublishGenericResponse(genericRequest);
        }
        #endregion
        #endregion

        #region HELPER FUNCTIONS: Step and Results


        /// <summary>
        /// Given a resultId and stepId, gets the StatusType of the step
        /// </summary>
        /// <param name="resultId"></param>
        /// <param name="stepId"></param>
        /// <param name="stepModel"></param>
        /// <returns></returns>
        internal Error GetStepStatus(string resultId, string stepId, out StepModel stepModel)
        {
            // stepModel stays null when the query errors or matches nothing, so callers must check
            // both the returned error and stepModel.
            stepModel = null;
            var filter = Builders<StepModel>.Filter.Where(s => s.ResultId.Equals(resultId));
            // The &= combines both conditions with AND, so a step id is only matched within the
            // given result.
            filter &= Builders<StepModel>.Filter.Where(s => s.StepId.Equals(stepId));
            // The projection limits the loaded fields to Id, ResultId, StepId and Status. Any
            // other property of the returned model is left at its default.
            var projection = Builders<StepModel>.Projection.Include(s => s.Id).Include(s => s.ResultId).Include(s => s.StepId).Include(s => s.Status);
            IEnumerable<StepModel> allChildren;
            int childrenCount;
            var error = _mongoHelper.FindAndProject(filter, projection, out allChildren, out childrenCount);
            if (error == null && childrenCount > 0)
            {
                // If several steps match, only the first one returned is used.
                stepModel = allChildren.First();
            }
            return error;
        }

        /// <summary>
        /// Gets all children with given resultId and parent id
        /// </summary>
        /// <param name="resultId"></param>
        /// <param name="stepId"></param>
        /// <param name="children"></param>
        /// <param name="childrenCount"></param>
        /// <returns></returns>
        internal Error GetChildren(string resultId, string stepId, out IEnumerable<StepModel> children, out int childrenCount)
        {

            var filter = Builders<StepModel>.Filter.Where(s => s.ResultId.Equals(resultId));
            // Children are the steps of the same result whose ParentId equals the given step id.
            filter &= Builders<StepModel>.Filter.Where(s => s.ParentId.Equals(stepId));
            // Unlike GetStepStatus, this projection leaves out Status, so the children carry only
            // their identifiers.
            var projection = Builders<StepModel>.Projection.Include(s => s.Id).Include(s => s.ResultId).Include(s => s.StepId);
            return _mongoHelper.FindAndProject(filter, projection, out children, out childrenCount);
        }

        /// <summary>
        ///  Checks whether any steps with given resultId and parentId exists
        /// </summary>
        /// <param name="resultId"></param>
        /// <param name="stepId"></param>
        /// <param name="hasAnyChildren"></param>
        /// <returns></returns>
        internal Error HasAnyChildren(string resultId, string stepId, out bool hasAnyChildren)
        {
            var filter = Builders<StepModel>.Filter.Where(s => s.ResultId.Equals(resultId));
            filter &= Builders<StepModel>.Filter.Where(s => s.ParentId.Equals(stepId));
            // A limit of 1 lets MongoDB stop counting at the first match, since only existence
            // matters. This means countAllChildren here is at most 1.
            var countOptions = new CountOptions() { Limit = 1 };
            long countAllChildren;
            var error = _mongoHelper.Count(filter, countOptions, out countAllChildren);
            hasAnyChildren = countAllChildren > 0;
            return error;
        }

        /// <summary>
        /// Increments the result StatusTypeSummary by deltas
        /// </summary>
        /// <param name="resultId"></param>
        /// <param name="deltas"></param>
        /// <returns></returns>
        internal Error UpdateStatusTypeSummaryByDeltas(string resultId, Dictionary<StatusType, int> deltas, bool alwaysUpdateTimestamp)
        {
            var filter = Builders<ResultModel>.Filter.Where(r => r.Id.Equals(resultId));

            UpdateDefinition<ResultModel> update = null;
            // All non-zero deltas go into a single update definition, so every counter changes in
            // one UpdateOne call. For example, deltas {Passed: 1, Failed: 0, Running: -1} produce
            // two $inc operations, +1 and -1, and Failed is skipped.
            foreach (KeyValuePair<StatusType, int> delta in deltas)
            {
                if (delta.Value != 0)
                {
                    // The field is a dotted path into the embedded StatusTypeSummary document. The
                    // key text after the dot comes from ToStringKeyStatusType.
                    string field = string.Format("{0}.{1}", "StatusTypeSummary", delta.Key.ToStringKeyStatusType());
                    if (update == null)
                    {
                        update = Builders<ResultModel>.Update.Inc(field, delta.Value);
                    }
                    else
                    {
                        update = update.Inc(field, delta.Value);
                    }
                }
            }
            // update is still null when deltas is empty or all its values are zero. In that case
            // only the timestamp can change, and only when alwaysUpdateTimestamp is set.
            if (update == null)
			{
                if (alwaysUpdateTimestamp)
                {
                    update = Builders<ResultModel>.Update.Set(r => r.UpdatedAt, DateTime.UtcNow);
                }
                else
                {
                    // this update should no-op anyways, skip it
                    return null;
                }
			}
            else
			{
                // UpdatedAt is refreshed whenever at least one counter changes.
                update = update.Set(r => r.UpdatedAt, DateTime.UtcNow);
			}
            UpdateResult updateResult;
            // Only the error from UpdateOne is returned; updateResult is not examined.
            return _mongoHelper.UpdateOne(filter, update, out updateResult);
        }

        #region HELPER FUNCTIONS: Result


        /// <summary>
        /// Creates test results from the given requests and broadcasts the created results.
        /// </summary>
        /// <param name="resultRequests"></param>
        /// <param name="createdResultModels"></param>
        /// <param name="failedRequests"></param>
        /// <returns></returns>
        internal ErrorEntry CreateTestResults(List<ResultCreateRequest> resultRequests, out List<ResultModel> createdResultModels, out List<ResultCreateRequest> failedRequests)
        {
            // Both out lists start empty, so callers can always enumerate them even when nothing
            // is processed.
            createdResultModels = new List<ResultModel>();
            failedRequests = new List<ResultCreateRequest>();
            base.TraceLogger.Log(_infoPoint, "Received test result creation request.");
            ErrorEntry errors = null;
            foreach (var resultRequest in resultRequests)
            {
                // Null entries are skipped silently. They are neither created nor added to
                // failedRequests.
                if (resultRequest != null)
                {
                    var resultModel = new ResultModel(resultRequest);
                    base.TraceLogger.Log(_infoPoint, "Processing Result for creation: " + resultModel.ProgramName + " Guid: " + resultModel.Id);
                    // Validation runs in order: a missing ProgramName first, then a missing Status
                    // or a Custom status without a name. Each failing request adds one inner
                    // error, goes to failedRequests and is never inserted.
                    if (resultModel.ProgramName == null)
                    {
                        errors = AddErrorToInnerErrors(errors, new Error(TestMonitorErrorCodes.ProgramNameMissing));
                        failedRequests.Add(resultRequest);
                    }
                    else if (resultModel.Status == null || (resultModel.Status.StatusType == StatusType.Custom && string.IsNullOrEmpty(resultModel.Status.StatusName)))
                    {
                        errors = AddErrorToInnerErrors(errors, new Error(TestMonitorErrorCodes.StatusWithNameMissing));
                        failedRequests.Add(resultRequest);
                    }
                    else
                    {
                        // A non-custom status with no name gets its display name from
                        // StatusTypeDisplayName.
                        if (resultModel.Status.StatusType != StatusType.Custom && string.IsNullOrEmpty(resultModel.Status.StatusName))
                        {
                            resultModel.Status.StatusName = StatusTypeDisplayName(resultModel.Status.StatusType);
                        }

                        if (resultRequest.StartedAt == DateTime.MinValue)
                        {
                            resultRequest.StartedAt = DateTime.UtcNow;
                        }
                                              
                        // The model returned by TransformPartNumberToProduct replaces resultModel.
                        // That returned model is the one inserted and later reported.
                        resultModel = TransformPartNumberToProduct(resultModel);

                        // The insert runs under _lock, so it is serialised with any other code
                        // that takes the same lock.
                        lock (_lock)
                        {
                            var error = _mongoHelper.InsertOne(resultModel);
                            if (error == null)
                            {
                                createdResultModels.Add(resultModel);
                            }
                            else
                            {
                                // An InvalidId error from the insert is replaced by
                                // InvalidResultId carrying the result's Id, and any other error
                                // passes through unchanged. Either way the error is accumulated
                                // through AddErrorToInnerErrors and the request is marked failed.
                                errors = AddErrorToInnerErrors(errors, error.Code.Name.Equals(TestMonitorErrorCodes.InvalidId.Name) ? new Error(TestMonitorErrorCodes.InvalidResultId, resultModel.Id) : error);
                                failedRequests.Add(resultRequest);
                            }
                        }
                    }
                }
            }
            // One broadcast is sent per call, covering all created results. No broadcast is sent
            // if nothing was created.
            if (createdResultModels.Any())
            {
                PublishBroadcast(new TestMonitorResultsCreatedBroadcast(createdResultModels.Select(r => r.ToResultResponse()).ToList()));
            }
            // errors stays null when no request failed validation or insertion.
            return errors;
        }
        #endregion
        #endregion
    }
}
