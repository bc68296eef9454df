/*
 * End-to-end tests of how the distribution service picks mail recipients and builds each mail:
 * delegates, templates, subject formats, sub-item rules, preview fields and the thin client. Each
 * test adds rows on top of the constructor's data and queues entries through the DocumentTests
 * helpers. It then runs the real service against a fresh SMTP sink and checks the decoded
 * messages. Settings passed to Run override the service's config for that run only.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace SelraNia.Distribution.Service.Tests
{
    public class DistributionRulesTests
    {
        public DistributionRulesTests()
        {
            // Every test starts from an empty database, then gets principals 1, 2, 3 and 6, four
            // templates, and task 100 for recipients 2 and 3.
            Db.Reset();
            Db.Exec("insert into principals (principal_id, user_type, name, email) values (1, 0, 'Creator', 'creator@example.com'), (2, 1, 'Recipient', 'rcpt@example.com'), " +
                "(3, 0, 'Exchange', 'ex@example.com'), (6, 1, 'Deputy', 'deputy@example.com')");
            // Template 10 is the only correspondence template and 12 the only one with sub-item
            // notifications disabled; later tests point docs at these IDs.
            Db.Exec("insert into templates (template_id, name, is_correspondence, disable_sub_items_notifications) values (9, 'Purchase', false, false), (10, 'Letter', true, false), (11, 'Plain', false, false), (12, 'Quiet', false, true)");
            DocumentTests.Task(100, "Budget review", 10, 2, 2, 3);
            // The [Amount] bookmark later expands to field 7's display string, not its stored
            // value, as the assertions on '250 EUR' show.
            Db.Exec("insert into doc_custom_fields (doc_id, field_id, string_value, field_name, field_display_string) values (100, 7, '250', 'Amount', '250 EUR'), (100, 8, 'x', 'Secret', 'hidden value')");
        }

        /// <summary>
        /// A new sink per call, so each run's mail list holds only that run's messages;
        /// DocumentTests.Run puts the sink's port into the service's settings.
        /// </summary>
        private static List<string> Run(int expected, Dictionary<string, string> settings = null)
        {
            using (var smtp = new SmtpSink()) return DocumentTests.Run(smtp, expected, settings);
        }

        private static string Subject(string mail)
        {
            // Takes the text after the first line starting with "Subject: " (9 characters); throws
            // if the mail has no such line.
            return mail.Split('\n').First(l => l.StartsWith("Subject: ")).Substring(9);
        }

        [Theory]
        [InlineData("true", "To: \"Deputy\" <deputy@example.com>")]
        [InlineData("false", "To: \"Deputy\" <deputy.notify@example.com>")]
        public void DelegatesGetTheDocumentOrAStatusNotification(string distributeToDelegates, string delegateTo)
        {
            // Principal 6 becomes the delegate of recipient 2 with its own notification address.
            // Either setting yields two mails: one to the recipient, and one to the deputy at the
            // address the setting selects.
            Db.Exec("insert into delegates (principal_id, delegate_id, notification_email) values (2, 6, 'deputy.notify@example.com')");
            DocumentTests.Entry(100, 2, 1, 0);
            List<string> mails = Run(2, new Dictionary<string, string> { ["DistributeToDelegates"] = distributeToDelegates });
            Assert.Equal(2, mails.Count);
            Assert.Single(mails, m => m.Contains("To: \"Recipient\" <rcpt@example.com>"));
            Assert.Single(mails, m => m.Contains(delegateTo));
        }

        [Fact]
        public void TemplatedDocumentsUseTheEmailTemplateTheDescriptionOrTheDefaultHeader()
        {
            // Template 9 gets an HTML mail attachment whose [Subject] and [Amount] bookmarks are
            // filled from the document; for doc 100 they become 'Budget review' and '250 EUR'.
            Db.Exec("insert into template_attachments values (1, 9, 4, 'mail.html', @p0)", Encoding.UTF8.GetBytes("<p>Dear reader, [Subject] for [Amount]</p>"));
            Db.Exec("update docs set custom_template_id = 9 where doc_id = 100");
            DocumentTests.Task(101, "Letter", 10, 2, 2);
            DocumentTests.Task(102, "Plain", 10, 2, 2);
            // doc_id - 91 maps 101 to template 10 (correspondence) and 102 to template 11, so one
            // statement gives each doc a different template.
            Db.Exec("update docs set custom_template_id = doc_id - 91, description_html = '<p>Dear Sir</p>' where doc_id in (101, 102)");
            DocumentTests.Entry(100, 2, 1, 0);
            DocumentTests.Entry(101, 2, 1, 0);
            DocumentTests.Entry(102, 2, 1, 0);
            List<string> mails = Run(3);
            string templated = mails.Single(m => Subject(m).StartsWith("Budget review"));
            // The templated mail keeps the default header wrapper in front of the template's body.
            Assert.Contains("<body><div dir=\"ltr\"><div style=\"direction: ltr;\"><div style=\"color:#000000\"> <b>New task</b>", templated);
            Assert.Contains("<p>Dear reader, Budget review for 250 EUR</p>", templated);
            // The correspondence mail is the description alone wrapped in html, with no default
            // header.
            Assert.Contains("<html><p>Dear Sir</p></html>", mails.Single(m => Subject(m).StartsWith("Letter")));
            string plain = mails.Single(m => Subject(m).StartsWith("Plain"));
            Assert.Contains("<b>New task</b>", plain);
            Assert.Contains("<h3>Plain</h3>", plain);
        }

        [Fact]
        public void SubjectsFollowTheStatusChangeAndThePrefixSuffixBookmarks()
        {
            // Doc 100's status goes to 12, so the entry with previous status 11 is a status change
            // that the TaskComplete format applies to.
            Db.Exec("update docs set status = 12 where doc_id = 100");
            DocumentTests.Entry(100, 3, 2, 11);
            DocumentTests.Task(103, "Board", 2, 4, 3);
            DocumentTests.Entry(103, 3, 2, 1);
            // An entity_type 3 entry carries a whole mail as JSON and belongs to no document, so
            // only MailSuffix changes its subject.
            Db.Exec("insert into distribution_queue (service_id, entity_id, entity_type, event_type, extended_properties) values (1, 0, 3, 1, '{\"From\":\"a@example.com\",\"To\":\"b@example.com\",\"Subject\":\"Plain\",\"Body\":\"b\"}')");
            List<string> mails = Run(3, new Dictionary<string, string>
            {
                ["CustomNotificationSubjectFormatTaskComplete"] = "Done: [subject]", ["CustomNotificationSubjectFormatMeetingNew"] = "Invitation: [subject]",
                ["SubjectPrefix"] = "#[ID]", ["SubjectSuffix"] = "[Amount]", ["MailSuffix"] = "(SelraNia)"
            });
            // The prefix #[ID] gives "#100". [Amount] expands for doc 100 but stays literal for
            // meeting 103, which has no such field. Ordering the subjects makes the check
            // independent of delivery order.
            Assert.Equal(new[] { "#100 Done: Budget review 250 EUR", "#103 Invitation: Board [Amount]", "Plain (SelraNia)" }, mails.Select(Subject).OrderBy(s => s));
        }

        [Fact]
        public void SubItemRulesForceOrHoldBackNotifications()
        {
            // Template 9 now also disables sub-item notifications, like template 12.
            Db.Exec("update templates set disable_sub_items_notifications = true where template_id = 9");
            DocumentTests.Task(300, "Meeting with sub-items", 1, 4, 6);
            DocumentTests.Task(301, "Sub-item", 10, 2, 2);
            DocumentTests.Task(310, "Auto-inserted", 2, 4, 2);
            Db.Exec("update docs set custom_template_id = 9 where doc_id in (300, 310)");
            // parent_ids takes a PostgreSQL array literal; 301 becomes a sub-item of meeting 300,
            // and 201 of doc 200 further down.
            Db.Exec("update docs set parent_ids = '{300}' where doc_id = 301");
            Db.Exec("update docs set is_auto_inserted = true where doc_id = 310");
            DocumentTests.Task(200, "Parent", 10, 2, 2);
            Db.Exec("update docs set custom_template_id = 12, reference = 'REF-200' where doc_id = 200");
            DocumentTests.Task(201, "Child by parent ID", 10, 2, 2);
            Db.Exec("update docs set parent_ids = '{200}' where doc_id = 201");
            DocumentTests.Task(202, "Child by reference", 10, 2, 2);
            DocumentTests.Entry(300, 2, 1, 0);
            DocumentTests.Entry(310, 2, 1, 0);
            DocumentTests.Entry(201, 2, 1, 0);
            DocumentTests.Entry(202, 2, 1, 0);
            // Doc 202 is linked to parent 200 only through the reference listed in its queue
            // entry's extended properties.
            Db.Exec("update distribution_queue set extended_properties = '[\"REF-200\"]' where entity_id = 202");
            // Of the four queued entries (300, 310, 201, 202), only meeting 300 yields a mail; the
            // auto-inserted doc and both children of the quiet parent produce none.
            string mail = Assert.Single(Run(1));
            Assert.StartsWith("Meeting with sub-items", Subject(mail));
        }

        [Fact]
        public void PreviewHidesRuleAndSeparatorFieldsLinksToTheWebAndLeavesOutLaterActivities()
        {
            Db.Exec("update docs set custom_template_id = 9 where doc_id = 100");
            // Field 5 is a separator row (data type 4) whose extra text and default value
            // 'Details' are expected in the preview.
            Db.Exec("insert into template_fields (template_id, field_id, position, usage, data_type, extra, default_value) values (9, 7, 1, 1, 0, '', null), (9, 5, 2, 1, 4, 'ABSeperator_2', 'Details'), (9, 8, 3, 1, 0, '', null), (9, 6, 4, 1, 0, '', null)"); // field 6 has no value
            // The rule ties field 8 to field 7's value '250', which doc 100 has; the assertion
            // expects field 8's row to render hidden.
            Db.Exec("insert into template_rules values (9, 'View', 8, 7, '250')");
            Db.Exec("update principals set is_web_client = true, has_web_access = true where principal_id = 2");
            Db.Exec("insert into settings values ('SelraNia.Server', 'WebAccessUrl', 'http://web.example.com/SelraNia')");
            // Activities at 3 and 9 fall on either side of the event_timestamp 5 set below; only
            // the earlier one is expected in the mail, HTML-escaped.
            Db.Exec("insert into activities values (1, 100, 3, 1, 'earlier <i>note</i>'), (2, 100, 9, 1, 'later note')");
            DocumentTests.Entry(100, 2, 1, 0);
            // Set after Entry, because Entry inserts the queue row without a timestamp.
            Db.Exec("update distribution_queue set event_timestamp = 5");
            string mail = Assert.Single(Run(1));
            Assert.Contains("<tr id=\"field_8\" style=\"display:none\">", mail);
            Assert.Contains(";display: none;\">ABSeperator_2</td><td><div  >Details<div>____", mail);
            // Recipient 2 is a web client with web access, so the mail links to the item under the
            // WebAccessUrl setting.
            Assert.Contains("target=\"_blank\" href=\"http://web.example.com/SelraNia/item/100\"", mail);
            Assert.Contains("earlier &lt;i&gt;note&lt;/i&gt;", mail);
            Assert.DoesNotContain("later note", mail);
        }

        [Fact]
        public void ThinClientSendsTheThinPreviewWithoutAttachments()
        {
            Db.Exec("insert into attachments values (500, 100, 'plan.txt', 0, 'plan')");
            DocumentTests.Entry(100, 2, 1, 0);
            // With ThinClient, the preview keeps the subject heading but drops the description and
            // the attachment.
            string mail = Assert.Single(Run(1, new Dictionary<string, string> { ["ThinClient"] = "true" }));
            Assert.Contains("<h3>Budget review</h3>", mail);
            Assert.DoesNotContain("Please review", mail);
            Assert.DoesNotContain("plan.txt", mail);
        }
    }
}
