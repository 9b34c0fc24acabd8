using System.Net;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
	[System.CodeDom.Compiler.GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public interface ITestMonitorWebService
    {
        [HttpResponseData(HttpStatusCode.OK)]
        ResultsPartialSuccessResponse CreateResults(IHttpRequest request, [HttpRequestData] CreateTestResultsRequest requestBody);

        [HttpResponseData(HttpStatusCode.OK)]
        StepsPartialSuccessResponse CreateSteps(IHttpRequest request, [HttpRequestData] TestStepCreateOrUpdateRequestObject requestBody, bool updateResultTotalTime = false);

        [HttpResponseData(HttpStatusCode.NoContent)]
        void DeleteResult(IHttpRequest request, string resultId, bool deleteSteps = true);

        [HttpResponseData(HttpStatusCode.OK)]
        DeleteResultsResponse DeleteResults(IHttpRequest request, [HttpRequestData] DeleteResultsRequest requestBody);

        [HttpResponseData(HttpStatusCode.NoContent)]
        void DeleteStep(IHttpRequest request, string resultId, string stepId, bool updateResultTotalTime = false);

        [HttpResponseData(HttpStatusCode.OK)]
        StepsDeletePartialSuccessResponse DeleteSteps(IHttpRequest request, [HttpRequestData] TestStepsDeleteRequest requestBody, bool updateResultTotalTime = false);

        [HttpResponseData(HttpStatusCode.OK)]
        ResultsQueryResponse GetResults(IHttpRequest request, int skip = 0, int take = -1);

        [HttpResponseData(HttpStatusCode.OK)]
        StepsQueryResponse GetSteps(IHttpRequest request, int skip = 0, int take = -1);

        [HttpResponseData(HttpStatusCode.NoContent)]
        void Ping(IHttpRequest request);

        [HttpResponseData(HttpStatusCode.OK)]
        ResultsQueryResponse QueryResults(IHttpRequest request, [HttpRequestData] TestResultQueryObject postBody = null, int skip = 0, int take = -1);

        [HttpResponseData(HttpStatusCode.OK)]
        StepsQueryResponse QuerySteps(IHttpRequest request, [HttpRequestData] TestStepQueryObject postBody = null, int skip = 0, int take = -1);

        [HttpResponseData(HttpStatusCode.OK)]
        RootEndpointResponse RootEndpoint(IHttpRequest request);

        [HttpResponseData(HttpStatusCode.OK)]
        V1Operations RootEndpointWithVersion(IHttpRequest request, string version);

        [HttpResponseData(HttpStatusCode.OK)]
        ResultsPartialSuccessResponse UpdateResults(IHttpRequest request, [HttpRequestData] UpdateTestResultsRequest requestBody);

        [HttpResponseData(HttpStatusCode.OK)]
        StepsPartialSuccessResponse UpdateSteps(IHttpRequest request, [HttpRequestData] TestStepCreateOrUpdateRequestObject requestBody, bool updateResultTotalTime = false);
    }
}
