/*
 * Exercises the result-email request sent over the shared fixture's message bus. A result is
 * created over HTTP, custom templates and address groups are stored through bus requests, and the
 * routed request is published. Send then reads the outgoing message as an .eml file from the
 * fixture's mail directory, so the tests can check its headers and filled-in text. Two tests look
 * at predefined items instead: one starts its own host on a directory with template and group
 * files, and one asks the bus for the template list to count the built-in template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.SkylineMessageLibrary.SmtpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestMonitor.Tests
{
    [Collection("service")]
    public class EmailTests
    {
        /// <summary>
        /// Name of the built-in template that the first test expects to be filled when a request
        /// names no template.
        /// </summary>
        private const string DefaultTemplateName = "TestStand Sequence Completed Email Template";
        private readonly ServiceFixture _fixture;

        public EmailTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task SendResultEmailFillsTheDefaultTemplateWithTheResult()
        {
            var program = "mail-" + Guid.NewGuid().ToString("N");
            var result = await CreateResult(program);
            // The built-in template may not exist yet right after startup, so the test polls for
            // it before sending.
            WaitForTemplate(DefaultTemplateName);

            // Each test's address holds a fresh Guid, so Send can pick this message out of the
            // shared mail directory.
            var mail = Send(new TestMonitorSendResultEmailRoutedMessage { ResultId = (string)result["id"], ToAddresses = new List<string> { program + "@example.com" } }, program + "@example.com");

            Assert.Contains($"To: {program}@example.com", mail);
            Assert.Contains("From: testmonitor@localhost", mail);
            Assert.Contains($"Subject: {program}: Passed", mail);
            // Formats the returned startedAt the way the message should show it: full month name,
            // 12-hour clock with AM/PM, and a literal UTC.
            var started = ((DateTime)result["startedAt"]).ToString("MMMM dd, yyyy hh:mm:ss tt 'UTC'");
            foreach (var text in new[] { "Serial number: sn", "Started: " + started, "Total time: 0.00 s", "Result id: " + result["id"], "Results: " + _fixture.HttpUrl })
            {
                Assert.Contains(text, mail);
            }
            // No placeholder may be left unfilled.
            Assert.DoesNotContain("{{", mail);
        }

        [Fact]
        public async Task SendResultEmailUsesTheNamedTemplateAndAddsTheGroupsAddresses()
        {
            var program = "mail-" + Guid.NewGuid().ToString("N");
            var result = await CreateResult(program);
            // The custom template uses {{programName}} and the result property k, which
            // CreateResult sets to v.
            Store(new SmtpTemplateEntry { Name = program, Subject = "custom {{programName}}", Body = "property {{k}}" });
            var group = Store(new SmtpAddressGroupEntry { Name = program, ToAddresses = new List<string> { "group-" + program + "@example.com" } });

            var mail = Send(new TestMonitorSendResultEmailRoutedMessage { ResultId = (string)result["id"], TemplateName = program, AddressGroupId = group, ToAddresses = new List<string> { program + "@example.com" } }, program + "@example.com");

            // The request's own addresses come first, then the group's.
            Assert.Contains($"To: {program}@example.com, group-{program}@example.com", mail);
            Assert.Contains($"Subject: custom {program}", mail);
            Assert.Contains("property v", mail);
        }

        [Fact]
        public void SendResultEmailForAnUnknownResultSendsNothing()
        {
            var name = "mail-" + Guid.NewGuid().ToString("N");
            var template = Store(new SmtpTemplateEntry { Name = name, Subject = "unknown {{programName}}", Body = "at {{baseUri}}" });

            // Send throws TimeoutException when no message for the address appears in its polling
            // window, so the throw is how the test shows nothing was sent for a result id it never
            // created.
            Assert.Throws<TimeoutException>(() => Send(new TestMonitorSendResultEmailRoutedMessage { ResultId = "000000000000000000000000", TemplateId = template, ToAddresses = new List<string> { name + "@example.com" } }, name + "@example.com"));
        }

        [Fact]
        public void PredefinedItemsAreLoadedAndEmptyOrBrokenFilesSkipped()
        {
            // Runs its own host on a separate directory and database, so these files never reach
            // the shared service.
            var directory = ServiceFixture.TempDirectory("predefined");
            File.WriteAllText(Path.Combine(directory, "TestMonitor.json"), ServiceFixture.ConfigJson(_fixture.Mongo.Port, "predefined"));
            var templates = Directory.CreateDirectory(Path.Combine(directory, "TestMonitorEmailTemplates")).FullName;
            var groups = Directory.CreateDirectory(Path.Combine(directory, "TestMonitorAddressGroups")).FullName;
            // Each folder holds one good file and one unusable file. The empty template and the
            // truncated group JSON must each be skipped with a log line, while both good files
            // still load.
            File.WriteAllText(Path.Combine(templates, "good.json"), "{\"Name\": \"t\", \"Subject\": \"s\", \"Body\": \"b\"}");
            File.WriteAllText(Path.Combine(templates, "empty.json"), "");
            File.WriteAllText(Path.Combine(groups, "good.json"), "{\"Name\": \"g\", \"ToAddresses\": [\"a@example.com\"]}");
            File.WriteAllText(Path.Combine(groups, "broken.json"), "{\"Name\": ");

            using var host = new HostProcess(directory);
            Assert.True(host.WaitFor("Loaded predefined item at: " + Path.Combine(groups, "good.json")), host.Output);
            Assert.True(host.WaitFor("Loaded predefined item at: " + Path.Combine(templates, "good.json")), host.Output);
            Assert.Contains("Empty predefined item file " + Path.Combine(templates, "empty.json"), host.Output);
            Assert.Contains("Exception while trying to load a predefined item: Newtonsoft.Json", host.Output);
        }

        [Fact]
        public void PredefinedTemplateTheEmailServiceHoldsIsNotCreatedAgain()
        {
            // Waits until at least 7 s after the fixture started, then requires exactly one
            // template with the built-in name, so loading the predefined template must not add a
            // second copy.
            var loaded = _fixture.StartedAt.AddSeconds(7) - DateTime.UtcNow;
            Thread.Sleep(loaded > TimeSpan.Zero ? loaded : TimeSpan.Zero);

            var templates = _fixture.Bus.PublishSynchronousMessage(new SmtpGetTemplateListItemsRequest()).ToSmtpGetTemplateListItemsResponse().Templates;
            Assert.Single(templates, t => t.Name == DefaultTemplateName);
        }

        /// <summary>
        /// Posts one PASSED result with serial number sn and property k=v, and returns the created
        /// result object whose id and startedAt the tests read.
        /// </summary>
        private async Task<JObject> CreateResult(string program)
        {
            var body = "{\"results\":[{\"programName\":\"" + program + "\",\"status\":{\"statusType\":\"PASSED\"},\"serialNumber\":\"sn\",\"properties\":{\"k\":\"v\"}}]}";
            var response = await _fixture.Http.PostAsync("nitestmonitor/v1/results", new StringContent(body, Encoding.UTF8, "application/json"));
            return (JObject)JObject.Parse(await response.Content.ReadAsStringAsync())["results"][0];
        }

        private void WaitForTemplate(string name)
        {
            // Polls up to 150 times at 100 ms, about 15 s, and returns without failing if the
            // template never appears.
            for (var i = 0; i < 150 && !_fixture.Bus.PublishSynchronousMessage(new SmtpGetTemplateListItemsRequest()).ToSmtpGetTemplateListItemsResponse().Templates.Any(t => t.Name == name); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Both Store overloads create or update through the bus and return the stored item's id.
        /// </summary>
        private string Store(SmtpTemplateEntry template) =>
            _fixture.Bus.PublishSynchronousMessage(new SmtpUpdateOrCreateTemplateRequest(template)).ToSmtpUpdateOrCreateTemplateResponse().Id;

        private string Store(SmtpAddressGroupEntry group) =>
            _fixture.Bus.PublishSynchronousMessage(new SmtpUpdateOrCreateAddressGroupRequest(group)).ToSmtpUpdateOrCreateAddressGroupResponse().Id;

        /// <summary>
        /// Publishes the request and answers the .eml file that lands for the given address, its headers
        /// unfolded and its quoted-printable body decoded.
        /// </summary>
        private string Send(TestMonitorSendResultEmailRoutedMessage request, string address)
        {
            // Polls the mail directory every 100 ms for up to 100 rounds, about 10 s. A message is
            // returned only when two reads in a row give the same text, so a file still being
            // written is not taken.
            _fixture.Bus.PublishRoutedMessage(request, true);
            string last = null;
            for (var i = 0; i < 100; i++)
            {
                Thread.Sleep(100);
                var mail = Directory.GetFiles(_fixture.MailDirectory, "*.eml").Select(File.ReadAllText).FirstOrDefault(m => m.Contains(address));
                if (mail != null && mail == last)
                {
                    // Joins soft line breaks (a "=" at line end) and folded header lines, then
                    // turns each =XX hex escape into its character; for example "=3D" becomes "=".
                    return Regex.Replace(mail.Replace("=\r\n", "").Replace("\r\n ", " "), "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                }
                last = mail;
            }
            throw new TimeoutException("No e-mail for " + address);
        }
    }
}
