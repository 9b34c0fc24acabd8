/*
 * Declares a single call for sending notifications when a test result completes.
 */
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TestMonitor
{
    interface INotificationHandler
    {
        void NotifyResultComplete(string resultId, List<string> toAddresses, string templateName, string templateId, string addressGroupId);
    }
}
