/*
 * Checks that due reminders are mailed. The constructor resets the database and adds a creator,
 * two users and a group principal. Tests add documents and reminder rows due a minute ago. Run
 * starts the service with a short reminder interval, waits for three reminder passes and collects
 * what the SMTP sink received. One test checks who gets mail and that reminders are marked sent;
 * the other checks cases where nothing is sent.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SelraNia.Distribution.Service.Tests
{
    public class ReminderTests
    {
        public ReminderTests()
        {
            Db.Reset();
            // Principal 4 has principal_type 1 and the others 0; principals 2 and 3 have user_type
            // 1.
            Db.Exec("insert into principals (principal_id, principal_type, user_type, name, email) values " +
                "(1, 0, 0, 'Creator', 'creator@example.com'), (2, 0, 1, 'Recipient', 'rcpt@example.com'), (3, 0, 1, 'Viewer', 'viewer@example.com'), (4, 1, 0, 'Group', 'group@example.com')");
        }

        /// <summary>
        /// Inserts a reminder due one minute ago, so the first pass picks it up; principals is
        /// passed as an array parameter and customField defaults to 0.
        /// </summary>
        private static void Reminder(long docID, int type, long[] principals, long customField = 0)
        {
            Db.Exec("insert into reminders (entity_id, entity_type, principals_to_send, custom_field_to_send, remind_at) values (@p0, @p1, @p2, @p3, now() - interval '1 minute')", docID, type, principals, customField);
        }

        /// <summary>
        /// Starts a service against its own SMTP sink, waits for three reminder passes, collects up
        /// to the expected number of mails, and stops the service before returning them.
        /// </summary>
        private static List<string> Run(int expected, Dictionary<string, string> settings = null)
        {
            // ToDictionary throws on a duplicate key, so caller settings cannot replace SmtpPort,
            // RemindersInterval or ReportUnexpectedShutdown.
            using (var smtp = new SmtpSink())
            using (var service = new ServiceRun(new Dictionary<string, string> { ["SmtpPort"] = smtp.Port.ToString(), ["RemindersInterval"] = "2", ["ReportUnexpectedShutdown"] = "false" }
                .Concat(settings ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => p.Value)))
            {
                service.Start();
                service.WaitForLog("Handling reminders between", 3);
                // When no mail is expected, the wait is kept short, since it can only end by
                // timing out.
                List<string> mails = smtp.WaitFor(expected, expected == 0 ? 1 : 30);
                service.Stop();
                return mails;
            }
        }

        [Fact]
        public void DueRemindersAreMailedOnceToTheListedOrTheDocumentsPrincipals()
        {
            DocumentTests.Task(100, "Budget review", 10, 2, 2);
            Db.Exec("insert into doc_rights (doc_id, principal_id, access_right) values (100, 3, 1)");
            // Custom field 77 lists principals 1 and 4 as a comma-separated string with a trailing
            // comma.
            Db.Exec("insert into doc_custom_fields (doc_id, field_id, string_value, field_name) values (100, 77, '1,4,', 'Owners')");
            // One reminder names principal 2 directly; the other two pass 0 in the principal list
            // with custom field numbers 3 and 77.
            Reminder(100, 4, new long[] { 2 });
            Reminder(100, 5, new long[] { 0 }, 3);
            Reminder(100, 5, new long[] { 0 }, 77);
            List<string> mails = Run(3, new Dictionary<string, string> { ["wdeReminderSubjectFormat"] = "Reminder: [subject]" });
            Assert.Equal(3, mails.Count);
            Assert.All(mails, m => Assert.Contains("Subject: Reminder: Budget review", m));
            Assert.All(mails, m => Assert.Contains("Priority: urgent", m));
            Assert.All(mails, m => Assert.Contains("From: \"Creator\" <creator@example.com>", m));
            // Index 3 of the split is the second angle-bracketed address, the recipient after the
            // From address. Sorted, the three mails go to the creator, the recipient and the
            // viewer once each, and none goes to the group listed in field 77.
            Assert.Equal(new[] { "creator@example.com", "rcpt@example.com", "viewer@example.com" }, mails.Select(m => m.Split('<', '>')[3]).OrderBy(a => a));
            // Every reminder must end up marked sent.
            Assert.Equal(0L, Db.Scalar("select count(*) from reminders where not sent"));
        }

        [Fact]
        public void NothingIsSentForClosedDocumentsGroupsRefusersOrRefusedMeetings()
        {
            DocumentTests.Task(100, "Completed", 5, 2, 2);
            Reminder(100, 4, new long[] { 2 });
            DocumentTests.Task(101, "Open", 10, 2, 2, 4);
            Reminder(101, 4, new long[] { 4 });
            DocumentTests.Task(102, "Rejected", 10, 2, 2);
            // Principal 2's rights on document 102 get user_status 13.
            Db.Exec("update doc_rights set user_status = 13 where doc_id = 102");
            Reminder(102, 4, new long[] { 2 });
            DocumentTests.Task(103, "Meeting", 3, 4, 2);
            Reminder(103, 4, new long[] { 2 });
            Reminder(101, 6, new long[] { 2 }); // InfoCenter: no distributor takes it, so it is put back
            // Run(0) waits only briefly and must see no mail; meeting notifications are turned off
            // by setting.
            Assert.Empty(Run(0, new Dictionary<string, string> { ["DisableMeetingNotifications"] = "true" }));
            // The unsent reminder read back is the type 6 one; the others were marked sent without
            // any mail.
            Assert.Equal(6, (int)Db.Scalar("select entity_type from reminders where not sent"));
        }
    }
}
