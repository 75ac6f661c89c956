/*
 * Tests two stores that the program keeps between runs. SentLedger records rows keyed by URL,
 * account and hash, each with the time it was sent. The first test shows how Prune picks which
 * rows to drop and which keys count as the same row. StatsArchive folds history entries into
 * per-day totals, split by whether the send was automatic. The second test shows how those totals
 * are counted, how a later archive of the same day replaces them, and how old days age out.
 */
using System;
using System.Linq;
using Xunit;

namespace SysaRio.Tests
{
    public class LedgerTests
    {
        [Fact]
        public void PruneDropsOnlyOldRowsWhoseHashIsGone()
        {
            var now = new DateTime(2026, 3, 31, 12, 0, 0, DateTimeKind.Utc);
            var ledger = new SentLedger();
            ledger.Add("https://a", "u", "PRESENT", now.AddMonths(-3));
            ledger.Add("https://a", "u", "GONE", now.AddMonths(-3));
            ledger.Add("https://a", "u", "FRESH", now.AddDays(-1));
            // The cutoff from the 31st falls on the last day of the previous month; a row exactly
            // at the cutoff stays.
            ledger.Add("https://a", "u", "EDGE", new DateTime(2026, 2, 28, 12, 0, 0, DateTimeKind.Utc));

            // The array lists the hashes that are still present. Only GONE is old and missing from
            // it, so exactly one row goes. The array gives "present" in lower case, yet PRESENT
            // survives, so hashes are compared without regard to case.
            int removed = ledger.Prune(now, new[] { "present" });

            Assert.Equal(1, removed);
            Assert.False(ledger.Has("https://a", "u", "GONE"));
            // URL and account are matched ignoring case as well.
            Assert.True(ledger.Has("https://A", "U", "present"));
            Assert.True(ledger.Has("https://a", "u", "FRESH"));
            Assert.True(ledger.Has("https://a", "u", "EDGE"));

            // A triple is kept once with its first time, and removed whole.
            ledger.Add("https://a", "u", "fresh", now);
            // Adding "fresh" did not create a second row or move the time forward, because "fresh"
            // and "FRESH" are the same key.
            Assert.Equal(now.AddDays(-1), ledger.Items.Single(i => i.Sha256 == "FRESH").SentAt);
            ledger.Remove("https://A", "u", "fresh");
            Assert.False(ledger.Has("https://a", "u", "FRESH"));
            Assert.True(ledger.Has("https://a", "u", "PRESENT"));
            // The account is part of the key, so the same URL and hash under another account is
            // not found.
            Assert.False(ledger.Has("https://a", "v", "PRESENT"));
        }

        [Fact]
        public void ArchiveReplacesTotalsAndKeepsTwelveMonths()
        {
            var now = new DateTime(2026, 6, 15, 5, 0, 0, DateTimeKind.Utc);
            HistoryEntry E(DateTime at, bool auto, string status, int rejected = 0) => new HistoryEntry
            {
                Account = "u", BaseUrl = "https://a", TxnType = Kinds.Bhyt, Auto = auto, SentAt = at, ResCode = "PS_SYNC_SUCCESS",
                Status = status, HosoTotal = 4, Accepted = 4 - rejected, Rejected = rejected, Skipped = 1
            };
            var day = new DateTime(2026, 5, 2, 3, 0, 0, DateTimeKind.Utc);
            var archive = new StatsArchive();
            // Both manual entries count as files. The one with 2 rejected counts as Rejected and
            // the other as Ok. Hoso is 4+4=8 and Accepted is 4+2=6. The expected NotSaved of 4
            // equals the 2 rejected plus one skipped in each entry. The automatic entry with a
            // null status is counted as Pending.
            Assert.True(archive.Archive(new[] { E(day, false, "completed"), E(day.AddHours(1), false, "completed", 2), E(day, true, null) }, now));
            var manual = archive.Days.Single(d => !d.Auto);
            Assert.Equal(new[] { 2, 1, 1, 8, 6, 4 }, new[] { manual.Files, manual.Ok, manual.Rejected, manual.Hoso, manual.Accepted, manual.NotSaved });
            Assert.Equal(1, archive.Days.Single(d => d.Auto).Pending);
            // The same key again replaces its total; days before the twelve-month window go.
            archive.Days.Add(new DayTotal { Day = "2025-06-30", Files = 9 });
            // Archiving the manual day again leaves one failed file in place of the earlier
            // totals. The automatic day is not in this call, yet it stays. The 2025-06-30 row goes
            // even though it is less than 365 days before now.
            Assert.True(archive.Archive(new[] { E(day, false, "failed") }, now));
            Assert.Equal(new[] { 1, 1 }, new[] { archive.Days.Single(d => !d.Auto).Files, archive.Days.Single(d => !d.Auto).Failed });
            Assert.Equal(2, archive.Days.Count);
            // An empty batch changes nothing and returns false.
            Assert.False(archive.Archive(new HistoryEntry[0], now));
        }
    }
}
