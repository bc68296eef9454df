/*
 * Checks the queue loop and periodic housekeeping against a reset database. Rows are inserted
 * directly, a ServiceRun process is started, and each test waits on a database count or a log line
 * before asserting table contents. The first test covers success, retry and drop of queue entries,
 * and that another service's entry is left alone. The others cover moving staged entries, user
 * transfer, idle-user disabling, pruning of old rows and expired tokens, and rescheduling of an
 * overdue Quartz trigger at start.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace SelraNia.Distribution.Service.Tests
{
    public class QueueTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts from a reset database.
        /// </summary>
        public QueueTests()
        {
            Db.Reset();
        }

        [Fact]
        public void HandledEntriesAreDeletedFailingOnesRetriedThenDropped()
        {
            // a Template entry is handled in SMTP mode; no document 404 exists; InfoCenter has no distributor; "Broken" lacks its "@"
            Db.Exec("insert into distribution_queue (entry_id, service_id, entity_id, entity_type) values (1, 1, 7, 2), (2, 1, 404, 1), (3, 1, 8, 6), (4, 2, 404, 1), (5, 1, 9, 2)");
            // Entry 5 starts already marked as handled by 1; the wait below still needs it gone
            // along with every other service 1 row.
            Db.Exec("update distribution_queue set handled_by = 1 where entry_id = 5");
            // RetryInterval 0 lets retries follow at once and RetriesLimit 2 bounds them; the
            // Distributors list holds one malformed entry and one WebDAV distributor.
            using (var service = new ServiceRun(new Dictionary<string, string> { ["RetryInterval"] = "0", ["RetriesLimit"] = "2", ["Distributors"] = "Broken,SelraNia.Distribution.Service@WebDAV.WebDAVDistributor" }))
            {
                service.Start();
                // Two entries must run out of retries before the service 1 queue can empty.
                service.WaitForLog("Number of retries exceeded its limit.", 2);
                service.WaitFor(log => (long)Db.Scalar("select count(*) from distribution_queue where service_id = 1") == 0);
                // Entry 2 fails once and then on each of its 2 retries, so its failure line
                // appears 3 times.
                Assert.Equal(3, ServiceRun.CountOf(service.Log, "Failed handling event of type: None\r\nEntryID is 2."));
                // The service 2 entry is never touched: it gets no retry count and no handler
                // mark, and it stays queued.
                Assert.Equal(0L, Db.Scalar("select count(*) from distribution_queue where service_id = 2 and (retries <> 0 or handled_by is not null)"));
                Assert.Equal(1L, Db.Scalar("select count(*) from distribution_queue where service_id = 2"));
                service.Stop();
            }
        }

        [Fact]
        public void HousekeepingRunsOnTheTick()
        {
            // Idle users are disabled after 30 days, so principal 1, last active 40 days ago,
            // qualifies and principals 2 and 3 do not.
            Db.Exec("insert into settings values ('SelraNia.Server', 'DisableIdleUsersAfterDays', '30')");
            Db.Exec("insert into principals (principal_id, name, user_type, last_activity) values (1, 'Idle', 0, now() - interval '40 days'), (2, 'Active', 0, now()), (3, 'Heir', 0, now())");
            // Document 10 is created by and shared with principal 1, and the pending transfer
            // below moves principal 1's documents to principal 3.
            Db.Exec("insert into docs (doc_id, doc_type, created_by) values (10, 2, 1)");
            Db.Exec("insert into doc_rights (doc_id, principal_id, access_right) values (10, 1, 2)");
            Db.Exec("insert into user_transfers (from_principal, to_principal) values (1, 3)");
            // Two staged entries for service 2 are expected to move to the distribution queue.
            Db.Exec("insert into staging_queue (service_id, entity_id, entity_type) values (2, 21, 1), (2, 22, 1)");
            // Each of the next three tables gets one old row that housekeeping should remove and
            // one current row that it should keep.
            Db.Exec("insert into polling_queue (created_on) values (now() - interval '2 days'), (now())");
            Db.Exec("insert into feature_usage (feature_code, created_on) values (1, now() - interval '200 days'), (1, now())");
            Db.Exec("insert into session_tokens values ('old', 1, now() - interval '1 hour'), ('new', 1, now() + interval '1 hour')");
            using (var service = new ServiceRun())
            {
                service.Start();
                // An empty staging queue is the signal that the housekeeping tick has run.
                service.WaitFor(log => (long)Db.Scalar("select count(*) from staging_queue") == 0);
                // Moved entries keep their staging order, 21 then 22.
                Assert.Equal("21,22", Db.Scalar("select string_agg(entity_id::text, ',' order by entry_id) from distribution_queue"));
                Assert.Equal(3L, Db.Scalar("select created_by from docs where doc_id = 10"));
                Assert.Equal(3L, Db.Scalar("select principal_id from doc_rights where doc_id = 10"));
                Assert.Equal(true, Db.Scalar("select done from user_transfers"));
                // Principal 1 is the only one with user_type 4, even though its document has moved
                // to principal 3.
                Assert.Equal("1", Db.Scalar("select string_agg(principal_id::text, ',') from principals where user_type = 4"));
                Assert.Equal(1L, Db.Scalar("select count(*) from polling_queue"));
                Assert.Equal(1L, Db.Scalar("select count(*) from feature_usage"));
                Assert.Equal("new", Db.Scalar("select string_agg(token, ',') from session_tokens"));
                service.Stop();
            }
        }

        [Fact]
        public void DisablesNoIdleUserWithoutTheSetting()
        {
            // With DisableIdleUsersAfterDays absent, even a user idle for 400 days must keep
            // user_type 0.
            Db.Exec("insert into principals (principal_id, name, user_type, last_activity) values (1, 'Idle', 0, now() - interval '400 days')");
            using (var service = new ServiceRun())
            {
                service.Start();
                // Waiting for the finish line ensures the step has run before the check.
                service.WaitForLog("Finished disabling idle users");
                Assert.Equal(0, Db.Scalar("select user_type from principals"));
                service.Stop();
            }
        }

        [Fact]
        public void PausesDueReportTriggersSoThatNoneFiresAtStart()
        {
            // Trigger times are stored as UTC ticks; ten minutes ago makes the trigger overdue
            // when the service starts.
            long past = DateTimeOffset.UtcNow.AddMinutes(-10).UtcTicks;
            Db.Exec("insert into qrtz_job_details values ('SelraNiaScheduler', 'report', 'reports', null, 'Quartz.IJob, Quartz', true, false, false, false, null)");
            // The same past value fills next_fire_time and start_time, and prev_fire_time is null.
            Db.Exec("insert into qrtz_triggers values ('SelraNiaScheduler', 'daily', 'reports', 'report', 'reports', null, @p0, null, 5, 'WAITING', 'CRON', @p0, null, null, 0, null)", past);
            // The cron expression fires daily at 03:00 in the Asia/Tokyo zone.
            Db.Exec("insert into qrtz_cron_triggers values ('SelraNiaScheduler', 'daily', 'reports', '0 0 3 * * ?', 'Asia/Tokyo')");
            DateTime tokyoThree = DateTime.UtcNow.Date.AddHours(18); // 03:00 in Tokyo, which keeps no summer time
            // Tokyo 03:00 is 18:00 UTC on the previous day. At 10:00 UTC the expected time stays
            // today at 18:00; at 20:00 UTC it moves to tomorrow.
            if (tokyoThree <= DateTime.UtcNow) tokyoThree = tokyoThree.AddDays(1);
            using (var service = new ServiceRun(new Dictionary<string, string> { ["PausePendingScheduledReportsOnStartUp"] = "true" }))
            {
                service.Start();
                // Three queue checks give the scheduler time to start and deal with the overdue
                // trigger.
                service.WaitForLog("Checking distribution queue.", 3);
                Assert.Equal("WAITING", Db.Scalar("select trigger_state from qrtz_triggers"));
                // The trigger did not fire: it was moved to its next regular time, left WAITING,
                // and prev_fire_time is still null.
                Assert.Equal(tokyoThree.Ticks, (long)Db.Scalar("select next_fire_time from qrtz_triggers"));
                Assert.Equal(DBNull.Value, Db.Scalar("select prev_fire_time from qrtz_triggers"));
                service.Stop();
            }
        }
    }
}
