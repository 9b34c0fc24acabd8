using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TestMonitor.Model;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.TestMonitor
{
    public partial class TestMonitorService : ManagedServiceBase
    {
        #region Step API Implementations

        /// <summary>
        /// Creates new Step document(s) in the database. The Create log document API
        /// call creates one or more new Step documents in Mongo database that contains log information. 
        /// If a requested Step document fails, the remainder of the calls will continue.
        /// In addition, upon success, the parent Result document is updated if the Result document exists 
        /// in the database and the calculated step data has also changed.
        /// </summary>
        /// <param name="createRequests">The requested Step documents to be created.</param>
        /// <param name="updateResultTotalTime">Flag if API should update the total time of it's associated result.</param>
        /// <param name="createdSteps">The list of steps that were successfully created.</param>
        /// <param name="failedRequests">Step creation requests that failed.</param>
        /// <returns>An aggregated MessageBus Error containing error details for the entire API sub request.</returns>
        internal ErrorEntry CreateSteps(List<StepCreateRequest> createRequests, bool updateResultTotalTime, out List<StepModel> createdSteps, out List<StepCreateRequest> failedRequests)
        {
            // The output lists are always created, even when every request fails, so callers never
            // receive null.
            createdSteps = new List<StepModel>();
            failedRequests = new List<StepCreateRequest>();
            ErrorEntry concatenatedErrors = null, concatenationResults;
            TraceLogger.Log(_infoPoint, "Creating a new set of steps.");
            // One lock covers the whole batch, so leaf checks, inserts and summary deltas for one
            // batch never interleave with another create or update in this service.
            lock (_lock)
            {
                foreach (var createRequest in createRequests)
                {
                    if (createRequest == null)
                        continue;
                    bool parentIsLeaf = false;

                    if (string.IsNullOrEmpty(createRequest.ResultId))
                    {
                        // Without a ResultId the step cannot be attached to a result, so it fails
                        // before any database access.
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, new Error(TestMonitorErrorCodes.InvalidResultId, createRequest.ResultId));
                        failedRequests.Add(createRequest);
                        continue;
                    }

                    Error error = ValidateNewStepId(createRequest.StepId, createRequest.ResultId);
                    if (error != null)
                    {
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                        failedRequests.Add(createRequest);
                        continue;
                    }

                    StepModel existingParentStep = null;
                    // A missing ParentId or the RootStepId both mean the step hangs directly under
                    // the root, so no parent lookup or leaf check is done.
                    if (!string.IsNullOrEmpty(createRequest.ParentId) && !createRequest.ParentId.Equals(RootStepId))
                    {
                        error = GetStep(createRequest.ResultId, createRequest.ParentId, out existingParentStep);
                        // GetStep returns no error when nothing matches, so a missing parent has
                        // to be turned into an error here.
                        error = error ?? (existingParentStep != null ? null : new Error(TestMonitorErrorCodes.ParentIdDoesNotExist, createRequest.ParentId));
                        if (error != null)
                        {
                            concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                            failedRequests.Add(createRequest);
                            continue;
                        }

                        bool parentHasChildren;
                        error = HasAnyChildren(existingParentStep.ResultId, existingParentStep.StepId, out parentHasChildren);
                        if (error != null)
                        {
                            concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                            failedRequests.Add(createRequest);
                            continue;
                        }

                        parentIsLeaf = !parentHasChildren;
                    }

                    StepModel stepToCreate = new StepModel(createRequest);

                    if (existingParentStep != null)
                    {
                        stepToCreate = DetermineStepPaths(stepToCreate, existingParentStep);
                    }
                    else
                    {
                        stepToCreate.Path = RootStepId + "." + stepToCreate.Name;
                        stepToCreate.PathIds = new List<string> { RootStepId, stepToCreate.StepId };
                    }

                    //Update the >result-level< count for statusTypes as we iterate through each item.
                    //Each step is considered an atomic unit, so we track total its counts as we go through
                    //the entire hierarchy for this step.
                    Dictionary<StatusType, int> statusTypeDeltas = ResultModel.CreateEmptyStatusTypeSummary();

                    error = _mongoHelper.InsertOne(stepToCreate);
                    if (error != null)
                    {
                        // An invalid-id error from the insert is reported as InvalidStepId
                        // carrying the step's Id, so the caller sees which step was rejected.
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error.Code.Name.Equals(TestMonitorErrorCodes.InvalidId.Name) ? new Error(TestMonitorErrorCodes.InvalidStepId, stepToCreate.Id) : error);
                        failedRequests.Add(createRequest);
                        continue;
                    }


                    // The new step is counted as a leaf. If it gets children, the nested
                    // CreateSteps call below takes this count back when its first child is
                    // inserted.
                    statusTypeDeltas[createRequest.Status.StatusType]++;

                    // An existing parent with no children was counted as a leaf in the result
                    // summary. Now that it gains a child, its status count is removed. This holds
                    // only for a parent already in the database; new parents are handled in the
                    // nested CreateSteps.
                    if (parentIsLeaf)
                    {
                        statusTypeDeltas[existingParentStep.Status.StatusType]--;
                    }

                    createdSteps.Add(stepToCreate);

                    // Children are created only after the parent insert succeeds, so a failed
                    // parent never leaves orphan child documents.
                    concatenationResults = CreateSteps(createRequest.Children, stepToCreate, statusTypeDeltas, out List<StepModel> childCreatedSteps, out List<StepCreateRequest> childFailedRequests);

                    createdSteps.AddRange(childCreatedSteps);
                    failedRequests.AddRange(childFailedRequests);
                    concatenatedErrors = ConcatenateErrorEntries(concatenatedErrors, concatenationResults);

                    // These follow-up updates run even after some children fail, because the
                    // parent and any children that were inserted still need the result's counts
                    // and timestamps to match them. A failure here puts the request in
                    // failedRequests even though its step document already exists.
                    error = UpdateAncestorTimestamps(stepToCreate);
                    if (error != null)
                    {
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                        failedRequests.Add(createRequest);
                    }

                    error = UpdateStatusTypeSummaryByDeltas(stepToCreate.ResultId, statusTypeDeltas, true);
                    if (error != null)
                    {
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                        failedRequests.Add(createRequest);
                    }

                    if (updateResultTotalTime)
                    {
                        error = UpdateTotalTimeFromSteps(stepToCreate.ResultId);
                        if (error != null)
                        {
                            concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                            failedRequests.Add(createRequest);
                        }
                    }
                }

            }

            return concatenatedErrors;
        }

        /// <summary>
        /// Creates a batch of child steps under an already inserted parent and records their status
        /// changes into the caller's statusTypeDeltas, which the top-level CreateSteps later
        /// applies to the result in one update. Ancestor timestamps and result totals are not
        /// touched here; the top-level caller does that once per root request.
        /// </summary>
        internal ErrorEntry CreateSteps(List<StepCreateRequest> createRequests, StepModel parent, Dictionary<StatusType, int> statusTypeDeltas,
            out List<StepModel> createdSteps, out List<StepCreateRequest> failedRequests)
        {
            createdSteps = new List<StepModel>();
            failedRequests = new List<StepCreateRequest>();
            ErrorEntry concatenatedErrors = null, concatenationResults;
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent), "Cannot create child steps of a null parent.");
            }
            if (createRequests.IsNullOrEmpty())
                return null;

            lock (_lock)
            {
                // Declared outside the loop so the parent's status is subtracted from the deltas
                // only once, when its first child is inserted, no matter how many children follow.
                bool parentIsLeaf = false;
                foreach (var createRequest in createRequests)
                {
                    // Children always inherit ParentId and ResultId from the inserted parent,
                    // overwriting whatever the request carried, so a subtree can never span two
                    // results or point at a different parent.
                    createRequest.ParentId = parent.StepId;
                    createRequest.ResultId = parent.ResultId;

                    Error error = ValidateNewStepId(createRequest.StepId, createRequest.ResultId);
                    if (error != null)
                    {
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                        failedRequests.Add(createRequest);
                        continue;
                    }

                    StepModel stepToCreate = new StepModel(createRequest);
                    stepToCreate = DetermineStepPaths(stepToCreate, parent);

                    error = _mongoHelper.InsertOne(stepToCreate);
                    if (error != null)
                    {
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error.Code.Name.Equals(TestMonitorErrorCodes.InvalidId.Name) ? new Error(TestMonitorErrorCodes.InvalidStepId, stepToCreate.Id) : error);
                        failedRequests.Add(createRequest);
                        continue;
                    }

                    statusTypeDeltas[createRequest.Status.StatusType]++;
                    // Per the counting rule, only leaf steps are counted in the result's status
                    // summary. A parent created in this same batch was counted as a leaf when
                    // inserted, so its first child must take that count back; for example, a
                    // Passed parent with two Failed children ends as Passed +1 -1 and Failed +2.
                    if (!parentIsLeaf)
                    {
                        //This recursive call has its first initial direct descendant who is a leaf. Easy way to track
                        //deltas for the parent is to subtract out the count of the parent result, since it is no longer a leaf:
                        statusTypeDeltas[parent.Status.StatusType]--;
                        parentIsLeaf = true;
                    }

                    createdSteps.Add(stepToCreate);

                    // Recursion depth follows the depth of the request tree. The same
                    // statusTypeDeltas dictionary is passed down, so counts from every level
                    // gather in one place.
                    concatenationResults = CreateSteps(createRequest.Children, stepToCreate, statusTypeDeltas, out List<StepModel> childCreatedSteps, out List<StepCreateRequest> childFailedRequests);
                    createdSteps.AddRange(childCreatedSteps);
                    failedRequests.AddRange(childFailedRequests);
                    concatenatedErrors = ConcatenateErrorEntries(concatenatedErrors, concatenationResults);
                }
            }

            return concatenatedErrors;
        }

        /// <summary>
        /// Builds the dotted Path and PathIds from the parent's values. The parent's PathIds list
        /// is copied, so the parent model is not changed. For example, a parent with Path "root.A"
        /// and PathIds [root, a1] gives child "B" the Path "root.A.B" and PathIds [root, a1, b1].
        /// </summary>
        private StepModel DetermineStepPaths(StepModel modelToSet, StepModel parentStep)
        {
            modelToSet.Path = String.Join(".", parentStep.Path, modelToSet.Name);
            modelToSet.PathIds = new List<string>(parentStep.PathIds) { modelToSet.StepId };

            return modelToSet;
        }

        /// <summary>
        /// Marks the UpdatedAt field for all of a Step's ancestors as now.
        /// </summary>
        /// <param name="targetStep">The step modification time that should cascade an update to all ancestors.</param>
        /// <returns>An MB Error if there were errors updating the ancestors, or null if there was success.</returns>
        private Error UpdateAncestorTimestamps(StepModel targetStep)
        {
            string currentStepId = targetStep.ParentId;
            // Starts with the target's own StepId, so a step that turns out to be its own ancestor is
            // reported as a cycle instead of looping forever.
            HashSet<string> idsTraversed = new HashSet<string> { targetStep.StepId };
            while (!currentStepId.IsNullOrEmpty() && !currentStepId.Equals(RootStepId))
            {
                if (idsTraversed.Contains(currentStepId))
                {
                    TraceLogger.Error("A cycle has been detected in the step tree for step " + currentStepId + ". Step trees may not have " +
                        "cycles, so the data in the database is invalid.");
                    return new Error(TestMonitorErrorCodes.CycleDetectedInDatabase);
                }

                idsTraversed.Add(currentStepId);

                string id = currentStepId;
                // The loop variable is copied into a local before it is used in the filter lambda,
                // so the expression captures this iteration's id. Ancestors are looked up by the
                // step's ResultId and the ancestor's StepId, the value ParentId holds.
                var updateFilter = Builders<StepModel>.Filter.Where(r => r.ResultId.Equals(targetStep.ResultId) && r.StepId.Equals(id));

                var updateStep = Builders<StepModel>.Update.Set(r => r.UpdatedAt, DateTime.UtcNow);

                StepModel currentStep;
                Error updateAncestorStepError = _mongoHelper.FindOneAndUpdate(updateFilter, updateStep, out currentStep);
                if (updateAncestorStepError != null)
                {
                    return updateAncestorStepError;
                }
                // A missing ancestor ends the walk quietly instead of returning an error.
                if (currentStep == null)
                {
                    break;
                }

                currentStepId = currentStep.ParentId;
            }

            return null;
        }

        /// <summary>
        /// Sets the UpdatedAt value to now for each of the specified Results.
        /// </summary>
        /// <param name="resultIdsToUpdate">The Results that the UpdatedAt timestamp should be updated for.</param>
        /// <returns>An MB Error if there were errors updating the Results' UpdatedAt time, or null if it was successful.</returns>
        private Error UpdateResultTimestamps(IEnumerable<string> resultIdsToUpdate)
        {
            // ORs one id filter per result into a single filter. When the sequence is empty the
            // seed stays null, and the method returns without touching the database.
            var queryFilter = resultIdsToUpdate
                .Select(resultId => Builders<ResultModel>.Filter.Where(r => r.Id.Equals(resultId)))
                .Aggregate((FilterDefinition<ResultModel>)null, (current, resultIdFilter) => current == null ? resultIdFilter : current | resultIdFilter);
            if (queryFilter == null)
            {
                return null;
            }

            var updateDefinition = Builders<ResultModel>.Update.Set(r => r.UpdatedAt, DateTime.UtcNow);
            return _mongoHelper.UpdateMany(queryFilter, updateDefinition, out MongoDB.Driver.UpdateResult _);
        }

        /// <summary>
        /// Sets the UpdatedAt value to now for the specified Result.
        /// </summary>
        /// <param name="resultId">The Result that the UpdatedAt timestamp should be updated for.</param>
        /// <returns>An MB Error if there was an error updating the Result, or null if successful.</returns>
        private Error UpdateResultTimestamp(string resultId)
        {
            var queryFilter = Builders<ResultModel>.Filter.Where(r => r.Id.Equals(resultId));
            var updateDefinition = Builders<ResultModel>.Update.Set(r => r.UpdatedAt, DateTime.UtcNow);
            return _mongoHelper.UpdateOne(queryFilter, updateDefinition, out MongoDB.Driver.UpdateResult _);
        }

        /// <summary>
        /// Updates multiple steps in the Step collection. 
        /// This method is idempotent to accommodate for service retry of updates.
        /// </summary>
        /// <param name="updates">The list of StepUpdateRequests to request updates.</param>
        /// <param name="updateResultTotalTime">Flag if API should update the total time of it's associated result.</param>
        /// <param name="updatedStepModels">Output of the StepModels represented by this batch of updates.</param>
        /// <param name="failedStepRequests">Output of StepUpdateRequests that did not successfully update.</param>
        /// <returns>An MB Error consolidating all of the inner errors this request processed where retries are not expected to succeed.</returns>
        internal ErrorEntry UpdateSteps(List<StepUpdateRequest> updates, bool updateResultTotalTime, out List<StepModel> updatedStepModels, out List<StepUpdateRequest> failedStepRequests)
        {
            updatedStepModels = new List<StepModel>();
            failedStepRequests = new List<StepUpdateRequest>();
            TraceLogger.Log(_infoPoint, "Received step update request");
            ErrorEntry concatenatedErrors = null;
            lock (_lock)
            {
                foreach (StepUpdateRequest update in updates)
                {
                    StepModel existingStep = null;
                    bool parentHasChildren = false;

                    // Status counts are kept only for leaves, so a step that has children is
                    // checked first, and its previous status is read only when it is a leaf.
                    if (update.Status != null)
                    {
                        Error error = HasAnyChildren(update.ResultId, update.StepId, out parentHasChildren);
                        if (error != null)
                        {
                            concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                            failedStepRequests.Add(update);
                            continue;
                        }

                        if (!parentHasChildren)
                        {
                            error = GetStepStatus(update.ResultId, update.StepId, out existingStep);
                            if (error != null)
                            {
                                concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, error);
                                failedStepRequests.Add(update);
                                continue;
                            }
                        }
                    }

                    // The previous status must be read before this update overwrites it, because
                    // the delta below needs both the old and the new value.
                    Error updateError = UpdateStep(update, out StepModel stepModel);
                    if (updateError != null)
                    {
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, updateError);
                        failedStepRequests.Add(update);
                    }
                    else if (stepModel == null)
                    {
                        concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, new Error(TestMonitorErrorCodes.InvalidId, update.StepId));
                        failedStepRequests.Add(update);
                    }
                    else
                    {
                        updatedStepModels.Add(stepModel);

                        updateError = UpdateAncestorTimestamps(stepModel);
                        if (updateError != null)
                        {
                            concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, updateError);
                            failedStepRequests.Add(update);
                        }

                        // A leaf step's status change moves one count from the old status to the
                        // new one. Other updates only refresh the result's UpdatedAt.
                        if (update.Status != null && !parentHasChildren)
                        {
                            var statusUpdates = ResultModel.CreateEmptyStatusTypeSummary();
                            // If the old status could not be read, only the increment is applied.
                            if (existingStep != null)
                            {
                                statusUpdates[existingStep.Status.StatusType]--;
                            }
                            statusUpdates[stepModel.Status.StatusType]++;
                            updateError = UpdateStatusTypeSummaryByDeltas(stepModel.ResultId, statusUpdates, true);
                        }
                        else
                        {
                            updateError = UpdateResultTimestamp(stepModel.ResultId);
                        }

                        if (updateError != null)
                        {
                            concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, updateError);
                            failedStepRequests.Add(update);
                        }

                        if (updateResultTotalTime)
                        {
                            updateError = UpdateTotalTimeFromSteps(stepModel.ResultId);
                            if (updateError != null)
                            {
                                concatenatedErrors = AddErrorToInnerErrors(concatenatedErrors, updateError);
                                failedStepRequests.Add(update);
                            }
                        }
                    }
                }
            }

            return concatenatedErrors;
        }

        /// <summary>
        /// Updates one step based on StepUpdateRequest.
        /// </summary>
        /// <param name="updateRequest">The fields that should be updated for a step.</param>
        /// <param name="updatedStepModel">Output of the single StepModel updated from this request.</param>
        /// <returns>An MB Error if the update fails, or null if it succeeds.</returns>
        private Error UpdateStep(StepUpdateRequest updateRequest, out StepModel updatedStepModel)
        {
            var queryFilter = Builders<StepModel>.Filter.Where(s => s.ResultId.Equals(updateRequest.ResultId));
            queryFilter &= Builders<StepModel>.Filter.Where(s => s.StepId.Equals(updateRequest.StepId));
            var updateStep = Builders<StepModel>.Update.Set(s => s.UpdatedAt, DateTime.UtcNow);

            if (updateRequest.Name != null)
            {
                updateStep = updateStep.Set(s => s.Name, updateRequest.Name);
            }
            if (updateRequest.StepType != null)
            {
                updateStep = updateStep.Set(s => s.StepType, updateRequest.StepType);
            }
            if (updateRequest.Status != null)
            {
                updateStep = updateStep.Set(s => s.Status, updateRequest.Status);
            }
            // Zero, negative and DateTime.MinValue values mean "not provided" and leave the stored
            // field unchanged. As a result, an update cannot reset the total time to zero.
            if (updateRequest.TotalTimeInSeconds > 0)
            {
                updateStep = updateStep.Set(s => s.TotalTimeInSeconds, updateRequest.TotalTimeInSeconds);
            }
            if (updateRequest.StartedAt != DateTime.MinValue)
            {
                updateStep = updateStep.Set(s => s.StartedAt, updateRequest.StartedAt);
            }
            if (updateRequest.DataModel != null)
            {
                updateStep = updateStep.Set(s => s.DataModel, updateRequest.DataModel);
            }
            // Text and Parameters are set separately, so a request that sends only one of them
            // keeps the other stored value.
            if (updateRequest.Data?.Text != null)
            {
                updateStep = updateStep.Set(s => s.Data.Text, updateRequest.Data.Text);
            }
            if (updateRequest.Data?.Parameters != null)
            {
                updateStep = updateStep.Set(s => s.Data.Parameters, updateRequest.Data.Parameters);
            }
            lock (_lock)
            {
                return _mongoHelper.FindOneAndUpdate(queryFilter, updateStep, out updatedStepModel);
            }
        }

        /// <summary>
        /// Wrapper for retrieving a StepModel for a given ResultId and StepId.
        /// </summary>
        /// <param name="resultId">The ResultId of step to retrieve.</param>
        /// <param name="stepId">The StepId of the step to retrieve.</param>
        /// <param name="step">Output of the retrieved step.</param>
        /// <returns>An MB Error if the step couldn't be retrieved, or null if it was successful.</returns>
        private Error GetStep(string resultId, string stepId, out StepModel step)
        {
            var queryFilter = Builders<StepModel>.Filter.Where(s => s.ResultId.Equals(resultId));
            queryFilter &= Builders<StepModel>.Filter.Where(s => s.StepId.Equals(stepId));

            // Multiple matches are not treated as an error; only the first match is returned.
            Error error = _mongoHelper.Find(queryFilter, out IEnumerable<StepModel> stepResults, out int _, null);
            step = stepResults.FirstOrDefault();
            return error;
        }

        #endregion

    }
}
