// Stand-in for the e-mail (SMTP) service on the bus: keeps templates and address groups in memory,
// puts the field values into a template and delivers each message with System.Net.Mail into a
// pickup folder (SKYLINE_MAIL_DIR, else "mail" under the current directory) instead of to a mail server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.SmtpMessages;

namespace NationalInstruments.Skyline.SmtpService
{
    public class EmailServiceStandIn : IDisposable
    {
        private readonly MessageService _messageService = new MessageService();
        private readonly MessageSubscriber _subscriber;
        private readonly ConcurrentDictionary<string, SmtpTemplateEntry> _templates = new ConcurrentDictionary<string, SmtpTemplateEntry>();
        private readonly ConcurrentDictionary<string, SmtpAddressGroupEntry> _addressGroups = new ConcurrentDictionary<string, SmtpAddressGroupEntry>();

        public EmailServiceStandIn()
        {
            _subscriber = _messageService.CreateSubscriber();
            _subscriber.RegisterCallback(typeof(SmtpGetTemplateListItemsRequest), message =>
            {
                var request = message.ToSmtpGetTemplateListItemsRequest();
                var templates = _templates.Values.Select(t => new SmtpTemplateListItem { Id = t.Id, Name = t.Name }).ToList();
                _messageService.PublishReply(new SmtpGetTemplateListItemsResponse(request, templates), null);
            });
            _subscriber.RegisterCallback(typeof(SmtpGetAddressGroupsRequest), message =>
            {
                var request = message.ToSmtpGetAddressGroupsRequest();
                _messageService.PublishReply(new SmtpGetAddressGroupsResponse(request, _addressGroups.Values.ToList()), null);
            });
            _subscriber.RegisterCallback(typeof(SmtpUpdateOrCreateTemplateRequest), message =>
            {
                var request = message.ToSmtpUpdateOrCreateTemplateRequest();
                var id = string.IsNullOrEmpty(request.Template.Id) ? Guid.NewGuid().ToString() : request.Template.Id;
                request.Template.Id = id;
                _templates[id] = request.Template;
                _messageService.PublishReply(new SmtpUpdateOrCreateTemplateResponse(request, id), null);
            });
            _subscriber.RegisterCallback(typeof(SmtpUpdateOrCreateAddressGroupRequest), message =>
            {
                var request = message.ToSmtpUpdateOrCreateAddressGroupRequest();
                var id = string.IsNullOrEmpty(request.AddressGroup.Id) ? Guid.NewGuid().ToString() : request.AddressGroup.Id;
                request.AddressGroup.Id = id;
                _addressGroups[id] = request.AddressGroup;
                _messageService.PublishReply(new SmtpUpdateOrCreateAddressGroupResponse(request, id), null);
            });
            _subscriber.RegisterCallback(typeof(SmtpSendEmailToAddressGroupRoutedMessage), message => Send(message.ToSmtpSendEmailToAddressGroupRoutedMessage()));
        }

        public static string PickupDirectory => Environment.GetEnvironmentVariable("SKYLINE_MAIL_DIR") ?? Path.Combine(Directory.GetCurrentDirectory(), "mail");

        /// <summary>
        /// Sends the template (the stored one when only its id is given) to the given addresses and
        /// those of the stored group with the given id, each {{field}} replaced by its value.
        /// </summary>
        private void Send(SmtpSendEmailToAddressGroupRoutedMessage message)
        {
            var template = message.Template;
            if (template != null && template.Body == null && template.Subject == null)
            {
                template = template.Id != null && _templates.TryGetValue(template.Id, out var storedTemplate) ? storedTemplate : null;
            }
            if (template == null)
            {
                Console.Error.WriteLine($"E-mail not sent: unknown template {message.Template?.Id}.");
                return;
            }

            var group = message.AddressGroup ?? new SmtpAddressGroupEntry();
            var stored = group.Id != null && _addressGroups.TryGetValue(group.Id, out var storedGroup) ? storedGroup : new SmtpAddressGroupEntry();
            List<string> Both(Func<SmtpAddressGroupEntry, List<string>> addresses) =>
                (addresses(group) ?? new List<string>()).Concat(addresses(stored) ?? new List<string>()).ToList();
            var to = Both(g => g.ToAddresses);
            var cc = Both(g => g.CcAddresses);
            var bcc = Both(g => g.BccAddresses);
            if (to.Count + cc.Count + bcc.Count == 0)
            {
                Console.Error.WriteLine($"E-mail not sent: no recipient for template {template.Name}.");
                return;
            }

            using var mail = new MailMessage
            {
                From = new MailAddress(template.FromAddress ?? "testmonitor@localhost"),
                Subject = Fill(template.Subject, message.Fields),
                Body = Fill(template.Body, message.Fields)
            };
            to.ForEach(mail.To.Add);
            cc.ForEach(mail.CC.Add);
            bcc.ForEach(mail.Bcc.Add);

            Directory.CreateDirectory(PickupDirectory);
            using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = PickupDirectory };
            client.Send(mail);
        }

        private static string Fill(string text, Dictionary<string, string> fields)
        {
            return (fields ?? new Dictionary<string, string>()).Aggregate(text ?? string.Empty, (filled, field) => filled.Replace("{{" + field.Key + "}}", field.Value));
        }

        public void Dispose()
        {
            _subscriber.Dispose();
        }
    }
}
