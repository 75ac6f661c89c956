/*
 * Records which file contents have already been sent to a given server and account, and carries
 * the counters, archived day totals and scan results that AutoRules classifies and aggregates.
 * SentLedger is a set of server, account and hash triples that blocks resending identical content,
 * and it drops old rows only once their hash is no longer present. StatsArchive folds history
 * entries into per-day totals keyed by account, server, day, transaction type and auto flag, then
 * trims days before the twelve-month window given by AutoRules.FirstMonth. WatchedFile and
 * WatchItem carry one scan's results into AutoRules.Classify, and WatchCounts holds the per-group
 * totals computed from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SysaRio
{
    /// <summary>
    /// One ledger row: the three strings form the identity SentLedger compares, and SentAt is
    /// compared against a UTC cutoff in Prune.
    /// </summary>
    public class SentItem
    {
        public string BaseUrl { get; set; }
        public string Account { get; set; }
        public string Sha256 { get; set; }
        public DateTime SentAt { get; set; }
    }

    public class SentLedger
    {
        List<SentItem> items = new List<SentItem>();
        public List<SentItem> Items
        {
            get { return items; }
            // Assigning null yields an empty list, so Has, Add, Remove and Prune never see a null
            // list.
            set { items = value ?? new List<SentItem>(); }
        }

        /// <summary>
        /// All three fields compare ordinally ignoring case, and two nulls count as equal, so a row
        /// with a null hash matches a lookup with a null sha.
        /// </summary>
        static bool Same(SentItem i, string baseUrl, string account, string sha)
        {
            return string.Equals(i.BaseUrl, baseUrl, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.Account, account, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.Sha256, sha, StringComparison.OrdinalIgnoreCase);
        }
        public bool Has(string baseUrl, string account, string sha)
        {
            return Items.Any(i => Same(i, baseUrl, account, sha));
        }
        public void Add(string baseUrl, string account, string sha, DateTime sentAtUtc)
        {
            // Repeating Add for the same triple adds nothing and keeps the original SentAt.
            if (Has(baseUrl, account, sha))
                return;
            Items.Add(new SentItem
            {
                BaseUrl = baseUrl,
                Account = account,
                Sha256 = sha,
                SentAt = sentAtUtc
            });
        }
        public void Remove(string baseUrl, string account, string sha)
        {
            // Removes every matching row, which may be none.
            Items.RemoveAll(i => Same(i, baseUrl, account, sha));
        }
        /// <summary>
        /// Bỏ bản ghi quá 1 tháng KHÔNG còn hiện diện trong thư mục. Bản ghi đúng
        /// một tháng được giữ (cutoff strict `&lt;`). File vẫn còn trong thư mục được giữ vô hạn để
        /// chặn gửi lại.
        /// </summary>
        public int Prune(DateTime nowUtc, ICollection<string> presentShas)
        {
            // A null presentShas acts as an empty set, so every row older than the cutoff is
            // dropped; hash lookup ignores case.
            var present = new HashSet<string>(
                presentShas ?? new string[0],
                StringComparer.OrdinalIgnoreCase);
            // AddMonths clamps to the end of a shorter month, so the cutoff from the 31st falls on
            // the previous month's last day.
            DateTime cutoff = nowUtc.AddMonths(-1);
            // A null Sha256 is looked up as an empty string; the return value is the number of
            // rows removed.
            return Items.RemoveAll(i => i.SentAt < cutoff && !present.Contains(i.Sha256 ?? ""));
        }
    }

    /// <summary>
    /// Các chỉ số của một ngày (hoặc một tháng) để báo cáo.
    /// </summary>
    public class DayStats
    {
        /// <summary>
        /// Holds a yyyy-MM-dd day or a yyyy-MM month, as filled in by AutoRules.Stats and Months.
        /// </summary>
        public string Day;
        /// <summary>
        /// AutoRules.Count puts each entry into exactly one of Ok, Rejected, Pending or Failed, so
        /// those four always sum to Files.
        /// </summary>
        public int Files, Ok, Rejected, Pending, Failed;
        /// <summary>
        /// These add up per-entry record figures rather than counting files.
        /// </summary>
        public int Hoso, Accepted, NotSaved;
        /// <summary>
        /// Set on rows built from archived DayTotal records.
        /// </summary>
        public bool Archived;
    }

    /// <summary>
    /// Tổng ngày của một nguồn khi bản ghi gửi đã bị dọn khỏi sổ lịch sử.
    /// Trường CÙNG TÊN với DayStats.
    /// </summary>
    public class DayTotal
    {
        public string Account { get; set; }
        public string BaseUrl { get; set; }
        public string Day { get; set; }
        public string TxnType { get; set; }
        public bool Auto { get; set; }
        public int Files { get; set; }
        public int Ok { get; set; }
        public int Rejected { get; set; }
        public int Pending { get; set; }
        public int Failed { get; set; }
        public int Hoso { get; set; }
        public int Accepted { get; set; }
        public int NotSaved { get; set; }

        /// <summary>
        /// Identity used to replace totals; with account A, server U, day D, type T and auto true
        /// it yields A|U|D|T|True, and null parts become empty text.
        /// </summary>
        public string Key()
        {
            return Account + "|" + BaseUrl + "|" + Day + "|"
                + TxnType + "|" + Auto;
        }
    }

    /// <summary>
    /// Mọi ngày có bản ghi gửi bị dọn khỏi sổ lịch sử được gộp về đây; giữ từ đầu
    /// tháng mười một tháng trước tới nay.
    /// </summary>
    public class StatsArchive
    {
        /// <summary>
        /// Created on first read, so Days never returns null even after null is assigned.
        /// </summary>
        List<DayTotal> days;
        public List<DayTotal> Days
        {
            get { return days ?? (days = new List<DayTotal>()); }
            set { days = value; }
        }

        /// <summary>
        /// Lấy tổng ngày từ các bản ghi, thay tổng cũ của cùng khóa, rồi cắt phần cũ hơn 12 tháng.
        /// </summary>
        public bool Archive(IEnumerable<HistoryEntry> entries, DateTime nowUtc)
        {
            var fresh = new Dictionary<string, DayTotal>();
            foreach (HistoryEntry e in entries)
            {
                var total = new DayTotal
                {
                    Account = e.Account,
                    BaseUrl = e.BaseUrl,
                    Day = AutoRules.DayOf(e.SentAt),
                    TxnType = e.TxnType,
                    Auto = e.Auto
                };
                DayTotal acc;
                // The first entry seen for a key becomes that key's accumulator.
                if (!fresh.TryGetValue(total.Key(), out acc))
                    fresh[total.Key()] = acc = total;
                // Counting through a throwaway DayStats reuses AutoRules.Count, so archived totals
                // are classified exactly as live entries are.
                var c = new DayStats();
                AutoRules.Count(c, e);
                acc.Files += c.Files;
                acc.Ok += c.Ok;
                acc.Rejected += c.Rejected;
                acc.Pending += c.Pending;
                acc.Failed += c.Failed;
                acc.Hoso += c.Hoso;
                acc.Accepted += c.Accepted;
                acc.NotSaved += c.NotSaved;
            }
            // Stored totals with a key in this batch are replaced, not added to, so one call must
            // carry every entry for that key or the earlier figure is overwritten.
            Days.RemoveAll(x => fresh.ContainsKey(x.Key()));
            Days.AddRange(fresh.Values);
            string first = AutoRules.FirstMonth(nowUtc);
            // yyyy-MM-dd strings compare ordinally in date order; a null Day becomes empty, sorts
            // first and is removed.
            int pruned = Days.RemoveAll(x => string.CompareOrdinal(x.Day ?? "", first) < 0);
            // True when any total was added or replaced or any old day was removed.
            return fresh.Count > 0 || pruned > 0;
        }
    }

    /// <summary>Tổng số và phân theo nhóm trên «Thư mục tự động».</summary>
    public class WatchCounts
    {
        /// <summary>
        /// Sent, Waiting, Action and Skip partition Total; New and Retry are subsets of Waiting.
        /// </summary>
        public int Total, Sent, Waiting, Action, Skip, New, Retry, Eligible;
        /// <summary>
        /// Maps a skip reason code, or an empty string for none, to its count.
        /// </summary>
        public Dictionary<string, int> SkipBy;
    }

    public class WatchItem
    {
        public WatchedFile File;
        /// <summary>
        /// Newest history entry for the file's hash, or for an old file its last received entry;
        /// null when there is none.
        /// </summary>
        public HistoryEntry Latest;
        /// <summary>new | writing | sending | sent | retry | action | skip</summary>
        public string State;
    }

    public class WatchedFile
    {
        public string Path;
        public string TxnType;
        public string Sha256;
        /// <summary>
        /// Skip holds a state code that Classify compares with Writing, while Reason holds a skip
        /// reason code.
        /// </summary>
        public string Skip;
        public string Reason;
        public string Detail;
        public bool IsFolder;
        public int XmlCount;
        public long Size;
        public DateTime LastWriteUtc;
        /// <summary>
        /// CapRows orders rows by this value, newest first.
        /// </summary>
        public DateTime InFolderUtc;
        public int[] Cards;
    }
}
