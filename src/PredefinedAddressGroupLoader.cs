/*
 * Creates predefined SMTP address groups from JSON files in the TestMonitorAddressGroups
 * configuration directory, five seconds after construction, through the base loader. It supplies
 * the three steps the base class needs: it lists the existing groups, compares a file group with
 * an existing one, and creates or updates a group through the SMTP message API.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.SmtpMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TestMonitor
{
    internal class PredefinedAddressGroupLoader : PredefinedItemLoader<SmtpAddressGroupEntry, SmtpAddressGroupEntry>
    {
        private const string PredefinedAddressGroupDirectoryName = "TestMonitorAddressGroups";
        private const int AddressGroupLoadTimeoutSeconds = 5;
        private SmtpAmqpApi _smtpService;

        public PredefinedAddressGroupLoader(MessageService messageService, ITraceLogger traceLogger, TracePoint tracePoint)
            : base(AddressGroupLoadTimeoutSeconds, PredefinedAddressGroupDirectoryName, messageService, traceLogger, tracePoint)
        {
            _smtpService = new SmtpAmqpApi(messageService, traceLogger);
        }

        protected override bool CompareItems(SmtpAddressGroupEntry fileItem, SmtpAddressGroupEntry existingItem)
        {
            // A group counts as already present only when the name and all three recipient lists
            // match. Names compare case-sensitively, and a file group without a name never
            // matches. The lists compare as sets, with null read as empty, so order and repeats
            // are ignored: To ["a","b","a"] matches ["b","a"]. Any difference sends the file group
            // to CreateItem.
            if (fileItem.Name?.Equals(existingItem.Name) ?? false)
            {
                if (new HashSet<string>(fileItem.ToAddresses ?? new List<string>()).SetEquals(new HashSet<string>(existingItem.ToAddresses ?? new List<string>())))
                {
                    if (new HashSet<string>(fileItem.CcAddresses ?? new List<string>()).SetEquals(new HashSet<string>(existingItem.CcAddresses ?? new List<string>())))
                    {
                        if (new HashSet<string>(fileItem.BccAddresses ?? new List<string>()).SetEquals(new HashSet<string>(existingItem.BccAddresses ?? new List<string>())))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        protected override ResultTuple<string> CreateItem(SmtpAddressGroupEntry addressGroup)
        {
            // On success only the Id of the saved group is returned; the service error is passed
            // on unchanged.
            ResultTuple<SmtpUpdateOrCreateAddressGroupResponse> createResponse = _smtpService.UpdateOrCreateAddressGroup(addressGroup);
            if (createResponse.HasError)
            {
                return new ResultTuple<string>(createResponse.Error);
            }
            return new ResultTuple<string>(createResponse.Result.Id);
        }

        protected override ResultTuple<IEnumerable<SmtpAddressGroupEntry>> PopulateExistingItems()
        {
            return _smtpService.GetAddressGroups();
        }
    }
}
