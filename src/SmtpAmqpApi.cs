/*
 * Exposes SMTP template, address-group and email operations as messages on a message bus. The four
 * query and update methods publish a request with PublishSynchronousMessage and map the reply into
 * a ResultTuple: no reply becomes a logged internal service error, an error reply passes its own
 * error through, and otherwise the typed payload is returned. The two send methods publish routed
 * messages and return no result. The class holds only the injected message service and logger, so
 * its methods can be called in any order.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.SmtpMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TestMonitor
{
   internal class SmtpAmqpApi
   {
      private MessageService _messageService;
      private ITraceLogger _traceLogger;

      public SmtpAmqpApi(MessageService messageService, ITraceLogger traceLogger)
      {
         _messageService = messageService;
         _traceLogger = traceLogger;
      }

      public ResultTuple<IEnumerable<SmtpTemplateListItem>> GetTemplateListItems()
      {
         var request = new SmtpGetTemplateListItemsRequest();
         var amqpResponse = _messageService.PublishSynchronousMessage(request);
         // A null reply is treated as the service not answering. It is the only branch that writes
         // to the trace log; error replies are passed back without logging.
         if (amqpResponse is null)
         {
            _traceLogger.Error("SMTP service did not respond.");
            return new ResultTuple<IEnumerable<SmtpTemplateListItem>>(new Error(SkylineErrorCodes.InternalServiceError));
         }
         else if (amqpResponse.HasError)
         {
            return new ResultTuple<IEnumerable<SmtpTemplateListItem>>(amqpResponse.Error);
         }
         else
         {
            // The generic reply is converted to its typed form, and only its Templates collection
            // is put into the result.
            return new ResultTuple<IEnumerable<SmtpTemplateListItem>>(amqpResponse.ToSmtpGetTemplateListItemsResponse().Templates);
         }
      }

      public ResultTuple<IEnumerable<SmtpAddressGroupEntry>> GetAddressGroups()
      {
         var request = new SmtpGetAddressGroupsRequest();
         var amqpResponse = _messageService.PublishSynchronousMessage(request);
         if (amqpResponse is null)
         {
            _traceLogger.Error("SMTP service did not respond.");
            return new ResultTuple<IEnumerable<SmtpAddressGroupEntry>>(new Error(SkylineErrorCodes.InternalServiceError));
         }
         else if (amqpResponse.HasError)
         {
            return new ResultTuple<IEnumerable<SmtpAddressGroupEntry>>(amqpResponse.Error);
         }
         else
         {
            // As with templates, only the AddressGroups collection from the typed reply is
            // returned.
            return new ResultTuple<IEnumerable<SmtpAddressGroupEntry>>(amqpResponse.ToSmtpGetAddressGroupsResponse().AddressGroups);
         }
      }

      /// <summary>
      /// This uses the same three-way mapping as the list queries, but it returns the whole typed
      /// response rather than one collection from it.
      /// </summary>
      public ResultTuple<SmtpUpdateOrCreateTemplateResponse> UpdateOrCreateTemplate(SmtpTemplateEntry template)
      {
         var request = new SmtpUpdateOrCreateTemplateRequest(template);
         var amqpResponse = _messageService.PublishSynchronousMessage(request);
         if (amqpResponse is null)
         {
            _traceLogger.Error("SMTP service did not respond.");
            return new ResultTuple<SmtpUpdateOrCreateTemplateResponse>(new Error(SkylineErrorCodes.InternalServiceError));
         }
         else if (amqpResponse.HasError)
         {
            return new ResultTuple<SmtpUpdateOrCreateTemplateResponse>(amqpResponse.Error);
         }
         else
         {
            return new ResultTuple<SmtpUpdateOrCreateTemplateResponse>(amqpResponse.ToSmtpUpdateOrCreateTemplateResponse());
         }
      }

      public ResultTuple<SmtpUpdateOrCreateAddressGroupResponse> UpdateOrCreateAddressGroup(SmtpAddressGroupEntry addressGroup)
      {
         var request = new SmtpUpdateOrCreateAddressGroupRequest(addressGroup);
         var amqpResponse = _messageService.PublishSynchronousMessage(request);
         if (amqpResponse is null)
         {
            _traceLogger.Error("SMTP service did not respond.");
            return new ResultTuple<SmtpUpdateOrCreateAddressGroupResponse>(new Error(SkylineErrorCodes.InternalServiceError));
         }
         else if (amqpResponse.HasError)
         {
            return new ResultTuple<SmtpUpdateOrCreateAddressGroupResponse>(amqpResponse.Error);
         }
         else
         {
            return new ResultTuple<SmtpUpdateOrCreateAddressGroupResponse>(amqpResponse.ToSmtpUpdateOrCreateAddressGroupResponse());
         }
      }

      /// <summary>
      /// Here the email is named by template and group ids, whereas SendEmailToAddressGroup carries
      /// the full entries. The fields argument defaults to null and is forwarded unchanged.
      /// </summary>
      public void SendTemplatedEmailToAddressGroups(string templateId, string addressGroupId, Dictionary<string, string> fields = null)
      {
         var routedMessage = new SmtpSendTemplatedEmailToAddressGroupsRoutedMessage(templateId, addressGroupId, fields);
         // This method builds no ResultTuple, so no reply or error from the service reaches the
         // caller.
         _messageService.PublishRoutedMessage(routedMessage, true);
      }

      public void SendEmailToAddressGroup(SmtpTemplateEntry template, SmtpAddressGroupEntry addressGroup, Dictionary<string, string> fields = null)
      {
         var routedMessage = new SmtpSendEmailToAddressGroupRoutedMessage(template, addressGroup, fields);
         _messageService.PublishRoutedMessage(routedMessage, true);
      }
   }
}
