/*
 * Builds the MongoDB query pieces behind test monitor lookups: sort definitions, status filters,
 * UpdatedAt time filters and paged finds. Status clauses are joined with OR and then ANDed onto a
 * caller's filter, while time clauses are all ANDed together. Sort and skip/limit steps are
 * FluentFindOperation delegates that wrap any earlier delegate, so the order they are wrapped in
 * is the order they run on the fluent find. Paged reads and counts go through _mongoHelper while
 * holding _lock.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using System.Linq;
using System.Linq.Expressions;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.TestMonitor.Model;
using NationalInstruments.Skyline.SkylineMessageLibrary;

namespace NationalInstruments.Skyline.TestMonitor
{
    public partial class TestMonitorService : ManagedServiceBase
    {
        private SortDefinition<TDocument> BuildSortDefinition<TDocument>(Expression<Func<TDocument, object>> field, bool orderByDescending)
        {
            return orderByDescending ? MongoDB.Driver.Builders<TDocument>.Sort.Descending(field) : MongoDB.Driver.Builders<TDocument>.Sort.Ascending(field);
        }

        /// <summary>
        /// Null entries are skipped. If no usable status is given, statusFilter stays Empty and no
        /// status condition is added to filter. For example, Custom "Flaky" plus Passed gives
        /// filter AND (StatusName == "Flaky" OR StatusType == Passed).
        /// </summary>
        private FilterDefinition<T> IntersectFilterWithStatusQuery<T>(FilterDefinition<T> filter, IEnumerable<Status> statuses) where T : IStatusProvider
        {
            var statusFilter = MongoDB.Driver.Builders<T>.Filter.Empty;

            foreach (var status in statuses)
            {
                if (status != null)
                {
                    // Handle Custom case: custom statuses differ only by name.
                    if (status.StatusType == StatusType.Custom && !string.IsNullOrEmpty(status.StatusName))
                    {
                        // Matches on the name alone, so a stored status with any type but this
                        // name is selected.
                        var statusNameFilter = MongoDB.Driver.Builders<T>.Filter.Where(q => q.Status.StatusName.Equals(status.StatusName));
                        // The first clause replaces the Empty seed instead of being ORed with it,
                        // so the disjunction holds only status clauses.
                        if (statusFilter.Equals(MongoDB.Driver.Builders<T>.Filter.Empty))
                        {
                            statusFilter = statusNameFilter;
                        }
                        else
                        {
                            statusFilter = statusFilter | statusNameFilter;
                        }
                    }
                    else // Handle all other cases.
                    {
                        // A Custom status with a null or empty name also lands here and matches
                        // every document whose type is Custom.
                        var statusTypeFilter = MongoDB.Driver.Builders<T>.Filter.Where(q => q.Status.StatusType.Equals(status.StatusType));
                        if (statusFilter.Equals(MongoDB.Driver.Builders<T>.Filter.Empty))
                        {
                            statusFilter = statusTypeFilter;
                        }
                        else
                        {
                            statusFilter = statusFilter | statusTypeFilter;
                        }
                    }
                }
            }

            return filter & statusFilter;
        }

        /// <summary>
        /// Returns the helper's Error, with model and totalCount set through out parameters. A take
        /// of 0 only counts and returns an empty list. A negative take falls back to DefaultTake.
        /// For example, skip 20 and take 10 return documents 21 to 30 of the filtered set.
        /// </summary>
        private Error SkipAndLimitFind<T>(FilterDefinition<T> filter, int skip, int take, out IEnumerable<T> model, out int totalCount, FluentFindOperation<T, T> additionalOps = null) where T : ITestDataObject
        {
            lock (_lock)
            {
                // A negative skip is rejected before the database is touched, and both outputs are
                // cleared.
                if (skip < 0)
                {
                    totalCount = 0;
                    model = null;
                    return new Error(TestMonitorErrorCodes.SkipCannotBeNegative);
                }

                FluentFindOperation<T, T> skipAndTakeOp;
                if (take == 0)
                {
                    model = new List<T>();
                    Error countError = _mongoHelper.Count(filter, out long count);
                    // The long count is narrowed to int to fit the out parameter.
                    totalCount = (int)count;
                    return countError;
                }
                else if (take > 0)
                {
                    skipAndTakeOp = AddSkipAndTakeOp(skip, take, additionalOps);
                }
                else
                {
                    skipAndTakeOp = AddSkipAndTakeOp(skip, DefaultTake, additionalOps);
                }

                return _mongoHelper.Find(filter, out model, out totalCount, skipAndTakeOp);
            }
        }

        private FluentFindOperation<TDocument, TProjection> AddSkipAndTakeOp<TDocument, TProjection>(int skip, int take, FluentFindOperation<TDocument, TProjection> additionalOps = null) where TDocument : ITestDataObject
        {
            // additionalOps runs first and Skip/Limit are applied to its result. Because of this,
            // paging comes after any sort that was built earlier.
            return additionalOps == null ? new FluentFindOperation<TDocument, TProjection>(f => f.Skip(skip).Limit(take)) : new FluentFindOperation<TDocument, TProjection>(f => additionalOps(f).Skip(skip).Limit(take));
        }

        private FluentFindOperation<TDocument, TProjection> AddSortOp<TDocument, TProjection>(SortDefinition<TDocument> sortDefinition, FluentFindOperation<TDocument, TProjection> additionalOps = null) where TDocument : ITestDataObject
        {
            // Sort is appended after additionalOps. To sort before paging, build with this method
            // first and pass its result into AddSkipAndTakeOp.
            return additionalOps == null ? new FluentFindOperation<TDocument, TProjection>(f => f.Sort(sortDefinition)) : new FluentFindOperation<TDocument, TProjection>(f => additionalOps(f).Sort(sortDefinition));
        }

        private bool IsNullOrEmpty<T>(IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return true;
            }
            return !enumerable.Any();
        }

        /// <summary>
        /// Each query adds one UpdatedAt clause with AND. For example, GreaterThan t1 and LessThan
        /// t2 give t1 &lt; UpdatedAt &lt; t2. An empty sequence leaves the filter Empty and returns
        /// null, meaning no error.
        /// </summary>
        private Error TryGenerateMongoUpdatedAtQuery<T>(IEnumerable<TimeQuery> queries, out FilterDefinition<T> filter) where T : ITimestamped
        {
            filter = MongoDB.Driver.Builders<T>.Filter.Empty;
            foreach (var query in queries)
            {
                // A null query gives a null Operation and reaches default, just as an unlisted
                // operator does.
                switch (query?.Operation)
                {
                    case QueryOperator.Equal:
                        filter &= MongoDB.Driver.Builders<T>.Filter.Where(q => q.UpdatedAt.CompareTo(query.ComparisonValue) == 0);
                        break;
                    case QueryOperator.NotEqual:
                        filter &= MongoDB.Driver.Builders<T>.Filter.Where(q => q.UpdatedAt.CompareTo(query.ComparisonValue) != 0);
                        break;
                    case QueryOperator.GreaterThan:
                        filter &= MongoDB.Driver.Builders<T>.Filter.Where(q => q.UpdatedAt.CompareTo(query.ComparisonValue) > 0);
                        break;
                    case QueryOperator.LessThan:
                        filter &= MongoDB.Driver.Builders<T>.Filter.Where(q => q.UpdatedAt.CompareTo(query.ComparisonValue) < 0);
                        break;
                    case QueryOperator.GreaterThanOrEqual:
                        filter &= MongoDB.Driver.Builders<T>.Filter.Where(q => q.UpdatedAt.CompareTo(query.ComparisonValue) >= 0);
                        break;
                    case QueryOperator.LessThanOrEqual:
                        filter &= MongoDB.Driver.Builders<T>.Filter.Where(q => q.UpdatedAt.CompareTo(query.ComparisonValue) <= 0);
                        break;
                    default:
                        // On failure the filter is cleared, so callers must check the returned
                        // Error before using it.
                        filter = null;
                        return new Error(ErrorCode.Unknown);
                }
            }
            return null;
        }
    }
}
