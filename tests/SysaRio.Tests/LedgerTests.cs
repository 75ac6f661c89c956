using System;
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

            int removed = ledger.Prune(now, new[] { "present" });

            Assert.Equal(1, removed);
            Assert.False(ledger.Has("https://a", "u", "GONE"));
            Assert.True(ledger.Has("https://A", "U", "present"));
            Assert.True(ledger.Has("https://a", "u", "FRESH"));
            Assert.True(ledger.Has("https://a", "u", "EDGE"));
        }
    }
}
