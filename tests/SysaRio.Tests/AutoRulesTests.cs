/*
 * Rules of AutoRules.cs: the states of watched files, what is sent and when, what is archived, and
 * the statistics with the archived totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SysaRio.Tests
{
    /// <summary>
    /// Every case runs against the fixed instant Now rather than the wall clock, so file ages, send
    /// times and retry times are exact offsets and the expected orders cannot drift.
    /// </summary>
    public class AutoRulesTests
    {
        static readonly DateTime Now = new DateTime(2026, 6, 15, 5, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Base and Account form the ledger scope handed to Classify; a hash recorded in the ledger
        /// under another account must not mark a file as sent.
        /// </summary>
        const string Base = "https://portal.example", Account = "u";

        /// <summary>
        /// Builds a readable XML file of kind Bhyt whose last write and arrival both lie minutesAgo
        /// before Now. The default of ten minutes makes it older than a default Sent entry.
        /// </summary>
        static WatchedFile F(string name, string sha, int minutesAgo = 10) => new WatchedFile
        {
            Path = "/w/" + name, Sha256 = sha, TxnType = Kinds.Bhyt,
            LastWriteUtc = Now.AddMinutes(-minutesAgo), InFolderUtc = Now.AddMinutes(-minutesAgo)
        };

        /// <summary>
        /// Builds a history entry for a hash, and only HTTP 200 gets the success code. The path
        /// argument lets an entry match a file that has no hash.
        /// </summary>
        static HistoryEntry Sent(string sha, int http, string status = null, string path = null, int minutesAgo = 5) => new HistoryEntry
        {
            Sha256 = sha, MsgId = "M", HttpStatus = http, ResCode = http == 200 ? "PS_SYNC_SUCCESS" : "X", Status = status,
            FilePath = path, SentAt = Now.AddMinutes(-minutesAgo)
        };

        [Fact]
        public void ClassifyGivesEachFileItsState()
        {
            var ledger = new SentLedger();
            // LEDGER is recorded for this base and account, and ELSEWHERE for another account.
            ledger.Add(Base, Account, "LEDGER", Now);
            ledger.Add(Base, "someone-else", "ELSEWHERE", Now);
            var files = new[]
            {
                F("sending.xml", "NEW2"),
                new WatchedFile { Path = "/w/old-sent.xml", Reason = AutoRules.ReasonOld, LastWriteUtc = Now.AddDays(-30) },
                new WatchedFile { Path = "/w/old.xml", Reason = AutoRules.ReasonOld, LastWriteUtc = Now.AddDays(-30) },
                new WatchedFile { Path = "/w/a.txt", Reason = AutoRules.ReasonNotXml },
                new WatchedFile { Path = "/w/writing.xml", Skip = AutoRules.Writing, Sha256 = "W" },
                new WatchedFile { Path = "/w/unread.xml" },
                F("ledger.xml", "LEDGER"), F("elsewhere.xml", "ELSEWHERE"), F("received.xml", "OK"),
                F("busy.xml", "BUSY"), F("refused.xml", "REFUSED"), F("failed.xml", "FAILED")
            };
            // The hash OK has two entries, a processing 200 five minutes ago and a 400 an hour
            // ago. The last entry has no hash and matches old-sent.xml by path only.
            var entries = new[]
            {
                Sent("LEDGER", 400), Sent("OK", 200, "processing"), Sent("BUSY", 429), Sent("REFUSED", 400),
                Sent("FAILED", 200, "failed"), Sent("OK", 400, minutesAgo: 60),
                Sent(null, 200, "completed", "/w/old-sent.xml", minutesAgo: 60)
            };
            // The last argument lists the paths being sent right now. The result is keyed by file
            // name so it can be compared in input order.
            var states = AutoRules.Classify(files, entries, ledger, Base, Account, new[] { "/w/sending.xml" })
                .ToDictionary(i => Path.GetFileName(i.File.Path), i => i.State);
            // Traced: sending.xml is in flight, and old-sent.xml is old but its completed entry
            // matches by path. old.xml and a.txt are skipped for their reasons, and writing.xml
            // and the hashless unread.xml count as still being written. ledger.xml is sent through
            // the ledger despite its 400, while elsewhere.xml is new because its ledger hash
            // belongs to another account. received.xml is sent through the newer 200. A 429 and a
            // failed status give retry, and a plain 400 needs action.
            Assert.Equal(new[] { "sending", "sent", "skip", "skip", "writing", "writing", "sent", "new", "sent", "retry", "action", "retry" },
                files.Select(f => states[Path.GetFileName(f.Path)]).ToArray());
        }

        [Fact]
        public void EligibleAndQueueTakeOnePerHashOldestFirst()
        {
            WatchItem I(string name, string sha, string state, int minutesAgo, DateTime? next = null) => new WatchItem
            {
                File = F(name, sha, minutesAgo), State = state, Latest = new HistoryEntry { NextAttemptUtc = next }
            };
            var items = new[]
            {
                I("copy.xml", "A", AutoRules.New, 5), I("first.xml", "A", AutoRules.New, 50), I("due.xml", "B", AutoRules.Retry, 40, Now.AddMinutes(-1)),
                I("later.xml", "C", AutoRules.Retry, 30, Now.AddMinutes(10)), I("sent.xml", "D", AutoRules.Sent, 60),
                I("busy.xml", "E", AutoRules.New, 45)
            };
            // Only new and retry items pass, one per hash, and the file longest in the folder
            // wins: first.xml (50 minutes) beats its copy (5 minutes). The order is oldest first
            // (50, 45, 40, 30), and a retry that waits until later still counts.
            Assert.Equal(new[] { "first.xml", "busy.xml", "due.xml", "later.xml" },
                AutoRules.Eligible(items).Select(i => Path.GetFileName(i.File.Path)));
            // Paths passed as the second argument, here busy.xml, are left out.
            Assert.Equal(new[] { "first.xml", "due.xml", "later.xml" },
                AutoRules.Eligible(items, new[] { "/w/busy.xml" }).Select(i => Path.GetFileName(i.File.Path)));
            // Queue also drops a retry whose next attempt is after Now. later.xml, ten minutes
            // ahead, waits, while due.xml, a minute past, goes.
            Assert.Equal(new[] { "first.xml", "busy.xml", "due.xml" },
                AutoRules.Queue(items, Now).Select(i => Path.GetFileName(i.File.Path)));
            // The count agrees with Eligible without exclusions.
            Assert.Equal(4, AutoRules.CountWatch(items).Eligible);
        }

        [Fact]
        public void RetriesBackOffOnlyForPassingFailures()
        {
            // A 429 arrives after two earlier automatic attempts.
            var busy = Sent("X", 429);
            // A passing failure returns true, counts this as the third attempt and schedules the
            // next one fifteen minutes on.
            Assert.True(AutoRules.AfterAttempt(busy, 2, Now));
            Assert.Equal(new object[] { 3, Now.AddMinutes(15) }, new object[] { busy.AutoAttempts, busy.NextAttemptUtc });
            // The delay grows with the attempt count, from one minute at zero attempts to sixty
            // minutes at nine.
            Assert.Equal(Now.AddMinutes(1), AutoRules.NextAttemptUtc(Now, 0));
            Assert.Equal(Now.AddMinutes(60), AutoRules.NextAttemptUtc(Now, 9));

            var refused = Sent("X", 400);
            // A 400 is not retried: false comes back and neither the count nor the next time is
            // touched.
            Assert.False(AutoRules.AfterAttempt(refused, 2, Now));
            Assert.Equal(new object[] { 0, null }, new object[] { refused.AutoAttempts, refused.NextAttemptUtc });
            // A file that could not be opened is tried again; one that could is not.
            Assert.True(AutoRules.IsTransient(new HistoryEntry { ResMsg = "Không mở được file: bận" }));
            // The same message with a message id and an HTTP status is not treated as transient.
            Assert.False(AutoRules.IsTransient(new HistoryEntry { MsgId = "M", HttpStatus = 400, ResMsg = "Không mở được file: bận" }));
        }

        [Fact]
        public void NextScanComesWithTheFirstRetry()
        {
            var interval = TimeSpan.FromMinutes(10);
            WatchItem Retry(int seconds) => new WatchItem { File = F("r.xml", "R"), State = AutoRules.Retry, Latest = new HistoryEntry { NextAttemptUtc = Now.AddSeconds(seconds) } };
            // With no items the full interval is used.
            Assert.Equal(interval, AutoRules.NextScanDelay(new WatchItem[0], Now, interval, false));
            // The earliest retry sets the delay, so it is 90 seconds rather than 300.
            Assert.Equal(TimeSpan.FromSeconds(90), AutoRules.NextScanDelay(new[] { Retry(90), Retry(300) }, Now, interval, false));
            // A retry already overdue by ten seconds gives a five second delay rather than zero or
            // a negative span.
            Assert.Equal(TimeSpan.FromSeconds(5), AutoRules.NextScanDelay(new[] { Retry(-10) }, Now, interval, false));
            // With the last argument true and nothing pending, the delay drops to one minute.
            Assert.Equal(TimeSpan.FromMinutes(1), AutoRules.NextScanDelay(new WatchItem[0], Now, interval, true));
            // A file still being written also brings the next scan to one minute.
            Assert.Equal(TimeSpan.FromMinutes(1), AutoRules.NextScanDelay(new[] { new WatchItem { File = F("w.xml", null), State = AutoRules.Writing } }, Now, interval, false));
            // A retry in 30 seconds comes before the one minute and wins.
            Assert.Equal(TimeSpan.FromSeconds(30), AutoRules.NextScanDelay(new[] { Retry(30) }, Now, interval, true));
        }

        [Fact]
        public void CapRowsDropsTheOldestSentAndSkippedRows()
        {
            WatchItem I(string name, string state, int minutesAgo, string reason = null) => new WatchItem
            {
                File = new WatchedFile { Path = name, Reason = reason, InFolderUtc = Now.AddMinutes(-minutesAgo) }, State = state
            };
            // At most 2 rows are kept per group.
            var kept = AutoRules.CapRows(new[]
            {
                I("s1", "sent", 1), I("s2", "sent", 2), I("s3", "sent", 3), I("o1", "skip", 1, "old"), I("o2", "skip", 2, "old"),
                I("o3", "skip", 3, "old"), I("n1", "skip", 4, "notxml"), I("new", "new", 9), I("new2", "new", 8), I("new3", "new", 7)
            }, 2).Select(i => i.File.Path);
            // Traced: the two newest sent rows stay and s3 goes, and the two newest old skips stay
            // and o3 goes. The single notxml skip is its own group and stays, and all three new
            // rows stay. Kept rows are ordered newest in the folder first (1, 1, 2, 2, 4, 7, 8, 9
            // minutes), with ties in input order.
            Assert.Equal(new[] { "s1", "o1", "s2", "o2", "n1", "new3", "new2", "new" }, kept);
        }

        [Fact]
        public void OnlyAnAcceptedUnchangedFileInAWatchedFolderIsArchived()
        {
            // The watched list holds a trailing slash and a null, and the match must tolerate
            // both.
            var watched = new[] { "/w/bhyt/", null };
            var done = new HistoryEntry { Status = "completed", Sha256 = "abc" };
            // A completed entry lets the file be archived. The hash matches regardless of case,
            // and the folder matches without its trailing slash.
            Assert.True(AutoRules.ShouldDelete(done, "ABC", "/w/bhyt", watched));
            // A different hash means the file changed after sending, so it stays.
            Assert.False(AutoRules.ShouldDelete(done, "ABD", "/w/bhyt", watched));
            // A folder outside the watched list keeps its file.
            Assert.False(AutoRules.ShouldDelete(done, "ABC", "/w/other", watched));
            // Any rejected record keeps the file.
            Assert.False(AutoRules.ShouldDelete(new HistoryEntry { Status = "completed", Sha256 = "abc", Rejected = 1 }, "ABC", "/w/bhyt", watched));
            // A send still processing keeps the file.
            Assert.False(AutoRules.ShouldDelete(new HistoryEntry { Status = "processing", Sha256 = "abc" }, "ABC", "/w/bhyt", watched));
        }

        [Fact]
        public void MoveToArchiveTakesTheFirstFreeName()
        {
            var dir = Samples.NewDir();
            var archive = Samples.NewDir();
            // a.xml exists as a file and a (2).xml as a folder, and both names count as taken.
            File.WriteAllText(Path.Combine(archive, "a.xml"), "");
            Directory.CreateDirectory(Path.Combine(archive, "a (2).xml"));
            var file = Samples.Write(dir, "a.xml", "x");
            // The first free numbered name, a (3).xml, is returned and the source file is gone.
            Assert.Equal(Path.Combine(archive, "a (3).xml"), AutoRules.MoveToArchive(file, archive));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void StatsJoinLiveDaysWithArchivedTotals()
        {
            var now = new DateTime(2026, 6, 15, 5, 0, 0, DateTimeKind.Utc);
            // Each live entry carries three records, of which the given number were refused.
            HistoryEntry E(int daysAgo, string txn, bool auto, string status, int rejected = 0) => new HistoryEntry
            {
                SentAt = now.AddDays(-daysAgo), TxnType = txn, Auto = auto, ResCode = "PS_SYNC_SUCCESS", Status = status,
                HosoTotal = 3, Accepted = 3 - rejected, Rejected = rejected
            };
            // Archived day totals have equal counts of files, ok files and records, and no
            // accepted count.
            DayTotal T(int daysAgo, string txn, int files) => new DayTotal
            {
                Day = AutoRules.DayOf(now.AddDays(-daysAgo)), TxnType = txn, Files = files, Ok = files, Hoso = files
            };
            // Today holds a manual completed Bhyt and an automatic Gksk still pending. Yesterday
            // holds an automatic completed Bhyt with one refused record and a Bhyt with a failure
            // code.
            var entries = new[]
            {
                E(0, Kinds.Bhyt, false, "completed"), E(0, Kinds.Gksk, true, null), E(1, Kinds.Bhyt, true, "completed", 1),
                new HistoryEntry { SentAt = now.AddDays(-1), TxnType = Kinds.Bhyt, ResCode = "X" }
            };
            // A day that still has live entries is counted from them alone.
            var archived = new[] { T(1, Kinds.Bhyt, 50), T(10, Kinds.Bhyt, 4), T(40, Kinds.DichVu, 7), T(400, Kinds.Bhyt, 9) };

            var days = AutoRules.Stats(entries, archived, now, null, null);
            // Days run newest first. The archived days 40 and 400 back fall outside, and the
            // 50-file archive for yesterday is ignored.
            Assert.Equal(new[] { AutoRules.DayOf(now), AutoRules.DayOf(now.AddDays(-1)), AutoRules.DayOf(now.AddDays(-10)) }, days.Select(d => d.Day));
            Assert.Equal(new[] { false, false, true }, days.Select(d => d.Archived));
            var total = AutoRules.Total(days);
            // Traced: files are 4 live + 4 archived = 8, and ok is 1 live + 4 archived = 5. There
            // is one refused, one pending and one failed. Records are 9 live + 4 archived = 13.
            // Accepted is 3 + 3 + 2 = 8 from live entries alone, since the archived totals set
            // none.
            Assert.Equal(new[] { 8, 5, 1, 1, 1, 13, 8, 1 }, new[] { total.Files, total.Ok, total.Rejected, total.Pending, total.Failed, total.Hoso, total.Accepted, total.NotSaved });
            // Filtering to manual Bhyt keeps the two manual live Bhyt entries, and with the 4
            // archived files of day 10 that makes 6.
            Assert.Equal(6, AutoRules.Total(AutoRules.Stats(entries, archived, now, Kinds.Bhyt, false)).Files);

            var months = AutoRules.Months(entries, archived, now, null, null);
            // Months are keyed as year and month, newest first, and the total from 400 days back
            // falls outside.
            Assert.Equal(new[] { "2026-06", "2026-05" }, months.Select(m => m.Day));
            // The current month sums like the days, 4 live + 4 archived = 8. The previous month
            // holds only the 7 archived files of day 40.
            Assert.Equal(new[] { 8, 7 }, months.Select(m => m.Files));
            // Both months take an archived day; a month of live entries alone is not archived.
            Assert.All(months, m => Assert.True(m.Archived));
            Assert.False(AutoRules.Months(entries, new DayTotal[0], now, null, null).Single().Archived);
            // Filtering to automatic Gksk leaves only today's pending Gksk entry.
            Assert.Equal(1, AutoRules.Total(AutoRules.Months(entries, archived, now, Kinds.Gksk, true)).Files);
        }
    }
}
