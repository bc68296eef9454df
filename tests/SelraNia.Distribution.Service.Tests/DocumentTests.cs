/*
 * Tests the SMTP path for single documents and holds the seeding and run helpers that the other
 * test classes call. Task inserts a document with its access rights, and Entry inserts a queue
 * entry for it. Run starts the service with its SMTP port pointed at a sink and waits until the
 * queue is drained and the expected mails have arrived. It then stops the service and checks its
 * log for retries.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace SelraNia.Distribution.Service.Tests
{
    public class DocumentTests
    {
        public DocumentTests()
        {
            Db.Reset();
            // 1 creates (Exchange user), 2 receives (distribution user), 3 is an Exchange user, 4 a group
            Db.Exec("insert into principals (principal_id, principal_type, user_type, name, email, notification_email) values " +
                "(1, 0, 0, 'Creator', 'creator@example.com', null), (2, 0, 1, 'Recipient', 'rcpt@example.com', null), " +
                "(3, 0, 0, 'Exchange', 'ex@example.com', 'ex.notify@example.com'), (4, 1, 0, 'Group', 'group@example.com', null)");
            // Task 100 goes to the default recipients 2 and 3. Attachment 500 is stored
            // gzip-compressed and 501 as plain bytes, and the first test expects both contents to
            // come out readable.
            Task(100, "Budget review", 10);
            Db.Exec("insert into attachments values (500, 100, 'plan.txt', 0, @p0), (501, 100, 'raw.txt', 0, @p1)", Zip("zipped plan"), Encoding.UTF8.GetBytes("raw data"));
        }

        /// <summary>
        /// Each recipient gets access right 2 and a user_status equal to the doc's status; priority
        /// 2 is what the first test expects to see as "Priority: urgent".
        /// </summary>
        internal static void Task(long id, string subject, int status, int docType = 2, params long[] recipients)
        {
            Db.Exec("insert into docs (doc_id, doc_type, subject, description_html, status, priority, created_by, modified_by) values (@p0, @p3, @p1, '<p>Please review</p>', @p2, 2, 1, 1)", id, subject, status, docType);
            // With no recipients given, principals 2 and 3 get rights.
            foreach (long recipient in recipients.Length == 0 ? new long[] { 2, 3 } : recipients)
            {
                Db.Exec("insert into doc_rights (doc_id, principal_id, access_right, user_status) values (@p0, @p1, 2, @p2)", id, recipient, status);
            }
        }

        internal static void Entry(long docID, long principalID, int eventType, int previousStatus)
        {
            // service_id is always 1, and entity_type 1 marks a document entry; in these tests
            // eventType 1 is a new item, 2 a status change and 3 a delete.
            Db.Exec("insert into distribution_queue (service_id, entity_id, principal_id, entity_type, event_type, previous_status) values (1, @p0, @p1, 1, @p2, @p3)", docID, principalID, eventType, previousStatus);
        }

        private static byte[] Zip(string text)
        {
            var output = new MemoryStream();
            // The gzip stream is disposed before ToArray so its final block is written;
            // MemoryStream still allows ToArray after it has been closed.
            using (var zip = new GZipStream(output, CompressionMode.Compress)) zip.Write(Encoding.UTF8.GetBytes(text), 0, text.Length);
            return output.ToArray();
        }

        internal static List<string> Run(SmtpSink smtp, int expected, Dictionary<string, string> settings = null)
        {
            // The caller's settings are copied over these, so a test can override either default.
            var all = new Dictionary<string, string> { ["SmtpPort"] = smtp.Port.ToString(), ["ReportUnexpectedShutdown"] = "false" };
            foreach (var pair in settings ?? new Dictionary<string, string>()) all[pair.Key] = pair.Value;
            using (var service = new ServiceRun(all))
            {
                service.Start();
                // An empty distribution_queue means the service has taken every entry; the log
                // argument is ignored and only the row count is polled.
                service.WaitFor(log => (long)Db.Scalar("select count(*) from distribution_queue") == 0);
                // With no mail expected, the sink waits only 1 second: long enough to catch a
                // stray message without stalling the test for 30.
                List<string> mails = smtp.WaitFor(expected, expected == 0 ? 1 : 30);
                service.Stop();
                // The run fails if the log shows any entry marked for retry, even when the mail
                // count matches.
                Assert.DoesNotContain("Marking for retry", service.Log);
                return mails;
            }
        }

        [Fact]
        public void NewTaskMailsTheRecipientThePreviewAndAttachments()
        {
            Entry(100, 2, 1, 0);
            using (var smtp = new SmtpSink())
            {
                string mail = Assert.Single(Run(smtp, 1));
                Assert.Contains("From: \"Creator\" <creator@example.com>", mail);
                Assert.Contains("To: \"Recipient\" <rcpt@example.com>", mail);
                Assert.Contains("Subject: Budget review (Task, Pending)", mail);
                Assert.Contains("<b>New task</b>", mail);
                Assert.Contains("You received a new task.", mail);
                Assert.Contains("<h3>Budget review</h3>", mail);
                Assert.Contains("<p>Please review</p>", mail);
                // The header placeholder must be replaced, not left in the output.
                Assert.DoesNotContain("<!--HEADER-->", mail);
                Assert.Contains("filename=plan.txt", mail);
                Assert.Contains("zipped plan", mail);
                Assert.Contains("raw data", mail);
                Assert.Contains("Priority: urgent", mail);
            }
        }

        [Fact]
        public void StatusChangeNotifiesOnceToTheNotificationAddress()
        {
            // Two identical status changes plus a delete for principal 3 should yield a single
            // mail, sent to the notification_email instead of the plain email.
            Entry(100, 3, 2, 11);
            Entry(100, 3, 2, 11);
            Entry(100, 3, 3, 11);
            using (var smtp = new SmtpSink())
            {
                string mail = Assert.Single(Run(smtp, 1, new Dictionary<string, string> { ["UseCustomNotificationSubjectFormat"] = "false" }));
                Assert.Contains("To: ex.notify@example.com", mail);
                Assert.Contains("Subject: Pending Task: Budget review", mail);
                Assert.Contains("Task updated", mail);
            }
        }

        [Fact]
        public void RefusedNotificationsSendNothingAndAreHandled()
        {
            Entry(100, 3, 2, 10); // Exchange user, status unchanged: no mailbox item by SMTP, no status mail
            Entry(100, 4, 1, 0); // a group
            // Principal 5 is a disabled user who is given rights to doc 100; principal 6 gets no
            // rights to it.
            Db.Exec("insert into principals (principal_id, user_type, name, email) values (5, 4, 'Disabled', 'off@example.com'), (6, 1, 'Outsider', 'out@example.com')");
            Db.Exec("insert into doc_rights (doc_id, principal_id, access_right) values (100, 5, 2)");
            Entry(100, 5, 1, 0); // a disabled user
            Entry(100, 6, 1, 0); // cannot see the document
            Task(101, "Recycled", 10, 2, 2);
            Db.Exec("update doc_rights set folder_id = 3 where doc_id = 101");
            Entry(101, 2, 1, 0); // in the recycle folder
            Task(102, "Meeting", 1, 4, 2);
            Entry(102, 2, 1, 0); // meeting still created, not its creator
            Task(103, "Draft", 10, 2, 2);
            Db.Exec("update docs set is_draft = true where doc_id = 103");
            Entry(103, 2, 1, 0); // a draft
            Task(104, "Quiet", 10, 2, 2);
            Db.Exec("update docs set mail_option = 0 where doc_id = 104");
            Entry(104, 2, 1, 0); // mail option None
            Task(105, "Meeting published", 2, 4, 2);
            Entry(105, 2, 1, 0); // refused by the plug-in: meeting notifications disabled
            Entry(100, 2, 3, 0); // delete events send nothing by SMTP
            using (var smtp = new SmtpSink())
            {
                // Expecting 0 makes the sink wait its 1-second window, and the list must still be
                // empty once every entry has left the queue.
                Assert.Empty(Run(smtp, 0, new Dictionary<string, string> { ["DisableMeetingNotifications"] = "true" }));
            }
        }
    }
}
