/*
 * Serves server settings, principals, documents, templates, field rules, report triggers and
 * housekeeping jobs through SQL statements, mostly behind static instances named Modal or
 * Instance. QueueOne moves staged events into distribution_queue, where GetAndMarkNextDistribution
 * picks them up. PausePendingReport pauses overdue report triggers and returns their keys, and
 * ResumePendingReport later takes that list and reschedules them. The remaining housekeeping
 * deletes aged polling, feature-usage and session rows, carries out user document transfers and
 * disables idle users.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Server.Data.Dashboard
{
    /// <summary>Server settings of the "SelraNia.Server" section.</summary>
    public class SettingsModal
    {
        public static SettingsModal Modal { get; } = new SettingsModal();

        public bool GetServerSettings(string key, bool defaultValue)
        {
            string value = GetServerSettings(key, null);
            // A missing or empty value gives defaultValue. Anything else goes to bool.Parse, which
            // accepts only true or false in any letter case and throws FormatException otherwise.
            return string.IsNullOrEmpty(value) ? defaultValue : bool.Parse(value);
        }

        public string GetServerSettings(string key, string defaultValue)
        {
            return GlobalSettings.ServerSettings["SelraNia.Server"].AsString(key, defaultValue);
        }
    }

    public class DashboardModal
    {
        public static DashboardModal Modal { get; } = new DashboardModal();

        public PrincipalItem GetPrincipal(long principalID, bool withDetails, bool fromCache)
        {
            DataTable table = Db.Query("select principal_id, sub_domain_id, is_virtual, login_name from principals where principal_id = @p0", principalID);
            // A missing principal gives null. A null login_name becomes an empty string, and the
            // delegates are added in delegate ID order.
            if (table.Rows.Count == 0) return null;
            DataRow row = table.Rows[0];
            PrincipalItem item = new PrincipalItem { ID = principalID, SubDomainID = (long)row[1], IsVirtual = (bool)row[2], LoginName = row[3] as string ?? string.Empty };
            foreach (DataRow r in Db.Query("select delegate_id from delegates where principal_id = @p0 order by delegate_id", principalID).Rows)
            {
                item.MyDelegates.Add(new DelegateItem { ID = (long)r[0] });
            }
            return item;
        }

        /// <summary>The e-mail options the principal chose for this delegate.</summary>
        public EmailNotificationOptionsEnum getDelegateNotificationOptions(long delegateID, long principalID)
        {
            object value = Db.Scalar("select notification_options from delegates where delegate_id = @p0 and principal_id = @p1", delegateID, principalID);
            // A missing delegate row gives None; otherwise the stored integer is read as a
            // combination of the flags.
            return value == null ? EmailNotificationOptionsEnum.None : (EmailNotificationOptionsEnum)(int)value;
        }

        public void ResetSetMonitorStatus()
        {
            // There is no where clause, so every principal, users and groups alike, is set to
            // Offline.
            Db.Execute("update principals set monitor_status = 'Offline'");
        }
    }

    public class WebModal
    {
        public static WebModal Modal { get; } = new WebModal();

        public Item GetItem(long principalID, long docID, bool withDetails, int activities, bool markAsRead, object folder, object filter, bool asAdministrator)
        {
            object templateID = Db.Scalar("select custom_template_id from docs where doc_id = @p0", docID);
            // A missing document gives null; otherwise the item carries only its ID and the custom
            // template ID.
            return templateID == null ? null : new Item { ID = docID, Template = new ItemTemplate { ID = (long)templateID } };
        }

        public void DeleteOldPollingEntries()
        {
            Db.Execute("delete from polling_queue where created_on < now() - interval '1 day'");
        }

        public void DeleteOldFeatureUsageEntries()
        {
            // The age limit comes from FeatureUsageDaysToKeep and is 90 days when unset, so with
            // the default a row created 91 days ago is deleted.
            Db.Execute("delete from feature_usage where created_on < now() - make_interval(days => @p0)",
                GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("FeatureUsageDaysToKeep", 90));
        }

        public void DeleteOldSessionTokens()
        {
            Db.Execute("delete from session_tokens where expires_on < now()");
        }

        /// <summary>The scheduled reports' Quartz triggers.</summary>
        public static class ReportsModal
        {
            /// <summary>Pauses the triggers that are already due, before the scheduler starts.</summary>
            public static List<QRTZ_SR_TRIGGER> PausePendingReport()
            {
                // Compares next_fire_time with the current UTC time in ticks. It returns the keys
                // of exactly the triggers it paused, so ResumePendingReport can undo just those.
                DataTable table = Db.Query("update qrtz_triggers set trigger_state = 'PAUSED' where trigger_state = 'WAITING' and next_fire_time <= @p0 returning sched_name, trigger_name, trigger_group",
                    DateTime.UtcNow.Ticks);
                return table.Rows.Cast<DataRow>().Select(r => new QRTZ_SR_TRIGGER { SCHED_NAME = (string)r[0], TRIGGER_NAME = (string)r[1], TRIGGER_GROUP = (string)r[2] }).ToList();
            }

            /// <summary>Resumes them at their next fire time after now, so that the missed one does not fire.</summary>
            public static void ResumePendingReport(List<QRTZ_SR_TRIGGER> triggers)
            {
                foreach (QRTZ_SR_TRIGGER trigger in triggers)
                {
                    DataTable cron = Db.Query("select cron_expression, time_zone_id from qrtz_cron_triggers where sched_name = @p0 and trigger_name = @p1 and trigger_group = @p2",
                        trigger.SCHED_NAME, trigger.TRIGGER_NAME, trigger.TRIGGER_GROUP);
                    // Without a cron row the expression stays null, and coalesce then keeps the
                    // trigger's old next_fire_time.
                    Quartz.CronExpression expression = cron.Rows.Count == 0 ? null : new Quartz.CronExpression((string)cron.Rows[0][0]);
                    // A time_zone_id that is not a string leaves the expression in its default
                    // zone.
                    if (expression != null && cron.Rows[0][1] is string zone) expression.TimeZone = Quartz.Util.TimeZoneUtil.FindTimeZoneById(zone);
                    // GetNextValidTimeAfter gives null when the expression has no later fire time,
                    // which again keeps the stored value.
                    DateTimeOffset? next = expression?.GetNextValidTimeAfter(DateTimeOffset.UtcNow);
                    // Only triggers still PAUSED are changed, so a trigger moved on since the
                    // pause is left alone. The new time is stored as UTC ticks, the same unit the
                    // pause query compares against.
                    Db.Execute("update qrtz_triggers set trigger_state = 'WAITING', next_fire_time = coalesce(@p3, next_fire_time) where sched_name = @p0 and trigger_name = @p1 and trigger_group = @p2 and trigger_state = 'PAUSED'",
                        trigger.SCHED_NAME, trigger.TRIGGER_NAME, trigger.TRIGGER_GROUP, next.HasValue ? (object)next.Value.UtcTicks : null);
                }
            }
        }
    }

    public class QueueLogic
    {
        public static QueueLogic Modal { get; } = new QueueLogic();

        /// <summary>Moves the oldest waiting row of the staging queue into the distribution queue.</summary>
        public void QueueOne()
        {
            // Deletes the row with the lowest queue_id and inserts the same values in one
            // statement, so a row is never in both queues and is never lost between them. Skip
            // locked lets parallel callers take different rows, an empty staging queue inserts
            // nothing, and columns not listed, such as handled_by, get the table defaults.
            Db.Execute("with one as (delete from staging_queue where queue_id = (select queue_id from staging_queue order by queue_id limit 1 for update skip locked) returning *) " +
                "insert into distribution_queue (service_id, entity_id, principal_id, entity_type, event_type, previous_status, extended_properties, event_timestamp, mode, principals_to_send, custom_field_to_send) " +
                "select service_id, entity_id, principal_id, entity_type, event_type, previous_status, extended_properties, event_timestamp, mode, principals_to_send, custom_field_to_send from one");
        }
    }

    public class TemplateModal
    {
        public static TemplateModal Modal { get; } = new TemplateModal();

        public FullTemplate GetCachedTemplate(long principalID, long templateID, bool withDetails)
        {
            DataTable table = Db.Query("select disable_sub_items_notifications from templates where template_id = @p0", templateID);
            // A missing template gives null.
            if (table.Rows.Count == 0) return null;
            FullTemplate template = new FullTemplate { ID = templateID, DisableSubItemsNotifications = (bool)table.Rows[0][0] };
            // Fields come in position order, then by field ID. Each row adds one Field and one
            // FieldsRelation, and a FieldDefaults entry only when default_value is not null, so
            // three fields with one default give three, three and one entries.
            foreach (DataRow r in Db.Query("select field_id, data_type, extra, usage, default_value from template_fields where template_id = @p0 order by position, field_id", templateID).Rows)
            {
                template.Fields.Add(new Field { FieldID = (long)r[0], DataType = (int)r[1], Extra = r[2] as string ?? string.Empty });
                template.FieldRelations.Add(new FieldsRelation { FieldID = (long)r[0], Usage = (int)r[3] });
                if (!(r[4] is DBNull)) template.FieldDefaults.Add(new FieldDefaults { CustomFieldID = (long)r[0], Value = (string)r[4] });
            }
            return template;
        }

        /// <summary>The template's attachment of that type, or null.</summary>
        public Attachment GetAttachment(long createdBy, long templateID, string language, int docType, AttachmentTypeEnum type)
        {
            DataTable table = Db.Query("select attach_id, name, data from template_attachments where template_id = @p0 and attach_type = @p1", templateID, (int)type);
            // No row gives null; with several rows, the first one returned is used.
            if (table.Rows.Count == 0) return null;
            DataRow r = table.Rows[0];
            return new Attachment { ID = (long)r[0], Name = (string)r[1], Data = (byte[])r[2] };
        }
    }

    public class SubItemsAutoInsertionLogic
    {
        public static SubItemsAutoInsertionLogic Modal { get; } = new SubItemsAutoInsertionLogic();

        public bool IsAutoInsertionDoc(long docID)
        {
            // A missing document, a null value or any value that is not a bool gives false.
            return Db.Scalar("select is_auto_inserted from docs where doc_id = @p0", docID) as bool? ?? false;
        }
    }
}

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public static class PrincipalInfo
    {
        /// <summary>
        /// Static, so one value is shared by every thread and session.
        /// </summary>
        public static bool IsApplicationAdministrator { get; set; }

        /// <summary>The thread session's principal.</summary>
        public static PrincipalItem GetPrincipal(bool withDetails, bool fromCache)
        {
            // Reads the principal ID from CommonSessionInfo.Current, so a current session must
            // exist.
            return DashboardModal.Modal.GetPrincipal(CommonSessionInfo.Current.PrincipalID, withDetails, fromCache);
        }
    }

    public enum RuleActions { View, Edit }

    public class RulesHelper
    {
        public static RulesHelper Instance { get; } = new RulesHelper();

        /// <summary>The IDs of the fields that the template's rules of this action hide for the item.</summary>
        public List<string> GetHiddenFields(long principalID, string action, Item item, FullTemplate template)
        {
            // A rule hides its field when the document holds the rule's condition field with
            // exactly the condition value. For example, a rule hiding field 7 when field 3 is Yes
            // returns 7 for a document whose field 3 holds Yes. The IDs come back as strings in
            // field ID order.
            return Db.Query("select r.field_id from template_rules r where r.template_id = @p0 and r.action = @p1 and exists " +
                "(select 1 from doc_custom_fields f where f.doc_id = @p2 and f.field_id = r.condition_field_id and f.string_value = r.condition_value) order by r.field_id",
                template.ID, action, item.ID).Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
        }
    }
}

namespace SelraNia.Server.AdminConsole.AdminModal
{
    using SelraNia.Server.Data;

    public static class UsersLogic
    {
        /// <summary>Carries out the waiting transfers of one user's documents to another and marks them done.</summary>
        public static void TransferQueue()
        {
            // Transfers are handled oldest first, and each is marked done only after its updates,
            // so one that fails midway stays pending and the next run repeats only what is left.
            foreach (DataRow r in Db.Query("select transfer_id, from_principal, to_principal from user_transfers where not done order by transfer_id").Rows)
            {
                Db.Execute("update docs set created_by = @p1 where created_by = @p0", r[1], r[2]);
                // A right moves only when the target has none on the same document, so the target
                // never ends up with two rights on one document; the source keeps its right where
                // the target already had one.
                Db.Execute("update doc_rights set principal_id = @p1 where principal_id = @p0 and not exists (select 1 from doc_rights d where d.doc_id = doc_rights.doc_id and d.principal_id = @p1)", r[1], r[2]);
                Db.Execute("update user_transfers set done = true where transfer_id = @p0", r[0]);
            }
        }

        /// <summary>Disables the users idle longer than the DisableIdleUsersAfterDays server setting (none when unset).</summary>
        public static void DisableIdleUsers()
        {
            int days = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("DisableIdleUsersAfterDays", 0);
            // Zero or a negative setting turns the job off.
            if (days <= 0) return;
            // Affects users only, never groups, and skips those already disabled. Principals with
            // a null last_activity are left untouched, and with 30 days a user last active 31 days
            // ago is disabled.
            Db.Execute("update principals set user_type = @p0 where principal_type = @p1 and user_type <> @p0 and last_activity < now() - make_interval(days => @p2)",
                (int)UserTypesEnum.DisabledUser, (int)PrincipalTypeEnum.User, days);
        }
    }
}
