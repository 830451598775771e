/*
 * Checks the query history store and the trial and license logic, each against a fresh temporary
 * folder so no state carries over between tests. History is checked for order, size cap, duplicate
 * handling and search. License status is computed from the folder and a given UTC time, so trial
 * limits can be tested at exact instants.
 */
using System;
using System.IO;
using System.Linq;
using SqlAssistant.Core.History;
using SqlAssistant.Core.Licensing;
using Xunit;

namespace SqlAssistant.Core.Tests
{
    public class HistoryAndLicenseTests
    {
        [Fact]
        public void History_is_newest_first_capped_searchable_and_clearable()
        {
            // A cap of three entries means the fourth distinct entry pushes out the oldest one.
            var store = new QueryHistoryStore(Path.Combine(TestSetup.NewTempDir(), "history.log"), maxEntries: 3);
            store.Add("SELECT 1", "srv-a", "Sales");
            // After trimming this equals the newest entry and is not added again. The same text
            // later, after another query, is kept. A blank entry is ignored.
            store.Add(" SELECT 1 ", "srv-a", "Sales");
            store.Add("SELECT 2\tFROM t\r\nWHERE x = 1", "srv-b", "Hr");
            store.Add("SELECT 1", "srv-a", "Sales");
            store.Add("   ");

            // Newest first, with tabs and line breaks inside the SQL kept as they are.
            Assert.Equal(new[] { "SELECT 1", "SELECT 2\tFROM t\r\nWHERE x = 1", "SELECT 1" }, store.Search().Select(e => e.SqlText));
            store.Add("SELECT 3", "srv-c", "Ops");
            Assert.Equal(new[] { "SELECT 3", "SELECT 1", "SELECT 2\tFROM t\r\nWHERE x = 1" }, store.Search().Select(e => e.SqlText));

            // Search ignores case, is trimmed, and matches the SQL text, the server name and the
            // database name.
            Assert.Equal("srv-b", Assert.Single(store.Search("where X")).ServerName);
            Assert.Equal("SELECT 3", Assert.Single(store.Search("SRV-C")).SqlText);
            Assert.Equal("SELECT 1", Assert.Single(store.Search(" sales ")).SqlText);

            store.Clear();
            Assert.Empty(store.Search());
        }

        [Fact]
        public void A_new_user_gets_a_fourteen_day_trial_that_ends_after_its_last_day()
        {
            var dir = TestSetup.NewTempDir();
            var firstRun = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

            // The first evaluation in an empty folder starts the trial and reports fourteen full
            // days.
            var status = LicenseManager.EvaluateStatus(dir, firstRun);
            Assert.Equal((LicenseState.Trial, 14, true), (status.State, status.DaysRemaining, status.IsActive));
            Assert.Equal("Trial active (14 days remaining)", status.StatusText);

            // Fourteen days after the first run, midnight still counts as trial, and one second
            // later the trial has ended.
            Assert.Equal(LicenseState.Trial, LicenseManager.EvaluateStatus(dir, new DateTime(2026, 3, 15, 0, 0, 0, DateTimeKind.Utc)).State);
            var ended = LicenseManager.EvaluateStatus(dir, new DateTime(2026, 3, 15, 0, 0, 1, DateTimeKind.Utc));
            Assert.Equal((LicenseState.Expired, false), (ended.State, ended.IsActive));
        }

        [Fact]
        public void A_changed_trial_record_reads_as_expired()
        {
            var dir = TestSetup.NewTempDir();
            var now = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
            // This call writes trial.dat, which the next lines change.
            LicenseManager.EvaluateStatus(dir, now);
            var trialFile = Path.Combine(dir, "trial.dat");
            // Replaces the first eight characters of the stored record and keeps the rest, so the
            // record no longer matches its own content.
            File.WriteAllText(trialFile, "20260310" + File.ReadAllText(trialFile).Substring(8));

            Assert.Equal(LicenseState.Expired, LicenseManager.EvaluateStatus(dir, now).State);
        }

        [Theory]
        [InlineData("", "Enter a license key.")]
        [InlineData("ABCD-ACME-PERPETUAL-0000000", "Invalid license key format. Expected SQLA-<CODE>-<EXPIRY>-<SIG>.")]
        [InlineData("sqla-acme-20991231-00000000", "Invalid license key signature.")]
        public void Wrong_keys_are_refused_with_their_message_and_store_nothing(string key, string message)
        {
            var dir = TestSetup.NewTempDir();
            var now = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

            // The three rows cover a blank key, a key with a wrong prefix and shape, and a
            // lower-case key of the right shape with a bad signature, which shows the format check
            // ignores case.
            Assert.False(LicenseManager.Activate(key, dir, now, out var error));
            Assert.Equal(message, error);
            // A refused key writes no license.key, and the trial status stays as it was.
            Assert.False(File.Exists(Path.Combine(dir, "license.key")));
            Assert.Equal(LicenseState.Trial, LicenseManager.EvaluateStatus(dir, now).State);
        }
    }
}
