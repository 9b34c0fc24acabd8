/*
 * Exposes Test Monitor operations over HTTP by turning web request bodies into service message
 * requests, running them through the shared TestMonitorService, and mapping the returned models
 * into response objects. Each endpoint either returns a response object or writes its own reply
 * through request.SendResponse and returns null. Writes that touch several items treat an error
 * named OneOrMoreErrorsOccurred as partial success: the items that succeeded and the items that
 * failed are returned together, along with an HttpError that copies the inner errors. Shutdown and
 * Dispose are forwarded to the inner TestMonitorHttpHandler, which this object creates and owns.
 */
using System;
using System.Linq;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.TestMonitor.Extensions;
using NationalInstruments.Skyline.TestMonitor.Http;

namespace NationalInstruments.Skyline.TestMonitor
{
    /// <summary>
    /// Implements ITestMonitorWebService explicitly, so the endpoint methods can be reached only
    /// through that interface and not through an HttpHandler reference.
    /// </summary>
    public class HttpHandler : IDisposable, ITestMonitorWebService
    {
        /// <summary>
        /// Built with this object as its last argument, so the inner handler can call back into the
        /// endpoint methods below; it is disposed only through Dispose here.
        /// </summary>
        private readonly TestMonitorHttpHandler _httpHandler;
        private readonly TestMonitorService _service;
        /// <summary>
        /// Trace point named "HttpInfo", used for every log line in this class.
        /// </summary>
        private readonly TracePoint _infoPoint;
        /// <summary>
        /// Set once the inner handler has been disposed, so Dispose can be called more than once
        /// without disposing it again.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The constructor reads MessageService, WorkSubscriber, InstanceSubscriber and TraceLogger
        /// from service, so service must not be null.
        /// </summary>
        public HttpHandler(TestMonitorService service)
        {
            // The inner handler is created before _service and _infoPoint are set, so those fields
            // are still unset if it calls back into this object before the constructor returns.
            _httpHandler = new TestMonitorHttpHandler(service.MessageService, service.WorkSubscriber, service.InstanceSubscriber, this);
            _service = service;
            _infoPoint = service.TraceLogger.MakeTracePoint("HttpInfo");
        }

        #region ITestMonitorWebService
        /// <summary>
        /// Reports the file version of the assembly and the V1 operations, filtered by the
        /// privileges carried in the request data.
        /// </summary>
        RootEndpointResponse ITestMonitorWebService.RootEndpoint(IHttpRequest request)
        {
            return new RootEndpointResponse
            {
                Version = NationalInstruments.Internal.NIAssemblyInfo.FileVersion,
                V1 = new V1Operations(
                    new Privileges(request.Data.Privileges)
                )
            };
        }

        /// <summary>
        /// Returns the V1 operations for a matching version string; any other version gets an error
        /// reply sent directly.
        /// </summary>
        V1Operations ITestMonitorWebService.RootEndpointWithVersion(IHttpRequest request, string version)
        {
            // The match ignores case because of ToUpperInvariant, so "v1" and "V1" both select the
            // first case.
            switch (version.ToUpperInvariant())
            {
                case "V1":
                    return new V1Operations(
                        new Privileges(request.Data.Privileges)
                    );
                default:
                    // Any other value, such as "V2", is answered with NotFound here, and the
                    // method returns null.
                    request.SendResponse(new HttpResponse(
                        new Error(
                            WebServicesErrorCodes.NotFound
                        )
                    ));
                    return null;
            }
        }

        /// <summary>
        /// Only writes a trace line; this method sends no response itself.
        /// </summary>
        void ITestMonitorWebService.Ping(IHttpRequest request)
        {
            _service.TraceLogger.Log(_infoPoint, "Ping request received");
        }

        /// <summary>
        /// Lists results with paging only, because the ResultQuery is left empty and adds no
        /// filter.
        /// </summary>
        ResultsQueryResponse ITestMonitorWebService.GetResults(IHttpRequest request, int skip, int take)
        {
            var query = new SkylineMessageLibrary.TestMonitorMessages.ResultQuery();

            System.Collections.Generic.IEnumerable<NationalInstruments.Skyline.TestMonitor.Model.ResultModel> results;
            int totalCount;

            var error = _service.QueryResults(query, skip, take, out results, out totalCount);

            // Logged before the error check, so on failure this line shows whatever count the
            // service wrote to totalCount.
            _service.TraceLogger.Log(_infoPoint, $"Found {totalCount} results which match the query parameters");

            if (error != null)
            {
                // The service error is used as the response as it stands, with no lookup by name.
                request.SendResponse(new HttpResponse(error));

                return null;
            }

            return new ResultsQueryResponse
            {
                Results = results.Select(r => r.ToTestResultResponseObject()).ToList(),
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Creates test results, answering 201 when all succeed, returning a partial-success object
        /// when some fail, and sending a mapped error otherwise.
        /// </summary>
        ResultsPartialSuccessResponse ITestMonitorWebService.CreateResults(IHttpRequest request, CreateTestResultsRequest requestBody)
        {
            _service.TraceLogger.Log(_infoPoint, "Result creation request received");

            // A null body or null Results list gives null here; a null entry maps to null through
            // the ?. operator, and the mapped sequence then passes through DropNulls.
            var suppliedResults = requestBody?.Results?.Select(r => r?.ToResultCreateRequest()).DropNulls().ToList();

            // When there is nothing to create, the reply is 204 No Content and the service is
            // never called.
            if (suppliedResults == null || !suppliedResults.Any())
            {
                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            System.Collections.Generic.List<NationalInstruments.Skyline.TestMonitor.Model.ResultModel> createdResults;
            System.Collections.Generic.List<SkylineMessageLibrary.TestMonitorMessages.ResultCreateRequest> failed;

            var error = _service.CreateTestResults(suppliedResults, out createdResults, out failed);

            if (error == null)
            {
                // Full success is sent here as 201 Created with every created result, so the
                // method returns null.
                request.SendResponse(HttpResponse.Json(System.Net.HttpStatusCode.Created, new ResultsSuccessResponse
                {
                    Results = createdResults.Select(r => r.ToTestResultResponseObject()).ToList()
                }));

                return null;
            }

            // The error name string is compared with the enum member's ToString, so a partial
            // failure is recognised by its name.
            if (error.Name.Equals(TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString()))
            {
                // The top-level name, args and message are copied, and resource id and type are
                // left null.
                var httpError = new HttpError
                {
                    Name = error.Name,
                    Args = error.Args,
                    Message = error.Message,
                    ResourceId = null,
                    ResourceType = null
                };

                foreach (var innerError in error.InnerErrors)
                {
                    // Each inner error name is turned back into an ErrorCode through Lookup, and
                    // its message and args are kept.
                    httpError.AddInnerError(new Error(ErrorCode.Lookup(innerError.Name), innerError.Message, innerError.Args), /* resource id */ null, /* resource type */ null);
                }

                // The returned object holds both lists: results the service created and the
                // original requests that failed.
                return new ResultsPartialSuccessResponse
                {
                    Results = createdResults.Select(r => r.ToTestResultResponseObject()).ToList(),
                    Failed = failed.Select(r => new TestResultRequestObject(r)).ToList(),
                    Error = httpError
                };
            }

            // Any other error is sent with only its looked-up code; its message, args and inner
            // errors are not passed on.
            request.SendResponse(new HttpResponse(
                new Error(ErrorCode.Lookup(error.Name))
            ));

            return null;
        }

        /// <summary>
        /// Lists steps with paging only: the StepQuery is empty, no fields are excluded, and null
        /// is passed as the exclusion list when mapping.
        /// </summary>
        StepsQueryResponse ITestMonitorWebService.GetSteps(IHttpRequest request, int skip, int take)
        {
            _service.TraceLogger.Log(_infoPoint, $"Query steps request received, skip: {skip}, take: {take}");

            var stepQuery = new SkylineMessageLibrary.TestMonitorMessages.StepQuery();

            System.Collections.Generic.IEnumerable<NationalInstruments.Skyline.TestMonitor.Model.StepModel> steps;
            int totalCount;

            var error = _service.QuerySteps(stepQuery, /* excludeFields */ null, skip, take, out steps, out totalCount);

            _service.TraceLogger.Log(_infoPoint, $"Found {totalCount} steps which match the query parameters");

            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));

                return null;
            }

            return new StepsQueryResponse
            {
                Steps = steps.Select(r => r.ToTestStepResponseObject(null)).ToList(),
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Creates steps and passes updateResultTotalTime through to the service; the replies match
        /// CreateResults, except that a success with no created steps answers 204.
        /// </summary>
        StepsPartialSuccessResponse ITestMonitorWebService.CreateSteps(IHttpRequest request, TestStepCreateOrUpdateRequestObject requestBody, bool updateResultTotalTime)
        {
            // The null and empty checks happen before logging, so rejected requests leave no
            // "Creating steps" trace.
            if (requestBody == null || !(requestBody.Steps?.Any() == true))
            {
                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            _service.TraceLogger.Log(_infoPoint, "Creating steps");

            // This runs after the Any check, so a body such as Steps = [null] gets through it and
            // becomes an empty list that is still passed to the service.
            var suppliedSteps = requestBody.Steps?.Select(s => s?.ToStepCreateRequest()).DropNulls().ToList();

            System.Collections.Generic.List<NationalInstruments.Skyline.TestMonitor.Model.StepModel> createdSteps;
            System.Collections.Generic.List<SkylineMessageLibrary.TestMonitorMessages.StepCreateRequest> failed;

            var error = _service.CreateSteps(suppliedSteps, updateResultTotalTime, out createdSteps, out failed);

            if (error == null)
            {
                // A success that creates nothing, as in the [null] case, answers 204 rather than
                // 201 with an empty list.
                if (createdSteps.Any())
                {
                    request.SendResponse(HttpResponse.Json(System.Net.HttpStatusCode.Created, new StepsSuccessResponse
                    {
                        Steps = createdSteps.Select(s => s.ToTestStepResponseObject(new System.Collections.Generic.List<StepField>())).ToList()
                    }));
                }
                else
                {
                    request.SendResponse(HttpResponse.NoContent);
                }

                return null;
            }

            if (error.Name.Equals(TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString()))
            {
                var httpError = new HttpError
                {
                    Name = error.Name,
                    Args = error.Args,
                    Message = error.Message,
                    ResourceId = null,
                    ResourceType = null
                };

                foreach (var innerError in error.InnerErrors)
                {
                    httpError.AddInnerError(new Error(ErrorCode.Lookup(innerError.Name), innerError.Message, innerError.Args), /* resource id */ null, /* resource type */ null);
                }

                // Failed step requests are wrapped back into TestStepRequestObject so the caller
                // gets its input returned.
                return new StepsPartialSuccessResponse
                {
                    Steps = createdSteps.Select(s => s.ToTestStepResponseObject(new System.Collections.Generic.List<StepField>())).ToList(),
                    Failed = failed.Select(s => new TestStepRequestObject(s)).ToList(),
                    Error = httpError
                };
            }

            request.SendResponse(new HttpResponse(
                new Error(ErrorCode.Lookup(error.Name))
            ));

            return null;
        }

        /// <summary>
        /// Deletes one result by wrapping its id in a one-element list for the batch DeleteResults
        /// service call.
        /// </summary>
        void ITestMonitorWebService.DeleteResult(IHttpRequest request, string resultId, bool deleteSteps)
        {
            _service.TraceLogger.Log(_infoPoint, $"Attempting to delete result with ID {resultId}");

            System.Collections.Generic.List<NationalInstruments.Skyline.TestMonitor.Model.ResultModel> deletedResults;
            System.Collections.Generic.List<string> failed;

            var error = _service.DeleteResults(new[] { resultId }.ToList(), deleteSteps, out deletedResults, out failed);

            if (error == null)
            {
                // Success is answered with 204 No Content.
                request.SendResponse(HttpResponse.NoContent);

                return;
            }

            if (error.Name.Equals(TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString()))
            {
                // With a single id, only the first inner error is reported, and it replaces the
                // outer error entirely.
                var firstError = error.InnerErrors.FirstOrDefault();

                var httpError = new HttpError
                {
                    Name = firstError.Name,
                    Args = firstError.Args,
                    Message = firstError.Message,
                    ResourceId = null,
                    ResourceType = null
                };

                // The error is sent as JSON with no status code chosen here.
                request.SendResponse(HttpResponse.Json(httpError));

                return;
            }

            request.SendResponse(new HttpResponse(
                new Error(
                    ErrorCode.Lookup(error.Name)
                )
            ));
        }

        /// <summary>
        /// Deletes a batch of results; a null body, null Ids or empty Ids gives 204 without calling
        /// the service.
        /// </summary>
        DeleteResultsResponse ITestMonitorWebService.DeleteResults(IHttpRequest request, DeleteResultsRequest requestBody)
        {
            if (!(requestBody?.Ids?.Any() == true))
            {
                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            // Ids has a Count, so it is a materialised collection and is passed to the service
            // unchanged.
            _service.TraceLogger.Log(_infoPoint, $"Deleting {requestBody.Ids.Count} results.");

            System.Collections.Generic.List<NationalInstruments.Skyline.TestMonitor.Model.ResultModel> deleted;
            System.Collections.Generic.List<string> failed;

            // DeleteSteps comes from the body and is passed to the service, which decides whether
            // the results' steps are deleted too.
            var error = _service.DeleteResults(requestBody.Ids, requestBody.DeleteSteps, out deleted, out failed);

            if (error == null)
            {
                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            if (error.Name.Equals(TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString()))
            {
                var httpError = new HttpError
                {
                    Name = error.Name,
                    Args = error.Args,
                    Message = error.Message,
                    ResourceId = null,
                    ResourceType = null
                };

                foreach (var innerError in error.InnerErrors)
                {
                    httpError.AddInnerError(new Error(ErrorCode.Lookup(innerError.Name), innerError.Message, innerError.Args), /* resource id */ null, /* resource type */ null);
                }

                // Only the ids of deleted models are returned; Failed is the service's list of id
                // strings, passed through as is.
                return new DeleteResultsResponse
                {
                    Ids = deleted.Select(r => r.Id).ToList(),
                    Failed = failed,
                    Error = httpError
                };
            }

            // Any other error is sent as the looked-up code alone.
            request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(error.Name))));
            
            return null;
        }

        /// <summary>
        /// Deletes one step by building a one-element StepDeleteRequest list from the route ids.
        /// </summary>
        void ITestMonitorWebService.DeleteStep(IHttpRequest request, string resultId, string stepId, bool updateResultTotalTime)
        {
            var deleteRequest = new SkylineMessageLibrary.TestMonitorMessages.StepDeleteRequest
            {
                StepId = stepId,
                ResultId = resultId
            };

            _service.TraceLogger.Log(_infoPoint, $"Attempting to delete step with result ID {resultId} and step ID {stepId}");

            System.Collections.Generic.List<NationalInstruments.Skyline.TestMonitor.Model.StepModel> deleted;
            System.Collections.Generic.List<SkylineMessageLibrary.TestMonitorMessages.StepDeleteRequest> failed;

            var error = _service.DeleteSteps(new[] { deleteRequest }.ToList(), updateResultTotalTime, out deleted, out failed);

            if (error == null)
            {
                // On success nothing is sent here, unlike DeleteResult, which sends 204 itself.
                return;
            }

            // The first inner error is used only when at least one exists; an
            // OneOrMoreErrorsOccurred error with no inner errors falls through to the generic
            // reply below.
            if (error.Name.Equals(TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString()) && error.InnerErrors.Any())
            {
                var innerError = error.InnerErrors.FirstOrDefault();

                var httpError = new HttpError
                {
                    Name = innerError.Name,
                    Args = innerError.Args,
                    Message = innerError.Message,
                    ResourceId = null,
                    ResourceType = null
                };

                request.SendResponse(HttpResponse.Json(httpError));

                return;
            }

            request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(error.Name))));
        }

        /// <summary>
        /// Deletes several steps, each named by a step and result id pair; a null body or empty
        /// Steps gives 204.
        /// </summary>
        StepsDeletePartialSuccessResponse ITestMonitorWebService.DeleteSteps(IHttpRequest request, TestStepsDeleteRequest requestBody, bool updateResultTotalTime)
        {
            if (!(requestBody?.Steps?.Any() == true))
            {
                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            _service.TraceLogger.Log(_infoPoint, "Deleting steps.");

            // Entries are converted without ?., unlike CreateSteps and UpdateSteps, before the
            // results pass through DropNulls.
            var deleteRequests = requestBody.Steps?.Select(s => s.ToStepDeleteRequest()).DropNulls().ToList();

            System.Collections.Generic.List<NationalInstruments.Skyline.TestMonitor.Model.StepModel> deleted;
            System.Collections.Generic.List<SkylineMessageLibrary.TestMonitorMessages.StepDeleteRequest> failed;

            var error = _service.DeleteSteps(deleteRequests, updateResultTotalTime, out deleted, out failed);

            if (error == null)
            {
                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            if (error.Name.Equals(TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString()))
            {
                var httpError = new HttpError
                {
                    Name = error.Name,
                    Args = error.Args,
                    Message = error.Message,
                    ResourceId = null,
                    ResourceType = null
                };

                foreach (var innerError in error.InnerErrors)
                {
                    httpError.AddInnerError(new Error(ErrorCode.Lookup(innerError.Name), innerError.Message, innerError.Args), /* resource id */ null, /* resource type */ null);
                }

                // Deleted models are reduced to id pairs, and failed requests are rebuilt as pairs
                // from their StepId and ResultId, so both lists have the same shape.
                return new StepsDeletePartialSuccessResponse
                {
                    Steps = deleted.Select(s => s.ToStepIdResultIdPair()).ToList(),
                    Failed = failed.Select(s => new StepIdResultIdPair(s.StepId, s.ResultId)).ToList(),
                    Error = httpError
                };
            }

            request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(error.Name))));

            return null;
        }

        /// <summary>
        /// Updates results; Replace and DetermineStatusFromSteps are passed to the service
        /// unchanged.
        /// </summary>
        ResultsPartialSuccessResponse ITestMonitorWebService.UpdateResults(IHttpRequest request, UpdateTestResultsRequest requestBody)
        {
            if (!(requestBody?.Results?.Any() == true))
            {
                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            _service.TraceLogger.Log(_infoPoint, "Updating results");

            System.Collections.Generic.List<NationalInstruments.Skyline.TestMonitor.Model.ResultModel> updated;
            System.Collections.Generic.List<SkylineMessageLibrary.TestMonitorMessages.ResultUpdateRequest> failed;

            // Null entries become null through ?. before DropNulls, as in CreateResults.
            var suppliedResults = requestBody.Results.Select(r => r?.ToResultUpdateRequest()).DropNulls().ToList();

            var error = _service.UpdateResults(suppliedResults, requestBody.Replace, requestBody.DetermineStatusFromSteps, out updated, out failed);

            if (error == null)
            {
                // Success answers 200 with the updated results, or 204 when the service updated
                // none.
                if (updated.Any())
                {
                    request.SendResponse(HttpResponse.Json(System.Net.HttpStatusCode.OK, new ResultsSuccessResponse
                    {
                        Results = updated.Select(r => r.ToTestResultResponseObject()).ToList()
                    }));

                    return null;
                }

                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            if (error.Name.Equals(TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString()))
            {
                var httpError = new HttpError
                {
                    Name = error.Name,
                    Args = error.Args,
                    Message = error.Message,
                    ResourceId = null,
                    ResourceType = null
                };

                foreach (var innerError in error.InnerErrors)
                {
                    httpError.AddInnerError(new Error(ErrorCode.Lookup(innerError.Name), innerError.Message, innerError.Args), /* resource id */ null, /* resource type */ null);
                }

                // The partial-success shape matches CreateResults, with updated results in place
                // of created ones.
                return new ResultsPartialSuccessResponse
                {
                    Results = updated.Select(r => r.ToTestResultResponseObject()).ToList(),
                    Failed = failed.Select(r => new TestResultRequestObject(r)).ToList(),
                    Error = httpError
                };
            }

            request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(error.Name))));

            return null;
        }

        /// <summary>
        /// Updates steps; the replies follow UpdateResults, and updateResultTotalTime is passed
        /// through to the service.
        /// </summary>
        StepsPartialSuccessResponse ITestMonitorWebService.UpdateSteps(IHttpRequest request, TestStepCreateOrUpdateRequestObject requestBody, bool updateResultTotalTime)
        {
            if (requestBody == null || !(requestBody.Steps?.Any() == true))
            {
                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            _service.TraceLogger.Log(_infoPoint, "Updating steps");

            // This runs after the Any check, so a list holding only nulls reaches the service as
            // an empty list.
            var suppliedSteps = requestBody.Steps?.Select(s => s?.ToStepUpdateRequest()).DropNulls().ToList();

            System.Collections.Generic.List<NationalInstruments.Skyline.TestMonitor.Model.StepModel> updatedSteps;
            System.Collections.Generic.List<SkylineMessageLibrary.TestMonitorMessages.StepUpdateRequest> failedSteps;

            var error = _service.UpdateSteps(suppliedSteps, updateResultTotalTime, out updatedSteps, out failedSteps);

            if (error == null)
            {
                if (updatedSteps.Any())
                {
                    request.SendResponse(HttpResponse.Json(System.Net.HttpStatusCode.OK, new StepsSuccessResponse
                    {
                        Steps = updatedSteps.Select(s => s.ToTestStepResponseObject(new System.Collections.Generic.List<StepField>())).ToList()
                    }));

                    return null;
                }

                request.SendResponse(HttpResponse.NoContent);

                return null;
            }

            if (error.Name.Equals(TestMonitorErrorCodes.OneOrMoreErrorsOccurred.ToString()))
            {
                var httpError = new HttpError
                {
                    Name = error.Name,
                    Args = error.Args,
                    Message = error.Message,
                    ResourceId = null,
                    ResourceType = null
                };

                foreach (var innerError in error.InnerErrors)
                {
                    httpError.AddInnerError(new Error(ErrorCode.Lookup(innerError.Name), innerError.Message, innerError.Args), /* resource id */ null, /* resource type */ null);
                }

                return new StepsPartialSuccessResponse
                {
                    Steps = updatedSteps.Select(s => s.ToTestStepResponseObject(new System.Collections.Generic.List<StepField>())).ToList(),
                    Failed = failedSteps.Select(s => new TestStepRequestObject(s)).ToList(),
                    Error = httpError
                };
            }

            request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(error.Name))));

            return null;
        }

        /// <summary>
        /// Lists results filtered by the posted query; with a null body every filter is null, so
        /// the query matches the one GetResults uses.
        /// </summary>
        ResultsQueryResponse ITestMonitorWebService.QueryResults(IHttpRequest request, TestResultQueryObject postBody, int skip, int take)
        {
            _service.TraceLogger.Log(_infoPoint, $"Query results request received, skip: {skip}, take: {take}");

            var query = new SkylineMessageLibrary.TestMonitorMessages.ResultQuery
            {
                FileIds = postBody?.FileIds,
                Ids = postBody?.Ids,
                Keywords = postBody?.Keywords,
                Operators = postBody?.Operators,
                ProgramNames = postBody?.ProgramNames,
                Properties = postBody?.Properties,
                SerialNumbers = postBody?.SerialNumbers,
                Statuses = postBody?.Statuses?.Select(s => s?.ToStatus()).ToList(),
                Products = postBody?.Products,
                SystemIds = postBody?.SystemIds,
                HostNames = postBody?.HostNames,
                StartedAtQuery = postBody?.StartedAtQuery?.Select(s => s?.ToTimeQuery()).ToList(),
                UpdatedAtQuery = postBody?.UpdatedAtQuery?.Select(u => u?.ToTimeQuery()).ToList(),
                StartedWithin = postBody?.StartedWithin?.ToRelativeTimeQuery(),
                UpdatedWithin = postBody?.UpdatedWithin?.ToRelativeTimeQuery(),
                SortBy = postBody?.SortBy?.Select(s => s?.ToResultSortDefinition()).ToList()
            };

            System.Collections.Generic.IEnumerable<NationalInstruments.Skyline.TestMonitor.Model.ResultModel> results;
            int totalCount;

            var error = _service.QueryResults(query, skip, take, out results, out totalCount);

            _service.TraceLogger.Log(_infoPoint, $"Found {totalCount} results which match the query parameters");

            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));

                return null;
            }

            return new ResultsQueryResponse
            {
                Results = results.Select(r => r.ToTestResultResponseObject()).ToList(),
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Lists steps filtered by the posted query, with optional field exclusion.
        /// </summary>
        StepsQueryResponse ITestMonitorWebService.QuerySteps(IHttpRequest request, TestStepQueryObject postBody, int skip, int take)
        {
            _service.TraceLogger.Log(_infoPoint, $"Query steps request received, skip: {skip}, take: {take}");

            var stepQuery = new SkylineMessageLibrary.TestMonitorMessages.StepQuery
            {
                Statuses = postBody?.Statuses?.Select(s => s?.ToStatus()).ToList(),
                Names = postBody?.Names,
                ParentIds = postBody?.ParentIds,
                Path = postBody?.Path,
                PathIds = postBody?.PathIds,
                ResultIds = postBody?.ResultIds,
                StepIds = postBody?.StepIds,
                StartedAtQuery = postBody?.StartedAtQuery?.Select(s => s?.ToTimeQuery()).ToList(),
                UpdatedAtQuery = postBody?.UpdatedAtQuery?.Select(s => s?.ToTimeQuery()).ToList(),
                SortBy = postBody?.SortBy?.Select(s => s?.ToStepSortDefinition()).ToList()
            };

            System.Collections.Generic.IEnumerable<NationalInstruments.Skyline.TestMonitor.Model.StepModel> results;
            int totalCount;

            // Excluded fields are converted for the service query, and the original web values are
            // passed again when mapping each step, so the same set is used in both places.
            var excludeFields = postBody?.ExcludeFields?.Select(e => e.ToAmqpStepField()).ToList();

            var error = _service.QuerySteps(stepQuery, excludeFields, skip, take, out results, out totalCount);

            _service.TraceLogger.Log(_infoPoint, $"Found {totalCount} steps which match the query parameters");

            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));

                return null;
            }

            return new StepsQueryResponse
            {
                Steps = results.Select(r => r.ToTestStepResponseObject(postBody?.ExcludeFields)).ToList(),
                TotalCount = totalCount
            };
        }
        #endregion

        /// <summary>
        /// Forwards to the inner handler; this object's own state is not changed.
        /// </summary>
        public void Shutdown()
        {
            _httpHandler.Shutdown();
        }

        #region IDispose
        /// <summary>
        /// Only a disposing call does any work, and _disposed is set after disposal, so a second
        /// call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _httpHandler.Dispose();

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer call is suppressed because Dispose(false) does nothing here.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
