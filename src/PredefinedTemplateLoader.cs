/*
 * Creates predefined SMTP email templates from JSON files in the TestMonitorEmailTemplates
 * configuration directory, five seconds after construction, through the base loader. It lists the
 * existing templates, matches them to file templates by name only, and creates or updates
 * templates through the SMTP message API.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.SmtpMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TestMonitor
{
    internal class PredefinedTemplateLoader : PredefinedItemLoader<SmtpTemplateEntry, SmtpTemplateListItem>
    {
        private const string PredefinedTemplateDirectoryName = "TestMonitorEmailTemplates";
        private const int TemplateLoadTimeoutSeconds = 5;
        private SmtpAmqpApi _smtpService;

        public PredefinedTemplateLoader(MessageService messageService, ITraceLogger traceLogger, TracePoint tracePoint)
            : base(TemplateLoadTimeoutSeconds, PredefinedTemplateDirectoryName, messageService, traceLogger, tracePoint)
        {
            _smtpService = new SmtpAmqpApi(messageService, traceLogger);
        }

        protected override bool CompareItems(SmtpTemplateEntry fileItem, SmtpTemplateListItem existingItem)
        {
            // A template file with no Name matches only an existing template with no Name.
            return string.Equals(fileItem.Name, existingItem.Name);
        }

        protected override ResultTuple<string> CreateItem(SmtpTemplateEntry template)
        {
            // On success only the Id of the saved template is returned; a service error is passed
            // on unchanged.
            ResultTuple<SmtpUpdateOrCreateTemplateResponse> createResponse = _smtpService.UpdateOrCreateTemplate(template);
            if (createResponse.HasError)
            {
                return new ResultTuple<string>(createResponse.Error);
            }
            return new ResultTuple<string>(createResponse.Result.Id);
        }

        protected override ResultTuple<IEnumerable<SmtpTemplateListItem>> PopulateExistingItems()
        {
            return _smtpService.GetTemplateListItems();
        }
    }
}
