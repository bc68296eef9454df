/*
 * Reads and updates the distribution queue, the reminders, external users and template favorites
 * with SQL statements, and turns the rows into DistributionEventArgs, ExternalUser and
 * EntityIDDataSet objects. A worker takes one queue entry at a time with
 * GetAndMarkNextDistribution, which stamps the entry with its service ID. The worker then either
 * deletes the entry with DeleteHandledDistribution or hands it back with MarkForRetry.
 * UnmarkAsHandled releases entries still stamped by that service. Reminder rows go through the
 * same ReadArgs mapping as queue rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Types;
using SelraNia.Server.Logic;

namespace SelraNia.Server.Data
{
    /// <summary>The distribution queue and the reminders, in the database.</summary>
    public static class DitributionCommands
    {
        /// <summary>Releases the entries this service left marked (e.g. after a crash).</summary>
        public static void UnmarkAsHandled(int serviceID)
        {
            // Entries are stamped with the service's own ID in handled_by, so this releases only
            // this service's entries that are still stamped by it. They then become visible to
            // GetAndMarkNextDistribution again.
            Db.Execute("update distribution_queue set handled_by = null where service_id = @p0 and handled_by = @p0", serviceID);
        }

        /// <summary>Hands out the next due entry of the service that no service holds, marked as handled by it.</summary>
        public static bool GetAndMarkNextDistribution(int serviceID, ref int entryID, ref int retries, ref DistributionEventArgs args)
        {
            // The inner select takes the lowest entry ID that is free and due, meaning it has no
            // next_try or that time has passed. Skip locked lets concurrent callers take different
            // rows without waiting, and returning * hands back the stamped row in the same
            // statement.
            DataTable table = Db.Query(
                "update distribution_queue set handled_by = @p0 where entry_id = " +
                "(select entry_id from distribution_queue where service_id = @p0 and handled_by is null and (next_try is null or next_try <= now()) " +
                "order by entry_id limit 1 for update skip locked) returning *", serviceID);
            // With no row, entryID becomes 0, while retries and args keep what the caller passed.
            if (table.Rows.Count == 0)
            {
                entryID = 0;
                return false;
            }
            DataRow row = table.Rows[0];
            entryID = (int)row["entry_id"];
            retries = (int)row["retries"];
            args = ReadArgs(row);
            return true;
        }

        public static void DeleteHandledDistribution(int entryID)
        {
            Db.Execute("delete from distribution_queue where entry_id = @p0", entryID);
        }

        public static void MarkForRetry(int entryID, DateTime nextTry)
        {
            // Clearing handled_by returns the entry to the pool, but next_try keeps
            // GetAndMarkNextDistribution from taking it before that time.
            Db.Execute("update distribution_queue set handled_by = null, retries = retries + 1, next_try = @p1 where entry_id = @p0", entryID, nextTry);
        }

        /// <summary>The reminders due between from and to that were not sent yet; they are recorded as sent.</summary>
        public static bool GetReminders(DateTime from, DateTime to, out DistributionEventArgs[] reminders)
        {
            // Marking and reading happen in one statement, so each reminder is returned only once;
            // between includes both ends of the range.
            DataTable table = Db.Query("update reminders set sent = true where not sent and remind_at between @p0 and @p1 returning *", from, to);
            reminders = new DistributionEventArgs[table.Rows.Count];
            for (int i = 0; i < reminders.Length; i++)
            {
                reminders[i] = ReadArgs(table.Rows[i]);
            }
            return reminders.Length > 0;
        }

        public static void SetReminderSent(long[] entityIDs, long[] recipientIDs, long[] principalIDs, bool sent)
        {
            // The three arrays are read in parallel by index, so recipientIDs and principalIDs
            // need at least as many entries as entityIDs. principals_to_send[1] is the first
            // element of the PostgreSQL array.
            for (int i = 0; i < entityIDs.Length; i++)
            {
                Db.Execute("update reminders set sent = @p3 where entity_id = @p0 and principals_to_send[1] = @p1 and principal_id = @p2",
                    entityIDs[i], recipientIDs[i], principalIDs[i], sent);
            }
        }

        private static DistributionEventArgs ReadArgs(DataRow row)
        {
            // Serves queue rows and reminder rows alike: the core columns must exist, and the
            // others are read only when the result has them. The casts unbox, so each value must
            // come back as exactly long or int.
            DataColumnCollection columns = row.Table.Columns;
            DistributionEventArgs args = new DistributionEventArgs
            {
                EntityID = (long)row["entity_id"],
                PrincipalID = (long)row["principal_id"],
                EntityType = (DistributionEntityTypeEnum)(int)row["entity_type"],
                EventType = (DistributionEventTypeEnum)(int)row["event_type"],
                CustomFieldToSend = (long)row["custom_field_to_send"]
            };
            if (!(row["principals_to_send"] is DBNull)) args.PrincipalsToSend = (long[])row["principals_to_send"];
            if (columns.Contains("previous_status")) args.PreviousStatus = (StatusEnum)(int)row["previous_status"];
            if (columns.Contains("extended_properties") && !(row["extended_properties"] is DBNull)) args.ExtendedProperties = (string)row["extended_properties"];
            if (columns.Contains("event_timestamp")) args.EventTimestamp = (long)row["event_timestamp"];
            if (columns.Contains("mode")) args.Mode = (DistributionModeEnum)(int)row["mode"];
            return args;
        }
    }

    public static class UserCommands
    {
        public static List<ExternalUser> GetExternalUsers()
        {
            List<ExternalUser> users = new List<ExternalUser>();
            foreach (DataRow row in Db.Query("select principal_id from principals where user_type = @p0", (int)UserTypesEnum.ExternalUser).Rows)
            {
                users.Add(new ExternalUser { PrincipalID = (long)row[0] });
            }
            return users;
        }

        /// <summary>The principal that has this e-mail address, or 0.</summary>
        public static long UserByEmail(string email)
        {
            // Matches the address regardless of case. When several principals share it, the lowest
            // ID wins, and no match gives 0.
            object id = Db.Scalar("select principal_id from principals where lower(email) = lower(@p0) order by principal_id limit 1", email);
            return id == null ? 0 : (long)id;
        }
    }

    public static class TemplateCommands
    {
        public static EntityIDDataSet GetTemplateFavoritePrincipals(long templateID)
        {
            return EntityIDDataSet.From(Db.Query("select principal_id from template_favorites where template_id = @p0 order by principal_id", templateID));
        }
    }
}
