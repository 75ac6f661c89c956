/*
 * Rules of HistorySaver.cs: loading and merging the history files, writing only changed days,
 * pruning old days into the archived totals, and the flush on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SysaRio.Tests
{
    public class HistorySaverTests
    {
        /// <summary>
        /// Times are offsets from the real clock, so an entry 40 days back is old for the saver
        /// too.
        /// </summary>
        static readonly DateTime Now = DateTime.UtcNow;

        /// <summary>
        /// There are four stores: a folder of day files, the older single history file, the file of
        /// sends in progress and the archived totals.
        /// </summary>
        static HistorySaver Saver(string dir) => new HistorySaver(Path.Combine(dir, "history"),
            new SecureStore<HistoryData>(Path.Combine(dir, "history.dat")), new SecureStore<HistoryData>(Path.Combine(dir, "sending.dat")),
            new SecureStore<StatsArchive>(Path.Combine(dir, "stats.dat")));

        /// <summary>
        /// Completed entries for account u, each with two records that were both accepted.
        /// </summary>
        static HistoryEntry E(string id, DateTime sentAt, string msg = null) => new HistoryEntry
        {
            Id = id, Account = "u", BaseUrl = "https://p", SentAt = sentAt, ResMsg = msg, ResCode = "PS_SYNC_SUCCESS",
            Status = "completed", HosoTotal = 2, Accepted = 2
        };

        static void Store(string path, params HistoryEntry[] entries) =>
            new SecureStore<HistoryData>(path).Save(new HistoryData { Entries = entries.ToList() });

        /// <summary>
        /// Reads the day file named after DayOf of the given time.
        /// </summary>
        static List<HistoryEntry> Day(string dir, DateTime at) =>
            new SecureStore<HistoryData>(Path.Combine(dir, "history", AutoRules.DayOf(at) + ".dat")).Load().Entries;

        [Fact]
        public void LoadMergesDayFilesTheOlderFileAndSending()
        {
            var dir = Samples.NewDir();
            Store(Path.Combine(dir, "history", AutoRules.DayOf(Now) + ".dat"), E("A", Now));
            // A file whose name is not a day is not read, so X never appears.
            Store(Path.Combine(dir, "history", "ghi-chu.dat"), E("X", Now));
            // The older file holds a newer A, plus B and an entry without an id.
            Store(Path.Combine(dir, "history.dat"), E("A", Now.AddMinutes(5), "newer"), E("B", Now), E(null, Now));
            Store(Path.Combine(dir, "sending.dat"), E("C", Now));
            var saver = Saver(dir);
            var history = saver.Load();
            // A, B and C are merged, and the entry without an id is given a longer id, which makes
            // 4.
            Assert.Equal(new[] { "A", "B", "C" }, history.Entries.Where(e => e.Id.Length == 1).Select(e => e.Id).OrderBy(i => i));
            // For the same id, the later SentAt wins.
            Assert.Equal("newer", history.Entries.Single(e => e.Id == "A").ResMsg);
            Assert.Equal(4, history.Entries.Count);

            // The older single file goes once every entry stands in a day file; sending is emptied.
            Assert.Null(saver.Flush(TimeSpan.FromSeconds(10)));
            Assert.False(File.Exists(Path.Combine(dir, "history.dat")));
            Assert.Equal(4, Day(dir, Now).Count);
            Assert.Empty(new SecureStore<HistoryData>(Path.Combine(dir, "sending.dat")).Load().Entries);

            var target = new HistoryData { Entries = { E("A", Now) } };
            // An equal SentAt counts as no change and keeps the first entry.
            Assert.Equal(0, HistorySaver.Merge(target, new HistoryData { Entries = { E("A", Now, "same time") } }));
            // A later A replaces it and the entry without an id is added, which makes 2 changes.
            Assert.Equal(2, HistorySaver.Merge(target, new HistoryData { Entries = { E("A", Now.AddSeconds(1), "later"), E(null, Now) } }));
            Assert.Equal(new[] { "later", null }, target.Entries.Select(e => e.ResMsg));
        }

        [Fact]
        public void OnlyChangedDaysAreWritten()
        {
            var dir = Samples.NewDir();
            Store(Path.Combine(dir, "history", AutoRules.DayOf(Now) + ".dat"), E("T", Now));
            Store(Path.Combine(dir, "history", AutoRules.DayOf(Now.AddDays(-2)) + ".dat"), E("Y", Now.AddDays(-2)));
            var saver = Saver(dir);
            // With no minimum gap, each save writes at once.
            saver.MinGap = TimeSpan.Zero;
            var history = saver.Load();
            history.Entries.Single(e => e.Id == "T").ResMsg = "changed";
            saver.SaveAsync().Wait();
            // Only today's changed file is written, not the one from two days back.
            Assert.Equal(1, saver.DaysWritten);
            Assert.Equal("changed", Day(dir, Now).Single().ResMsg);
            saver.SaveAsync().Wait();
            Assert.Equal(0, saver.DaysWritten);

            // A day that cannot be written is reported and written at the next save.
            string failure = null;
            saver.Failed = m => failure = m;
            // A file now stands where the history folder was, so no day file can be written.
            Directory.Move(Path.Combine(dir, "history"), Path.Combine(dir, "moved"));
            File.WriteAllText(Path.Combine(dir, "history"), "");
            history.Entries.Single(e => e.Id == "Y").ResMsg = "changed too";
            saver.SaveAsync().Wait();
            Assert.NotNull(failure);
            // Once the obstacle is removed, the flush writes the day that failed.
            File.Delete(Path.Combine(dir, "history"));
            Assert.Null(saver.Flush(TimeSpan.FromSeconds(10)));
            Assert.Equal("changed too", Day(dir, Now.AddDays(-2)).Single().ResMsg);
        }

        [Fact]
        public void OldDaysArePrunedIntoTheArchivedTotals()
        {
            var dir = Samples.NewDir();
            var old = Now.AddDays(-40);
            // Two entries 40 days back, with two records each.
            Store(Path.Combine(dir, "history", AutoRules.DayOf(old) + ".dat"), E("O1", old), E("O2", old.AddMinutes(1)));
            Store(Path.Combine(dir, "history", AutoRules.DayOf(Now) + ".dat"), E("T", Now));
            var saver = Saver(dir);
            // Load drops the old day from the live entries.
            Assert.Equal(new[] { "T" }, saver.Load().Entries.Select(e => e.Id));
            var total = saver.Archived("u", "https://p").Single();
            // The archived total shows 2 files, 2 ok files and 4 records.
            Assert.Equal(new object[] { AutoRules.DayOf(old), 2, 2, 4 }, new object[] { total.Day, total.Files, total.Ok, total.Hoso });
            // Totals are kept per account.
            Assert.Empty(saver.Archived("v", "https://p"));

            // The old day file goes only once the totals are on disk.
            Assert.Null(saver.Flush(TimeSpan.FromSeconds(10)));
            Assert.False(File.Exists(Path.Combine(dir, "history", AutoRules.DayOf(old) + ".dat")));
            // A fresh saver reads the totals back from disk.
            var again = Saver(dir);
            again.Load();
            Assert.Equal(2, again.Archived("u", "https://p").Single().Files);
        }

        [Fact]
        public void FlushWritesWhatTheBackgroundSaveStillHolds()
        {
            var dir = Samples.NewDir();
            var saver = Saver(dir);
            var history = saver.Load();
            history.Entries.Add(E("1", Now));
            saver.SaveAsync().Wait();
            // The next background save waits out MinGap; the flush does not.
            history.Entries.Add(E("2", Now));
            // This second save is not awaited and stays held.
            saver.SaveAsync();
            var sending = E("3", Now, "Đang gửi…");
            // The in-progress send is written straight to its file, and null means it succeeded.
            Assert.Null(saver.SendingAsync(sending).Result);
            Assert.Equal("3", new SecureStore<HistoryData>(Path.Combine(dir, "sending.dat")).Load().Entries.Single().Id);
            // The held save has not yet written entry 2.
            Assert.Equal(new[] { "1" }, Day(dir, Now).Select(e => e.Id));
            Assert.Null(saver.Flush(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { "1", "2" }, Day(dir, Now).Select(e => e.Id).OrderBy(i => i));
            Assert.Empty(new SecureStore<HistoryData>(Path.Combine(dir, "sending.dat")).Load().Entries);
        }
    }
}
