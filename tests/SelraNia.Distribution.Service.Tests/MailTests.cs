/*
 * Exercises the mail path end to end. Each test resets the database, then either queues rows with
 * JSON alert data or passes a mailto start argument. It starts the service pointed at a local SMTP
 * sink and waits for the sink to receive messages and for the queue to drain, then checks raw
 * headers and body text. Settings passed to the process control subject limits, sender headers and
 * recipient redirection, while rows in the settings table switch the test environment. One test
 * instead checks that AppDomainCreator builds a named domain from a folder and config file and
 * runs code inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SelraNia.Distribution.Service.Tests
{
    public class MailTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test method, so this reset runs before each test
        /// and no queue rows, principals or settings carry over between tests.
        /// </summary>
        public MailTests()
        {
            Db.Reset();
        }

        private static void QueueAlert(string json)
        {
            Db.Exec("insert into distribution_queue (service_id, entity_id, entity_type, event_type, extended_properties) values (1, 0, 3, 1, @p0)", json);
        }

        /// <summary>
        /// Merges default settings with the caller's, starts a service process with the given start
        /// argument and hands the running process to the caller, who disposes it.
        /// </summary>
        private static ServiceRun Started(SmtpSink smtp, Dictionary<string, string> settings = null, string argument = "")
        {
            // Points the service at the sink's port and turns off the unexpected-shutdown report,
            // so no extra mail reaches the sink.
            var all = new Dictionary<string, string> { ["SmtpPort"] = smtp.Port.ToString(), ["ReportUnexpectedShutdown"] = "false" };
            // Indexer assignment lets caller keys override the defaults instead of throwing on a
            // duplicate; for example, passing SmtpPort would replace the sink's port.
            foreach (var pair in settings ?? new Dictionary<string, string>()) all[pair.Key] = pair.Value;
            var service = new ServiceRun(all);
            service.Start(argument);
            return service;
        }

        [Fact]
        public void AlertEntryGivesOneMailAndACopyForEachVirtualRecipientsDelegate()
        {
            // Principal 2 is virtual and has two delegates: 3 with notification_options 1 and 4
            // with 0. The test expects a copy only for principal 3, so exactly two mails arrive.
            Db.Exec("insert into principals (principal_id, name, email, is_virtual) values (1, 'Dana Levi', 'dana@example.com', false), (2, 'Team', 'team@example.com', true), (3, 'Del', 'del@example.com', false), (4, 'Quiet', 'quiet@example.com', false)");
            Db.Exec("insert into delegates (principal_id, delegate_id, notification_options) values (2, 3, 1), (2, 4, 0)");
            // The subject carries a CRLF and the body carries a recipient placeholder and an
            // inline data image; one attachment is included.
            QueueAlert("{\"From\":\"Boss <boss@example.com>\",\"To\":\"dana@example.com,team@example.com\",\"CC\":\"cc@example.com\",\"ReplyTo\":\"reply@example.com\"," +
                "\"Subject\":\"Quarter\\r\\nreport\",\"Body\":\"<html>Hello [AB_RECIPIENT] <img src=\\\"data:image/png;base64,iVBORw0KGgo=\\\" /></html>\"," +
                "\"Attachments\":[{\"Name\":\"notes.txt\",\"Data\":\"aGVsbG8=\"}]}");
            using (var smtp = new SmtpSink())
            using (var service = Started(smtp, new Dictionary<string, string> { ["wdeEmailEncoding"] = "" }))
            {
                // Waits for both messages; the queue wait after it makes sure the service has
                // finished with the entry before the checks.
                List<string> mails = smtp.WaitFor(2);
                service.WaitFor(log => (long)Db.Scalar("select count(*) from distribution_queue") == 0);
                Assert.Equal(2, mails.Count);
                // The main mail and the delegate copy are told apart only by the delegate notice
                // text.
                string mail = mails.Single(m => !m.Contains("You are subscribed as a delegate"));
                Assert.Contains("From: \"Boss\" <boss@example.com>", mail);
                Assert.Contains("To: dana@example.com, team@example.com", mail);
                Assert.Contains("Cc: cc@example.com", mail);
                Assert.Contains("Reply-To: reply@example.com", mail);
                // The CRLF inside the subject comes out as a single space.
                Assert.Contains("Subject: Quarter report", mail);
                // The placeholder becomes the display names of both To principals joined by a
                // comma and a space. The data image becomes a cid reference with an empty alt.
                Assert.Contains("Hello Dana Levi, Team <img alt=\"\" src =\"cid:image0\" />", mail);
                Assert.Contains("name=notes.txt", mail);
                Assert.Contains("hello", mail);
                string copy = mails.Single(m => m.Contains("You are subscribed as a delegate"));
                Assert.Contains("To: del@example.com", copy);
                service.Stop();
            }
        }

        [Fact]
        public void UnreadableOrInvalidAlertsAreDroppedWithAWarning()
        {
            // One entry is not JSON at all and one parses but has no To, so each reaches a
            // different log message; both must still leave the queue, and no mail goes out.
            QueueAlert("not json");
            QueueAlert("{\"From\":\"boss@example.com\",\"Subject\":\"no recipient\"}");
            using (var smtp = new SmtpSink())
            using (var service = Started(smtp))
            {
                service.WaitFor(log => (long)Db.Scalar("select count(*) from distribution_queue") == 0);
                Assert.Contains("Failed to deserialize alert data.", service.Log);
                Assert.Contains("Alert details are not valid.", service.Log);
                Assert.Empty(smtp.Messages);
                service.Stop();
            }
        }

        [Fact]
        public void MailtoStartArgumentSendsThatMail()
        {
            // The start argument is a mailto URI whose query supplies subject and body, which
            // appear percent-decoded in the mail.
            using (var smtp = new SmtpSink())
            using (var service = Started(smtp, null, "mailto:someone@example.com?subject=Hello%20there&body=Some%20text"))
            {
                service.Stop();
                // Restarting with a second mailto that has no subject checks the default subject;
                // the sink collects both runs' messages in arrival order, so mails[0] comes from
                // the first run.
                service.Start("mailto:other@example.com?body=Text");
                List<string> mails = smtp.WaitFor(2);
                Assert.Contains("To: someone@example.com", mails[0]);
                Assert.Contains("Subject: Hello there", mails[0]);
                Assert.Contains("Some text", mails[0]);
                Assert.Contains("Subject: No subject", mails[1]);
                service.Stop();
            }
        }

        [Fact]
        public void SubjectIsCutToTheLimitAndAUserDocumentMailIsNotRepeated()
        {
            // Both entries share the same subject with its bracketed marker and differ only in
            // body; only the first body is expected in a mail.
            QueueAlert("{\"From\":\"a@example.com\",\"To\":\"b@example.com\",\"Subject\":\"Task 10 (U5I10C0)\",\"Body\":\"one\"}");
            QueueAlert("{\"From\":\"a@example.com\",\"To\":\"b@example.com\",\"Subject\":\"Task 10 (U5I10C0)\",\"Body\":\"two\"}");
            using (var smtp = new SmtpSink())
            using (var service = Started(smtp, new Dictionary<string, string> { ["SmtpSubjectLimit"] = "7" }))
            {
                service.WaitFor(log => (long)Db.Scalar("select count(*) from distribution_queue") == 0);
                // The second entry is refused as a duplicate of the first, as this log line shows.
                service.WaitForLog("EMail is not sent due duplication userID: 5 DocID: 10");
                string mail = Assert.Single(smtp.Messages);
                // The trailing newline proves nothing follows the cut subject on that header line.
                Assert.Contains("Subject: Task 10\n", mail);
                Assert.Contains("one", mail);
                service.Stop();
            }
        }

        /// <summary>
        /// InsteadOf sends from the relay address under the original display name and moves the
        /// original address to Reply-To. OnBehalfOf keeps the original From and names the relay in
        /// Sender.
        /// </summary>
        [Theory]
        [InlineData("InsteadOf", "From: \"Ann\" <relay@example.com>", "Reply-To: \"Ann\" <ann@example.com>")]
        [InlineData("OnBehalfOf", "From: \"Ann\" <ann@example.com>", "Sender: \"Relay\" <relay@example.com>")]
        public void SenderOptionsSetTheHeaders(string option, string from, string other)
        {
            QueueAlert("{\"From\":\"Ann <ann@example.com>\",\"To\":\"b@example.com\",\"Subject\":\"s\",\"Body\":\"b\"}");
            var settings = new Dictionary<string, string> { ["SmtpSenderOptions"] = option, ["SmtpSenderEmailAddress"] = "relay@example.com", ["SmtpSenderDisplayName"] = "Relay" };
            using (var smtp = new SmtpSink())
            using (var service = Started(smtp, settings))
            {
                string mail = smtp.WaitFor(1).Single();
                Assert.Contains(from, mail);
                Assert.Contains(other, mail);
                service.Stop();
            }
        }

        [Fact]
        public void TestEnvironmentSendsEveryMailToTheSystemAddress()
        {
            // Both rows go to the settings table under SelraNia.Server; together they replace
            // every recipient with the system address.
            Db.Exec("insert into settings values ('SelraNia.Server', 'IsTestEnviorment', 'true'), ('SelraNia.Server', 'SystemEmail', 'system@example.com')");
            QueueAlert("{\"From\":\"a@example.com\",\"To\":\"b@example.com\",\"CC\":\"c@example.com\",\"Subject\":\"s\",\"Body\":\"b\"}");
            using (var smtp = new SmtpSink())
            using (var service = Started(smtp))
            {
                string mail = smtp.WaitFor(1).Single();
                Assert.Contains("To: system@example.com", mail);
                // The original To and CC addresses must appear nowhere in the raw message, not
                // even in other headers.
                Assert.DoesNotContain("b@example.com", mail);
                Assert.DoesNotContain("c@example.com", mail);
                service.Stop();
            }
        }

        /// <summary>
        /// Runs inside the other domain through DoCallBack and stores that domain's friendly name
        /// in its own data slot. Being static, the delegate carries no test instance across the
        /// domain boundary.
        /// </summary>
        private static void RecordDomainName()
        {
            AppDomain.CurrentDomain.SetData("ran in", AppDomain.CurrentDomain.FriendlyName);
        }

        [Fact]
        public void AppDomainCreatorMakesADomainFromAFolderAndConfig()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string config = Path.Combine(folder, "SelraNia.Distribution.Service.Tests.dll.config");
            // The third argument becomes the domain's friendly name and the fourth its
            // configuration file path.
            AppDomain domain = new AppDomainCreator().CreateDomainFromDirectory(folder, "bin", "Plugins", config);
            try
            {
                Assert.Equal("Plugins", domain.FriendlyName);
                Assert.Equal(config, domain.SetupInformation.ConfigurationFile);
                domain.DoCallBack(RecordDomainName);
                // Reading the slot back from the new domain confirms the callback ran there and
                // not in the test's own domain.
                Assert.Equal("Plugins", domain.GetData("ran in"));
            }
            finally
            {
                // Unloading in finally keeps the domain from staying loaded when an assertion
                // fails.
                AppDomain.Unload(domain);
            }
        }
    }
}
