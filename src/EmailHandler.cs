using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Skyline.TestMonitor.Extensions;
using NationalInstruments.Skyline.SkylineMessageLibrary.SmtpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.TestMonitor.Model;
using NationalInstruments.Web.ServerConfiguration.Utilities;

namespace NationalInstruments.Skyline.TestMonitor
{

    /// <summary>
    /// Handles email notifications
    /// </summary>
    internal class EmailHandler: INotificationHandler
    {
        private SmtpAmqpApi _smtpService;

        private TestMonitorService _testMonitorService;

        private WebServerLinkGenerator _linkGenerator;

        /// <summary>
        /// Stored times are UTC, so the zone suffix is the literal text UTC.
        /// </summary>
        private const string DateTimeFormat = "MMMM dd, yyyy hh:mm:ss tt 'UTC'";
        /// <summary>
        /// Two decimals, so 12.3456 seconds renders as "12.35".
        /// </summary>
        private const string TotalTimeFormat = "0.00";

        private const string DefaultTemplateName = "TestStand Sequence Completed Email Template";

        /// <summary>
        /// Constructor for an email notification handler
        /// </summary>
        public EmailHandler(SmtpAmqpApi smtpService, TestMonitorService testMonitorService, WebServerLinkGenerator linkGenerator)
        {
            _smtpService = smtpService;
            _testMonitorService = testMonitorService;
            _linkGenerator = linkGenerator;
        }

        /// <summary>
        /// Requests that the SMTP service send an email to a given list of addresses.
        ///
        /// </summary>
        /// <remarks>This function needs to create a fire and forget task since a lot of the work being done is awaiting (GetWebServerUri) and can trigger SynchronizationContext exceptions.</remarks>
        /// <param name="resultId">Result id to get email contents from.</param>
        /// <param name="toAddresses">List of strings containing addresses to send email to.</param>
        /// <param name="templateName">Template name for this notification.</param>
        /// <param name="templateId">Template UUID to use. If null, will find the template by name instead.</param>
        /// <param name="addressGroupId">UUID of a specific address group for this notification. If empty, a
        /// new addressGroup containing only entries in toAddresses will be created and sent to SMTP service.</param>
        public void NotifyResultComplete(string resultId, List<string> toAddresses, string templateName, string templateId, string addressGroupId)
        {
            // The task is not awaited; errors surface only through the trace logger, so callers
            // never see a failure.
            NotifyResultCompleteAsync(resultId, toAddresses, templateName, templateId, addressGroupId).FireAndForgetWithLogging(_testMonitorService.TraceLogger);
        }

        /// <summary>
        /// Requests that the SMTP service send an email to a given list of addresses.
        ///
        /// </summary>
        /// <param name="resultId">Result id to get email contents from.</param>
        /// <param name="toAddresses">List of strings containing addresses to send email to.</param>
        /// <param name="templateName">Template name for this notification.</param>
        /// <param name="templateId">Template UUID to use. If null, will find the template by name instead.</param>
        /// <param name="addressGroupId">UUID of a specific address group for this notification. If empty, a
        /// new addressGroup containing only entries in toAddresses will be created and sent to SMTP service.</param>
        public async Task NotifyResultCompleteAsync(string resultId, List<string> toAddresses, string templateName, string templateId, string addressGroupId)
        {
            var getWebServerUriTask = _linkGenerator.GetWebServerBaseUriAsync();
            //  If templateName is null, use the generic template for TestStand.
            if (templateName == null)
            {
                // A null name falls back to the default template; an empty name is kept and is
                // looked up as it stands.
                templateName = DefaultTemplateName;
            }

            // An empty addressGroupId is passed through unchanged, with toAddresses as the
            // recipients.
            var addressGroup = new SmtpAddressGroupEntry()
            {
                Id = addressGroupId,
                ToAddresses = toAddresses
            };

            var template = new SmtpTemplateEntry()
            {
                Id = string.IsNullOrEmpty(templateId) ? GetTemplateIdByName(templateName) : templateId
            };

            var queriedResult = GetResultById(resultId);
            // The web server address lookup was started before the template and result lookups so
            // it runs alongside them; it is awaited only here, where the field values need it.
            var fieldValues = GetFieldValuesForResult(queriedResult, await getWebServerUriTask);

            // Nothing is sent when the template id lookup failed or the result was not found.
            if (template.Id != null && fieldValues != null)
            {
                _smtpService.SendEmailToAddressGroup(template, addressGroup, fieldValues);
            }
        }

        /// <summary>
        /// Gets the Id of the a template based on the name, if the template can
        /// be found.
        /// </summary>
        /// <param name="name">Template name to look for.</param>
        /// <returns>The template id, or null if not found.</returns>
        private string GetTemplateIdByName(string name)
        {
            var response = _smtpService.GetTemplateListItems();
            if (response.HasError)
            {
                return null;
            }

            // Name matching is exact and case-sensitive, and the first match wins when several
            // templates share a name. A null result list or no match yields a null id rather than
            // an exception.
            return response.Result?.Where(info => info.Name.Equals(name))?.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Builds the replacement values dictionary from result fields.
        /// </summary>
        /// <param name="result">Result to extract values from.</param>
        /// <param name="baseUri">Uri from current server web server.</param>
        /// <returns>A dictionary mapping field identifier to string replacement values.</returns>
        private Dictionary<string, string> GetFieldValuesForResult(ResultModel result, string baseUri)
        {
            if (result == null)
            {
                // A missing result sends no field values at all rather than an empty dictionary.
                return null;
            }

            Dictionary<string, string> replacementValues = new Dictionary<string, string>()
            {
                { "startedAt", result.StartedAt.ToString(DateTimeFormat) },
                { "updatedAt", result.UpdatedAt.ToString(DateTimeFormat) },
                { "statusName", result.Status.StatusName },
                { "programName", result.ProgramName },
                { "id", result.Id },
                { "systemId", result.SystemId },
                { "operator", result.Operator },
                { "serialNumber", result.SerialNumber },
                { "totalTimeInSeconds", result.TotalTimeInSeconds.ToString(TotalTimeFormat) },
                { "baseUri", baseUri ?? string.Empty }
            };

            //  Loop over the properties on the result, and copy all of them over.
            foreach (var keyValue in result.Properties)
            {
                // Custom properties are copied after the built-in fields, so a property named like
                // "id" or "startedAt" overwrites the built-in value instead of throwing as Add
                // would.
                replacementValues[keyValue.Key] = keyValue.Value;
            }

            return replacementValues;
        }

        /// <summary>
        /// Gets a result model by id.
        /// </summary>
        /// <param name="resultId">Id of desired result.</param>
        /// <returns>ResultModel for matching result id, or null if none exists.</returns>
        private ResultModel GetResultById(string resultId)
        {
            var query = new ResultQuery()
            {
                Ids = new List<string>{ resultId },
            };

            // QueryResults returns non-null on failure, so any returned value means no result;
            // asking for one item from offset zero is enough because the query filters on a single
            // id.
            if (_testMonitorService.QueryResults(query, 0, 1, out var results, out var totalCount) != null)
            {
                return null;
            }

            return results.FirstOrDefault();
        }
    }
}
