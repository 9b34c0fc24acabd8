// Stands in for the framework's message library (the SmtpMessages classes), written from how the service
// uses them: e-mail templates and address groups, the requests and routed messages sent to the e-mail
// service, its responses, and the GenericMessage conversions.
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.SmtpMessages
{
    /// <summary>
    /// An e-mail template; also read from JSON files and rendered by the e-mail service.
    /// </summary>
    public class SmtpTemplateEntry
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string FromAddress { get; set; }
    }

    public class SmtpAddressGroupEntry
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public List<string> ToAddresses { get; set; }

        public List<string> CcAddresses { get; set; }

        public List<string> BccAddresses { get; set; }
    }

    public class SmtpTemplateListItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class SmtpGetTemplateListItemsRequest : RequestMessage
    {
    }

    public class SmtpGetTemplateListItemsResponse : ResponseMessage
    {
        public SmtpGetTemplateListItemsResponse()
        {
        }

        public SmtpGetTemplateListItemsResponse(SmtpGetTemplateListItemsRequest request, Error error)
            : base(request, error)
        {
        }

        public SmtpGetTemplateListItemsResponse(SmtpGetTemplateListItemsRequest request, List<SmtpTemplateListItem> templates)
            : base(request, null)
        {
            Templates = templates;
        }

        public List<SmtpTemplateListItem> Templates { get; set; }
    }

    public class SmtpGetAddressGroupsRequest : RequestMessage
    {
    }

    public class SmtpGetAddressGroupsResponse : ResponseMessage
    {
        public SmtpGetAddressGroupsResponse()
        {
        }

        public SmtpGetAddressGroupsResponse(SmtpGetAddressGroupsRequest request, Error error)
            : base(request, error)
        {
        }

        public SmtpGetAddressGroupsResponse(SmtpGetAddressGroupsRequest request, List<SmtpAddressGroupEntry> addressGroups)
            : base(request, null)
        {
            AddressGroups = addressGroups;
        }

        public List<SmtpAddressGroupEntry> AddressGroups { get; set; }
    }

    public class SmtpUpdateOrCreateTemplateRequest : RequestMessage
    {
        public SmtpUpdateOrCreateTemplateRequest()
        {
        }

        public SmtpUpdateOrCreateTemplateRequest(SmtpTemplateEntry template)
        {
            Template = template;
        }

        public SmtpTemplateEntry Template { get; set; }
    }

    public class SmtpUpdateOrCreateTemplateResponse : ResponseMessage
    {
        public SmtpUpdateOrCreateTemplateResponse()
        {
        }

        public SmtpUpdateOrCreateTemplateResponse(SmtpUpdateOrCreateTemplateRequest request, Error error)
            : base(request, error)
        {
        }

        public SmtpUpdateOrCreateTemplateResponse(SmtpUpdateOrCreateTemplateRequest request, string id)
            : base(request, null)
        {
            Id = id;
        }

        public string Id { get; set; }
    }

    public class SmtpUpdateOrCreateAddressGroupRequest : RequestMessage
    {
        public SmtpUpdateOrCreateAddressGroupRequest()
        {
        }

        public SmtpUpdateOrCreateAddressGroupRequest(SmtpAddressGroupEntry addressGroup)
        {
            AddressGroup = addressGroup;
        }

        public SmtpAddressGroupEntry AddressGroup { get; set; }
    }

    public class SmtpUpdateOrCreateAddressGroupResponse : ResponseMessage
    {
        public SmtpUpdateOrCreateAddressGroupResponse()
        {
        }

        public SmtpUpdateOrCreateAddressGroupResponse(SmtpUpdateOrCreateAddressGroupRequest request, Error error)
            : base(request, error)
        {
        }

        public SmtpUpdateOrCreateAddressGroupResponse(SmtpUpdateOrCreateAddressGroupRequest request, string id)
            : base(request, null)
        {
            Id = id;
        }

        public string Id { get; set; }
    }

    /// <summary>
    /// Sends a template and an address group given in full (neither needs to be stored).
    /// </summary>
    public class SmtpSendEmailToAddressGroupRoutedMessage : RoutedMessage
    {
        public SmtpSendEmailToAddressGroupRoutedMessage()
        {
        }

        public SmtpSendEmailToAddressGroupRoutedMessage(SmtpTemplateEntry template, SmtpAddressGroupEntry addressGroup, Dictionary<string, string> fields)
        {
            Template = template;
            AddressGroup = addressGroup;
            Fields = fields;
        }

        public SmtpTemplateEntry Template { get; set; }

        public SmtpAddressGroupEntry AddressGroup { get; set; }

        public Dictionary<string, string> Fields { get; set; }
    }

    /// <summary>
    /// Sends a stored template to a stored address group, both named by id.
    /// </summary>
    public class SmtpSendTemplatedEmailToAddressGroupsRoutedMessage : RoutedMessage
    {
        public SmtpSendTemplatedEmailToAddressGroupsRoutedMessage()
        {
        }

        public SmtpSendTemplatedEmailToAddressGroupsRoutedMessage(string templateId, string addressGroupId, Dictionary<string, string> fields)
        {
            TemplateId = templateId;
            AddressGroupId = addressGroupId;
            Fields = fields;
        }

        public string TemplateId { get; set; }

        public string AddressGroupId { get; set; }

        public Dictionary<string, string> Fields { get; set; }
    }

    public static class SmtpGenericMessageExtensions
    {
        public static SmtpGetTemplateListItemsResponse ToSmtpGetTemplateListItemsResponse(this GenericMessage message) => message.To<SmtpGetTemplateListItemsResponse>();

        public static SmtpGetAddressGroupsResponse ToSmtpGetAddressGroupsResponse(this GenericMessage message) => message.To<SmtpGetAddressGroupsResponse>();

        public static SmtpUpdateOrCreateTemplateResponse ToSmtpUpdateOrCreateTemplateResponse(this GenericMessage message) => message.To<SmtpUpdateOrCreateTemplateResponse>();

        public static SmtpUpdateOrCreateAddressGroupResponse ToSmtpUpdateOrCreateAddressGroupResponse(this GenericMessage message) => message.To<SmtpUpdateOrCreateAddressGroupResponse>();

        public static SmtpGetTemplateListItemsRequest ToSmtpGetTemplateListItemsRequest(this GenericMessage message) => message.To<SmtpGetTemplateListItemsRequest>();

        public static SmtpGetAddressGroupsRequest ToSmtpGetAddressGroupsRequest(this GenericMessage message) => message.To<SmtpGetAddressGroupsRequest>();

        public static SmtpUpdateOrCreateTemplateRequest ToSmtpUpdateOrCreateTemplateRequest(this GenericMessage message) => message.To<SmtpUpdateOrCreateTemplateRequest>();

        public static SmtpUpdateOrCreateAddressGroupRequest ToSmtpUpdateOrCreateAddressGroupRequest(this GenericMessage message) => message.To<SmtpUpdateOrCreateAddressGroupRequest>();

        public static SmtpSendEmailToAddressGroupRoutedMessage ToSmtpSendEmailToAddressGroupRoutedMessage(this GenericMessage message) => message.To<SmtpSendEmailToAddressGroupRoutedMessage>();
    }
}
