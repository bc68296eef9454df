/*
 * Runs the service in Exchange mode against a local WebDAV server and checks what lands in the
 * mailbox folders. Each test instance uses its own alias, so its collections and the files the
 * server keeps under /tmp/selrania-exchange are apart from other tests'. The constructor builds
 * the mailbox tree for principal 3, and Started launches the service with SMTP off. WaitForItems
 * polls a folder listing until enough .eml items appear; the assertions then read the decoded
 * listing or the stored files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace SelraNia.Distribution.Service.Tests
{
    /// <summary>Exchange mode against the Exchange stand-in (stubs/exchange, started by .ci/run on 127.0.0.1:8089).</summary>
    public class ExchangeTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets a fresh alias.
        /// </summary>
        private readonly string alias = "Exchange/" + Guid.NewGuid().ToString("N");
        private string Root { get { return "http://127.0.0.1:8089/" + alias; } }

        public ExchangeTests()
        {
            Db.Reset();
            Dav("MKCOL", Root);
            // Only principal 3 has a mailbox_uri, under Root + "/ex"; principals 1 and 2 have
            // none.
            Db.Exec("insert into principals (principal_id, user_type, name, email, mailbox_uri, exchange_address, work_offline) values " +
                "(1, 0, 'Creator', 'creator@example.com', null, null, false), (2, 1, 'Recipient', 'rcpt@example.com', null, null, false), " +
                "(3, 0, 'Exchange', 'ex@example.com', @p0, 'mail1', true)", Root + "/ex");
            // The parent collection must exist before the nested SelraNia folder can be created.
            Dav("MKCOL", Root + "/ex");
            Dav("MKCOL", Root + "/ex/SelraNia");
        }

        /// <summary>
        /// Sends a bodyless WebDAV request with the given Depth header and returns the response
        /// body. An error status or failed connection returns the exception message instead, so
        /// setup calls never throw and assertions see the error text.
        /// </summary>
        internal static string Dav(string method, string url, int depth = 0)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers.Add("Depth", depth.ToString());
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
            }
            catch (WebException e)
            {
                return e.Message;
            }
        }

        private ServiceRun Started(Dictionary<string, string> settings = null)
        {
            // SMTP is switched off and the service is pointed at this test's alias, with caller
            // settings overriding these; the caller must stop or dispose the returned run.
            var all = new Dictionary<string, string> { ["UseSmtp"] = "false", ["wdeExchangeAlias"] = alias, ["ReportUnexpectedShutdown"] = "false" };
            foreach (var pair in settings ?? new Dictionary<string, string>()) all[pair.Key] = pair.Value;
            var service = new ServiceRun(all);
            service.Start();
            return service;
        }

        private static string WaitForItems(string folder, int count)
        {
            string listing = "";
            // The empty starting listing counts as zero items, so the first PROPFIND always runs.
            // Up to 150 polls 200 ms apart give about 30 seconds, after which the last listing is
            // returned even if it is short.
            for (int i = 0; i < 150 && ServiceRun.CountOf(listing, ".eml</") < count; i++, Thread.Sleep(200)) listing = Dav("PROPFIND", folder, 1);
            return listing;
        }

        [Fact]
        public void InitializeCreatesTheDraftsFolderAndRefusesAWrongProtocol()
        {
            using (var service = Started())
            {
                Assert.Contains("started successfully", service.Log);
                // Initialization is expected to create a Drafts collection under the alias root.
                Assert.Contains("<D:collection/>", Dav("PROPFIND", Root + "/Drafts"));
                service.Stop();
            }
            // A second run in a new folder; Start returns on the failure marker as well as on
            // success.
            using (var service = Started(new Dictionary<string, string> { ["wdeExchangeProtocol"] = "ftp" }))
            {
                Assert.Contains("failed to start", service.Log);
                Assert.Contains("Current protocol isn't supported.", service.Log);
            }
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void DocumentEntryCreatesAnItemInTheUsersMailbox(string asynchronously)
        {
            Db.Exec("insert into templates (template_id, name) values (9, 'Purchase')");
            DocumentTests.Task(100, "Budget review", 10, 2, 3);
            Db.Exec("update docs set custom_template_id = 9, due_date = '2027-01-31' where doc_id = 100");
            Db.Exec("insert into doc_custom_fields (doc_id, field_id, string_value, field_name, field_display_string) values (100, 7, '250', 'Amount', '250 EUR')");
            // A new entry and a delete entry for principal 3 should leave two items in the
            // SelraNia folder.
            DocumentTests.Entry(100, 3, 1, 10);
            DocumentTests.Entry(100, 3, 3, 10);
            using (var service = Started(new Dictionary<string, string> { ["wdeWorkAsynchronously"] = asynchronously }))
            {
                string items = WaitForItems(Root + "/ex/SelraNia", 2);
                service.Stop();
                foreach (string field in new[] { "ABMID>100<", "ABACTIONS", "ABTYPE>1<", "UserID>3<", "TimeStamp", "ABXML", "<F><N>Amount</N><V>250 EUR</V></F>", "Recipients", "DueDate", "StatusCaption>Pending<" })
                {
                    // The listing is HTML-decoded once so the item's embedded XML fields can be
                    // matched as plain text.
                    Assert.Contains(field, WebUtility.HtmlDecode(items));
                }
                // The delete is checked in the files the server wrote, not in the listing.
                Assert.Contains("Deleted:", string.Concat(Directory.GetFiles("/tmp/selrania-exchange/" + alias + "/ex/SelraNia").Select(File.ReadAllText)));
                // Only the asynchronous run is expected to log its queue being dequeued.
                if (asynchronously == "true") Assert.Contains("WebDAVEx queue dequeued", service.Log);
            }
        }

        [Fact]
        public void MailsGoThroughTheDraftsToTheSubmissionFolder()
        {
            Dav("MKCOL", Root + "/Outbox");
            Db.Exec("insert into distribution_queue (service_id, entity_id, entity_type, event_type, extended_properties) values (1, 0, 3, 1, @p0)",
                "{\"From\":\"boss@example.com\",\"To\":\"b@example.com\",\"Subject\":\"Quarter report\",\"Body\":\"Numbers\"}");
            using (var service = Started(new Dictionary<string, string> { ["wdeEmailOutboxUri"] = "Outbox" }))
            {
                WaitForItems(Root + "/Outbox", 1);
                service.Stop();
                string mail = File.ReadAllText(Directory.GetFiles("/tmp/selrania-exchange/" + alias + "/Outbox").Single());
                Assert.Contains("Subject: Quarter report", mail);
                Assert.Contains("Reply-To: boss@example.com", mail);
                // The mail is expected to pass through Drafts and leave it empty once it has moved
                // to the Outbox.
                Assert.Empty(Directory.GetFiles("/tmp/selrania-exchange/" + alias + "/Drafts"));
            }
        }

        [Fact]
        public void TemplateEntryGivesFavoriteUsersAnItemWithTheTemplate()
        {
            Db.Exec("insert into templates (template_id, name, created_by) values (9, 'Purchase', 1)");
            Db.Exec("insert into template_fields (template_id, field_id, properties) values (9, 7, '<p>amount</p>')");
            // Principals 3 and 1 both mark template 9 as a favorite, but only principal 3 has a
            // mailbox, so a single file is expected.
            Db.Exec("insert into template_favorites values (9, 3), (9, 1)");
            // entity_type 2 marks a template entry for template 9.
            Db.Exec("insert into distribution_queue (service_id, entity_id, principal_id, entity_type, event_type, mode) values (1, 9, 1, 2, 2, 1)");
            using (var service = Started())
            {
                // Decoded twice, because the template XML is escaped once more inside the item.
                string items = WebUtility.HtmlDecode(WebUtility.HtmlDecode(WaitForItems(Root + "/ex/SelraNia", 1)));
                service.Stop();
                Assert.Contains("<Name>Purchase</Name>", items);
                Assert.Contains("<![CDATA[<p>amount</p>]]>", items);
                Assert.Contains("IsFavorite>1<", items);
                Assert.Single(Directory.GetFiles("/tmp/selrania-exchange/" + alias + "/ex/SelraNia"));
            }
        }
    }
}
