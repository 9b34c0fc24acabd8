using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TestMonitor.Model;

namespace NationalInstruments.Skyline.TestMonitor
{
    /// <summary>
    /// Test Monitor service implementation.
    /// </summary>
    public partial class TestMonitorService : ManagedServiceBase
    {
        /// <summary>
        /// Tries to generate a mongo StartedAt query.
        /// </summary>
        /// <param name="queries">The incoming queries.</param>
        /// <param name="filter">The generated filter.</param>
        /// <returns>An error if one occurred.</returns>
        private Error TryGenerateMongoStartedAtQuery<T>(IEnumerable<TimeQuery> queries, out FilterDefinition<T> filter)
            where T : ITimestamped
        {
            // Starts from the empty filter and ANDs one clause per query, so an empty query list
            // matches every document and several queries must all hold.
            filter = Builders<T>.Filter.Empty;
            foreach (TimeQuery query in queries)
            {
                switch (query?.Operation)
                {
                    case QueryOperator.Equal:
                        filter &= Builders<T>.Filter.Where(q => q.StartedAt.CompareTo(query.ComparisonValue) == 0);
                        break;
                    case QueryOperator.NotEqual:
                        filter &= Builders<T>.Filter.Where(q => q.StartedAt.CompareTo(query.ComparisonValue) != 0);
                        break;
                    case QueryOperator.GreaterThan:
                        filter &= Builders<T>.Filter.Where(q => q.StartedAt.CompareTo(query.ComparisonValue) > 0);
                        break;
                    case QueryOperator.LessThan:
                        filter &= Builders<T>.Filter.Where(q => q.StartedAt.CompareTo(query.ComparisonValue) < 0);
                        break;
                    case QueryOperator.GreaterThanOrEqual:
                        filter &= Builders<T>.Filter.Where(q => q.StartedAt.CompareTo(query.ComparisonValue) >= 0);
                        break;
                    case QueryOperator.LessThanOrEqual:
                        filter &= Builders<T>.Filter.Where(q => q.StartedAt.CompareTo(query.ComparisonValue) <= 0);
                        break;
                    // A null query also lands here, because query?.Operation is then null and
                    // matches no case; the whole filter is discarded rather than partly applied.
                    default: // An unknown query operation
                        filter = null;
                        return new Error(ErrorCode.Unknown);
                }
            }
            return null;
        }

        /// <summary>
        /// Converts a relative time query into an actual DateTime object, using the current time.
        /// </summary>
        /// <param name="relativeTimeQuery">The relative time query to convert.</param>
        /// <param name="startTime">The resulting start time.</param>
        /// <returns>An error if one occurred.</returns>
        private static Error GetRelativeTime(RelativeTimeQuery relativeTimeQuery, out DateTime startTime)
        {
            // Only negative values are refused; zero gives the truncated current time itself.
            if (relativeTimeQuery.Value < 0)
            {
                startTime = DateTime.MinValue;
                return new Error(TestMonitorErrorCodes.InvalidRelativeTimeValue);
            }

            int daysDifference = 0;
            int hoursDifference = 0;
            int minsDifference = 0;
            int secsDifference = 0;

            // The anchor is local time, truncated to the unit asked for: Days counts back from
            // today's midnight, Hours from the start of the current hour, and so on.
            DateTime nowMidnight = DateTime.Now.Date;

            // A unit not listed leaves every difference at zero, so the result is today's
            // midnight.
            switch (relativeTimeQuery.Unit)
            {
                case TimeUnit.Days:
                    daysDifference = relativeTimeQuery.Value;
                    break;
                case TimeUnit.Hours:
                    hoursDifference = relativeTimeQuery.Value;
                    // DateTime.Now is read again on each line, so a clock tick between reads can
                    // shift the anchor; for example a read at 10:59:59.999 then 11:00:00 gives
                    // 11:00 plus 59 minutes.
                    nowMidnight = nowMidnight.AddHours(DateTime.Now.Hour);
                    break;
                case TimeUnit.Minutes:
                    minsDifference = relativeTimeQuery.Value;
                    nowMidnight = nowMidnight.AddHours(DateTime.Now.Hour);
                    nowMidnight = nowMidnight.AddMinutes(DateTime.Now.Minute);
                    break;
                case TimeUnit.Seconds:
                    secsDifference = relativeTimeQuery.Value;
                    nowMidnight = nowMidnight.AddHours(DateTime.Now.Hour);
                    nowMidnight = nowMidnight.AddMinutes(DateTime.Now.Minute);
                    nowMidnight = nowMidnight.AddSeconds(DateTime.Now.Second);
                    break;
            }

            // The TimeSpan constructor normalises large values: 90 minutes becomes 1 hour 30
            // minutes, so at 14:20 a Minutes query of 90 gives 12:50.
            TimeSpan mostRecentAllowedStart = new TimeSpan(daysDifference, hoursDifference, minsDifference, secsDifference);
            startTime = nowMidnight - mostRecentAllowedStart;

            return null;
        }

        /// <summary>
        /// Wraps and nests a passed in error as an inner error intended for the <see cref="NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages.ErrorEntry"/>.
        /// </summary>
        /// <param name="errorEntry">An error entry to wrap error.</param>
        /// <param name="error">Original error.</param>
        private static ErrorEntry AddErrorToInnerErrors(ErrorEntry errorEntry, Error error)
        {
            // The first call creates the outer "one or more errors" entry; later calls reuse it so
            // all errors collect under one parent.
            errorEntry = errorEntry ?? new ErrorEntry
            {
                Name = TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString(),
                Message = TestMonitorErrorCodes.OneOrMoreErrorsOccurred.Message,
                InnerErrors = new List<ErrorEntry>(),
                Args = new List<string>()
            };

            errorEntry.InnerErrors.Add(new ErrorEntry
            {
                Name = error.Name,
                Message = error.Info,
                InnerErrors = new List<ErrorEntry>(),
                Args = error.Args ?? new List<string>()
            });

            return errorEntry;
        }

        /// <summary>
        /// Concatenates error entries.
        /// </summary>
        /// <param name="first">First error <see cref="ErrorEntry"/>.</param>
        /// <param name="last">Last error entry.</param>
        /// <returns>Concatenated error entries. Nulls if not appropriate.</returns>
        private static ErrorEntry ConcatenateErrorEntries(ErrorEntry first, ErrorEntry last)
        {
            // This method is only designed to combine multiple error entries specific to result posts
            // for now there is no need to be more generic. The reason for this decision is that a list of errors
            // would not include the step and data ids that produced the error. If there is a need to combine
            // error entries we could make a design that supports this need later.
            if (first?.InnerErrors == null)
            {
                // When first has no inner list, last is returned as is, which may itself be null.
                return last;
            }

            if (last?.InnerErrors == null)
            {
                return first;
            }

            // Mutates first in place; last's inner entries are shared, not copied.
            first.InnerErrors.AddRange(last.InnerErrors);
            return first;
        }

        /// <summary>
        /// Checks whether a status type is terminal.
        /// </summary>
        /// <remarks>
        /// Mirrors GetStatusType in SkylineMessageLibrary.TestMonitorMessages. Changes in one should be reflected in the other!
        /// </remarks>
        /// <param name="statusType">Status type to check.</param>
        /// <returns>True if the status type given is terminal, false otherwise.</returns>
        private bool IsTerminal(StatusType statusType)
        {
            // Any status type other than these four counts as terminal, including new enum members
            // added later.
            return !(statusType == StatusType.Running
                     || statusType == StatusType.Looping
                     || statusType == StatusType.Waiting
                     || statusType == StatusType.Custom);
        }

        /// <summary>
        /// Calculates the total time of the root-level steps of a test result.
        /// </summary>
        /// <param name="resultId">The identifier of the test result.</param>
        /// <param name="totalTimeInSeconds">The summed total time of the steps in seconds.</param>
        /// <returns>An error if the steps could not be read, null if succeeded.</returns>
        private Error CalculateTotalTimeFromSteps(string resultId, out double totalTimeInSeconds)
        {
            var filter = Builders<StepModel>.Filter.Where(s => s.ResultId.Equals(resultId));
            // Root-level means a step with no parent or whose parent is the root step id; nested
            // step times are not added, so child time is not counted twice.
            filter &= Builders<StepModel>.Filter.Where(s => string.IsNullOrEmpty(s.ParentId) || s.ParentId.Equals(RootStepId));

            IEnumerable<StepModel> stepsModels;
            int count;
            // A failed read returns its error with a total of 0, and nothing is summed.
            totalTimeInSeconds = 0;
            Error error = _mongoHelper.Find(filter, out stepsModels, out count);
            if (error != null)
            {
                return error;
            }

            // An empty step set sums to 0, so the result's total time is written as 0 seconds.
            totalTimeInSeconds = stepsModels.Sum(s => s.TotalTimeInSeconds);
            return null;

        }

        private Error UpdateTotalTimeFromSteps(string resultId)
        {
            var error = CalculateTotalTimeFromSteps(resultId, out double timeInSeconds);
            if (error != null)
            {
                return error;
            }

            var durationUpdateRequest = new ResultUpdateRequest
            {
                Id = resultId,
                TotalTimeInSeconds = timeInSeconds,
            };
            ResultModel updatedResult;
            // Only Id and TotalTimeInSeconds are set on the request; the two false flags are
            // passed to UpdateResult as they stand.
            return UpdateResult(durationUpdateRequest, false, false, out updatedResult);
        }

        /// <summary>
        /// Determines if step existed for a result and confirms it is not root step.
        /// </summary>
        /// <param name="stepId">The identifier of the test result step.</param>
        /// <returns>An error if one occurred.</returns>
        private Error ValidateNewStepId(string stepId, string resultId)
        {
            if (!string.IsNullOrEmpty(stepId))
            {
                // The root step id is reserved and can never be used for a new step.
                if (stepId.Equals(RootStepId))
                {
                    return new Error(TestMonitorErrorCodes.InvalidStepId, new []{ stepId });
                }

                StepModel stepModel;
                var error = GetStep(resultId, stepId, out stepModel);
                if (error == null)
                {
                    // The id is valid only when the lookup succeeded and found no existing step; a
                    // found step means a duplicate id.
                    if (stepModel == null)
                    {
                        return null;
                    }
                    error = new Error(TestMonitorErrorCodes.InvalidStepId, new []{ stepId });
                }
                return error;
            }

            // A null or empty id is accepted so that one can be assigned elsewhere.
            return null;
        }


        /// <summary>
        /// Determines the status by getting all of the root-level steps that are part of a result and using the fail-fast technique.
        /// </summary>
        /// <param name="updateRequest">The request to update the test result.</param>
        /// <param name="newStatus">The status to set for this result.</param>
        /// <returns>An error if one occurred.</returns>
        private Error DetermineStatusForUpdateRequest(ResultUpdateRequest updateRequest, out Status newStatus)
        {
            TraceLogger.Log(_infoPoint, "Determining test result's status from steps.");
            // Unlike the time total, this looks at every step of the result, nested ones included.
            var filter = Builders<StepModel>.Filter.Where(s => s.ResultId.Equals(updateRequest.Id));
            IEnumerable<StepModel> stepModels;
            int count;

            Error error = _mongoHelper.Find(filter, out stepModels, out count);
            if (error != null)
            {
                newStatus = null;
                return error;
            }

            var stepModelsList = stepModels.ToList();
            if (stepModelsList.IsNullOrEmpty())
            {
                newStatus = null;
                return new Error(TestMonitorErrorCodes.NoStepsAttached);
            }

            // Starts at Passed, so a result whose steps are all ranked at or below Passed ends as
            // Passed.
            newStatus = new Status
            {
                StatusType = StatusType.Passed,
                StatusName = StatusType.Passed.ToString()
            };
            foreach (var stepModel in stepModelsList)
            {
                // Relies on the enum's numeric order: the highest-valued step status wins, and on
                // a tie the first step met keeps it.
                if (stepModel.Status.StatusType > newStatus.StatusType)
                {
                    // Takes the step's Status object itself, so its StatusName carries over
                    // unchanged.
                    newStatus = stepModel.Status;
                }
            }

            TraceLogger.Log(_infoPoint, $"Determined test result's status should be: type = {newStatus.StatusType}, name = {newStatus.StatusName}.");
            return null;
        }

        /// <summary>
        /// Get alternate language names for test statuses
        /// </summary>
        private string StatusTypeDisplayName(StatusType statusType)
        {
            // Looks up the resource by the enum name under the current UI culture; a missing key
            // yields null.
            return Properties.LocalizedStrings.ResourceManager.GetString(statusType.ToString());
        }

        /// <summary>
        /// Transform part number to product
        /// </summary>
        /// <param name="resultModel">Result model object</param>
        private ResultModel TransformPartNumberToProduct(ResultModel resultModel)
        {
            var props = resultModel.Properties;
            var product = resultModel.Product;
            // Copies into locals because properties cannot be passed by ref directly; the
            // dictionary itself is mutated in place and the product may be replaced.
            PartNumberProductTransform(ref props, ref product);
            resultModel.Properties = props;
            resultModel.Product = product;
            return resultModel;
        }

        /// <summary>
        /// Build partial update for set of properties being replaced or merged.
        /// </summary>
        /// <param name="properties">Dictionary of desired properties for result.</param>
        /// <param name="product">New product for result.</param>
        /// <param name="replace">True to replace properties list in database, false to merge it with existing.</param>
        /// <param name="update"><see cref="UpdateDefinition{T}"/> to add parition update to.</param>
        /// <returns>If <paramref name="update"/> is passed in, the update with partitioned properties update is returned, otherwise returns initial partial update with properties update.</returns>
        private UpdateDefinition<ResultModel> BuildPropertyUpdateDefinition(
            Dictionary<string, string> properties,
            string product, bool replace,
            UpdateDefinition<ResultModel> update = null)
        {
            // A fresh update always stamps UpdatedAt in UTC; a passed-in update is extended
            // without a new stamp.
            update = update ?? Builders<ResultModel>.Update.Set(r => r.UpdatedAt, DateTime.UtcNow);

            // Runs before the replace or merge, so a moved part number is written as the product
            // and not kept as a property.
            PartNumberProductTransform(ref properties, ref product);

            // An empty product never clears the stored one.
            if (!string.IsNullOrEmpty(product))
            {
                update = update.Set(r => r.Product, product);
            }

            if (replace)
            {
                // completely replace the properties object in the DB
                TraceLogger.Log(_infoPoint, "Replacing test result's properties: " + string.Join(", ", properties.Select(kvp => "\"" + kvp.Key + "\": \"" + kvp.Value + "\"")) + ".");
                // Replace writes the whole dictionary, removing stored keys that are absent from
                // it.
                update = update.Set(r => r.Properties, properties);
            }
            else
            {
                // only update given properties; don't overwrite others
                TraceLogger.Log(_infoPoint, "Merging test result's properties: " + string.Join(", ", properties.Select(kvp => "\"" + kvp.Key + "\": \"" + kvp.Value + "\"")) + ".");
                // Merge sets one Properties.key field per entry, so stored keys not given are
                // kept; an empty dictionary adds nothing.
                update = properties.Aggregate(update, (current, kvp) => current.Set(r => r.Properties[kvp.Key], kvp.Value));
            }

            return update;
        }

        /// <summary>
        /// Transform part number to product by mutating the product and properties objects adding part number to product and removing nitmPartNumber from properties
        /// </summary>
        /// <param name="properties">Properties dictionary object</param>
        /// <param name="product">Product string</param>
        private static void PartNumberProductTransform(ref Dictionary<string, string> properties, ref string product)
        {
            var partNumber = string.Empty;
            // The part number moves only when no product was supplied; when one was, the property
            // stays as given.
            if (properties.TryGetValue("nitmPartNumber", out partNumber) && string.IsNullOrEmpty(product))
            {
                product = partNumber;
                properties.Remove("nitmPartNumber");
            }
        }
    }
}
