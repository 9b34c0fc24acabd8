// The host program's part, and no more: it loads the service assembly into a MEF container, hands it
// the shutdown event, starts the e-mail service stand-in on the same bus, and keeps the service
// running until Ctrl+C or SIGTERM sets the event.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SmtpService;

namespace TestMonitor.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var option = args.FirstOrDefault() ?? "-tm";
            var shutdownEvent = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; shutdownEvent.Set(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; shutdownEvent.Set(); });

            using var emailService = new EmailServiceStandIn();
            using var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "NationalInstruments.Skyline.TestMonitor.dll"));
            var service = Load(container, option, shutdownEvent);
            if (service == null)
            {
                Console.Error.WriteLine($"No service answers the option {option}.");
                return 1;
            }

            shutdownEvent.WaitOne();
            service.Dispose();
            return 0;
        }

        /// <summary>
        /// Creates the service whose Option metadata is the given option, with the shutdown event.
        /// </summary>
        public static ManagedServiceBase Load(CompositionContainer container, string option, ManualResetEvent shutdownEvent)
        {
            container.ComposeExportedValue(shutdownEvent);
            return container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .FirstOrDefault(export => Equals(export.Metadata["Option"], option))?.Value;
        }
    }
}
