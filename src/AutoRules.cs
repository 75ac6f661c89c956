/*
 * Turns scanned files, send history and the sent ledger into per-file states, then decides what to
 * send, when to retry, when to scan again and which accepted files to archive. Scan results go
 * through Classify, and Eligible or Queue then pick the New and due Retry items, oldest first with
 * one per hash. EntryFor supplies the history entry for a send, and AfterAttempt schedules the
 * next try on the RetryMinutes sequence when the failure is transient. NextDelay and NextScanDelay
 * derive the wait before the next scan from those schedules. Stats and Months merge live history
 * with archived day totals, preferring live data for any day still present, with every day written
 * as a UTC+7 yyyy-MM-dd string compared ordinally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SysaRio
{
    public static class AutoRules
    {
        /// <summary>Dãy thời gian chờ giữa các lần thử lại lỗi tạm thời, phút.</summary>
        public static readonly int[] RetryMinutes = new int[] { 1, 5, 15, 30, 60 };

        public static readonly TimeSpan FileGap = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Upper bound NextScanDelay applies after a batch sent something or while any file is
        /// still being written.
        /// </summary>
        public static readonly TimeSpan AfterBatchDelay = TimeSpan.FromMinutes(1);

        /// <summary>Ngày mặc định của ô «Từ ngày».</summary>
        public const string DefaultSinceDate = "2026-01-01";

        // Trạng thái theo «Thư mục tự động».
        public const string New = "new";
        /// <summary>
        /// Given when WatchedFile.Skip equals this value or the file has no hash yet.
        /// </summary>
        public const string Writing = "writing";
        public const string Sending = "sending";
        public const string Sent = "sent";
        public const string Retry = "retry";
        public const string Action = "action";
        public const string Skip = "skip";

        // Mã lý do bỏ qua.
        public const string ReasonOld = "old";
        /// <summary>
        /// Classify gives ReasonOld special handling; every other non-null reason code becomes
        /// Skip.
        /// </summary>
        public const string ReasonNotXml = "notxml";
        public const string ReasonSubfolder = "subfolder";
        public const string ReasonBadXml = "badxml";
        public const string ReasonTooLarge = "toolarge";
        public const string ReasonBadGksk = "badgksk";

        /// <summary>
        /// A copied file keeps its old write time but gets a new creation time, so the later of the
        /// two reflects when the file appeared.
        /// </summary>
        public static DateTime InFolder(DateTime lastWrite, DateTime creation)
        {
            return lastWrite > creation ? lastWrite : creation;
        }

        /// <summary>
        /// True only for ages from 0 up to but not including 60 seconds; a timestamp in the future
        /// gives a negative age and returns false.
        /// </summary>
        public static bool IsWriting(DateTime inFolderLocal, DateTime nowLocal)
        {
            TimeSpan age = nowLocal - inFolderLocal;
            return age >= TimeSpan.Zero && age < TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// Polling is always due when idle; while a send is running it is due only once a full
        /// minute has passed since the last poll.
        /// </summary>
        public static bool PollDue(bool sending, DateTime lastPollUtc, DateTime nowUtc)
        {
            return !sending || nowUtc - lastPollUtc >= TimeSpan.FromMinutes(1);
        }

        /// <summary>Kiểm tra giá trị trong ô Từ ngày là `YYYY-MM-DD` đúng lịch; nếu không, quay về mốc mặc định.</summary>
        public static DateTime SinceLocal(string sinceDate)
        {
            DateTime since;
            // With no styles, surrounding spaces or a null input fail the parse and fall back to
            // the default; the result has Unspecified kind.
            if (!DateTime.TryParseExact(sinceDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None, out since))
                since = DateTime.ParseExact(DefaultSinceDate, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture);
            return since;
        }

        /// <summary>Câu lý do tiếng Việt theo loại ngoại lệ.</summary>
        public static string FolderReason(Exception ex)
        {
            // These exception types derive from IOException, so they must be tested before the
            // general IOException branch or they would get its message.
            if (ex is DirectoryNotFoundException || ex is DriveNotFoundException || ex is FileNotFoundException)
                return "không tìm thấy thư mục (ổ đĩa đã rút hoặc thư mục bị xóa/đổi tên)";
            if (ex is UnauthorizedAccessException)
                return "không có quyền đọc thư mục";
            if (ex is IOException)
                return "không đọc được thư mục (ổ đĩa, mạng hoặc tệp đang bận)";
            return "lỗi đọc thư mục";
        }

        /// <summary>Lần thử tiếp theo của một file sau <paramref name="attempts"/> lần thử.</summary>
        public static DateTime NextAttemptUtc(DateTime lastAttemptUtc, int attempts)
        {
            // Attempts are clamped to 1 through the array length: 0 or 1 give 1 minute, 3 gives
            // 15, and 7 or more stay at 60.
            int i = Math.Min(Math.Max(attempts, 1), RetryMinutes.Length) - 1;
            return lastAttemptUtc.AddMinutes(RetryMinutes[i]);
        }

        /// <summary>Lỗi có thể tự hết được nếu thử lại.</summary>
        public static bool IsTransient(HistoryEntry e)
        {
            // HTTP 429 is Too Many Requests, a failure that waiting can clear.
            if (e.ResendKeepsMsgId() || e.HttpStatus == 429)
                return true;
            // Without a message id, only a response message starting with this fixed prefix counts
            // as transient.
            return e.MsgId == null && e.ResMsg != null
                && e.ResMsg.StartsWith("Không mở được file", StringComparison.Ordinal);
        }

        /// <summary>
        /// Order matters: a ledger hit wins even over a failed entry, no entry means New, and Retry
        /// is returned only when an entry exists and is transient.
        /// </summary>
        public static string StateOf(HistoryEntry latest, bool inLedger)
        {
            if (inLedger)
                return Sent;
            if (latest == null)
                return New;
            if (latest.IsReceived() && latest.Status != "failed")
                return Sent;
            if (!IsTransient(latest))
                return Action;
            return Retry;
        }

        public static bool ShouldDelete(HistoryEntry e, string currentSha, string fileDir, IList<string> watchedFolders)
        {
            // Only a completed entry with zero rejected records can lead to archiving.
            if (e == null || e.Status != "completed" || e.Rejected != 0)
                return false;
            // The file's current hash must equal the sent hash, so a file changed after sending is
            // never moved.
            if (string.IsNullOrEmpty(currentSha) || !string.Equals(currentSha, e.Sha256, StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.IsNullOrEmpty(fileDir) || watchedFolders == null)
                return false;
            // Both sides go through Norm, so relative paths and trailing separators do not prevent
            // a match.
            string dir = Norm(fileDir);
            return watchedFolders.Any(f => !string.IsNullOrEmpty(f) && string.Equals(Norm(f), dir, StringComparison.OrdinalIgnoreCase));
        }

        public static string MoveToArchive(string path, string archiveDir)
        {
            // Picks the first free name: a.xml, then a (2).xml, a (3).xml and so on, checking
            // against both files and folders.
            string baseName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            string dest = Path.Combine(archiveDir, Path.GetFileName(path));
            int i = 2;
            while (File.Exists(dest) || Directory.Exists(dest))
            {
                dest = Path.Combine(archiveDir, baseName + " (" + i + ")" + extension);
                i++;
            }
            File.Move(path, dest);
            return dest;
        }

        public static List<WatchItem> Classify(
            IEnumerable<WatchedFile> files,IEnumerable<HistoryEntry> entries,SentLedger ledger,string baseUrl,string account,ICollection<string> sendingPaths)
        {
            // Newest entry per hash by SentAt; on equal times the first one seen is kept, and
            // entries without a hash are ignored.
            var latest = new Dictionary<string, HistoryEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (HistoryEntry e in entries)
            {
                if (e.Sha256 == null)
                    continue;
                HistoryEntry oldEntry;
                if (!latest.TryGetValue(e.Sha256, out oldEntry) || e.SentAt > oldEntry.SentAt)
                    latest[e.Sha256] = e;
            }

            // Only ledger rows for the current server and account count, so the same content sent
            // elsewhere is still New here.
            var sent = new HashSet<string>(
                ledger.Items.Where(i => string.Equals(i.BaseUrl, baseUrl, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(i.Account, account, StringComparison.OrdinalIgnoreCase)
                    && i.Sha256 != null).Select(i => i.Sha256), StringComparer.OrdinalIgnoreCase);

            var result = new List<WatchItem>();
            Dictionary<string, HistoryEntry> received = null;
            foreach (WatchedFile f in files)
            {
                var item = new WatchItem { File = f };
                if (f.Sha256 != null)
                    latest.TryGetValue(f.Sha256, out item.Latest);

                if (sendingPaths != null && sendingPaths.Contains(f.Path))
                {
                    item.State = Sending;
                }
                else if (f.Reason == ReasonOld)
                {
                    // The per-path map is built at most once, and only when an old file appears.
                    if (received == null)
                        received = ReceivedByPath(entries);
                    HistoryEntry past;
                    // An old file counts as Sent only if a received, non-failed entry for the same
                    // path was sent at or after the file's last write, meaning it has not changed
                    // since.
                    if (received.TryGetValue(f.Path, out past) && past.SentAt >= f.LastWriteUtc)
                    {
                        item.State = Sent;
                        item.Latest = past;
                    }
                    else
                        item.State = Skip;
                }
                else if (f.Reason != null)
                    item.State = Skip;
                else if (f.Skip == Writing || f.Sha256 == null)
                    item.State = Writing;
                else
                {
                    bool inLedger = sent.Contains(f.Sha256);
                    item.State = StateOf(item.Latest, inLedger);
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>Lượt đã nhận gần nhất cho từng đường dẫn file.</summary>
        static Dictionary<string, HistoryEntry> ReceivedByPath(
            IEnumerable<HistoryEntry> entries)
        {
            var byPath = new Dictionary<string, HistoryEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (HistoryEntry e in entries)
            {
                // Entries without a path, entries not received and failed entries are excluded;
                // paths compare ignoring case.
                if (e.FilePath == null || !e.IsReceived() || e.Status == "failed")
                    continue;
                HistoryEntry oldEntry;
                if (!byPath.TryGetValue(e.FilePath, out oldEntry) || e.SentAt > oldEntry.SentAt)
                    byPath[e.FilePath] = e;
            }
            return byPath;
        }

        /// <summary>Nhóm hiển thị trên «Thư mục tự động»; các trạng thái còn lại gộp vào «waiting».</summary>
        public static string GroupOf(string state)
        {
            if (state == Sent) return Sent;
            if (state == Action) return Action;
            if (state == Skip) return Skip;
            // New, Writing, Sending, Retry and any unknown state all fall into waiting.
            return "waiting";
        }

        /// <summary>Tổng mỗi nhóm; nhóm bỏ qua còn đếm theo lý do.</summary>
        public static WatchCounts CountWatch(IEnumerable<WatchItem> items)
        {
            var c = new WatchCounts { SkipBy = new Dictionary<string, int>() };
            foreach (WatchItem item in items)
            {
                c.Total++;
                if (GroupOf(item.State) == Sent)
                    c.Sent++;
                else if (GroupOf(item.State) == Action)
                    c.Action++;
                else if (GroupOf(item.State) == Skip)
                {
                    c.Skip++;
                    // A skip row with no reason is counted under an empty key.
                    string key = item.File.Reason ?? "";
                    int oldVal;
                    c.SkipBy[key] = c.SkipBy.TryGetValue(key, out oldVal) ? oldVal + 1 : 1;
                }
                else
                    c.Waiting++;

                // New and Retry are counted on top of their Waiting total.
                if (item.State == New) c.New++;
                if (item.State == Retry) c.Retry++;
            }
            // Uses the overload without sending paths; Sending items are already excluded by the
            // state filter.
            c.Eligible = Eligible(items).Count;
            return c;
        }

        /// <summary>Những mục «new» và «retry», mỗi sha256 một lần.</summary>
        public static List<WatchItem> Eligible(IEnumerable<WatchItem> items)
        {
            return Eligible(items, null);
        }

        public static List<WatchItem> Eligible(
            IEnumerable<WatchItem> items,
            ICollection<string> sendingPaths)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorting by write time before de-duplication keeps the oldest file among copies with
            // the same hash; Classify never gives New or Retry to a file without a hash.
            return items.Where(i => i.State == New || i.State == Retry)
                .Where(i => sendingPaths == null || !sendingPaths.Contains(i.File.Path))
                .OrderBy(i => i.File.LastWriteUtc)
                .Where(i => seen.Add(i.File.Sha256))
                .ToList();
        }

        public static TimeSpan NextScanDelay(IEnumerable<WatchItem> items, DateTime nowUtc,TimeSpan interval, bool sentAny)
        {
            List<WatchItem> itemList = items.ToList();
            TimeSpan next = NextDelay(itemList, nowUtc, interval);
            // Writing files are capped at one minute so they are re-examined soon after their
            // 60-second window ends.
            if (sentAny || itemList.Any(i => i.State == Writing))
            {
                // Example: a 10-minute interval with a file being written becomes 1 minute; a
                // 30-second retry wait stays 30 seconds.
                if (next > AfterBatchDelay)
                    next = AfterBatchDelay;
            }
            return next;
        }

        public static List<WatchItem> CapRows(IEnumerable<WatchItem> items, int perReason)
        {
            var used = new Dictionary<string, int>();
            var kept = new List<WatchItem>();
            // Newest first, so the per-key limit drops the oldest Skip and Sent rows; every other
            // state is always kept.
            foreach (WatchItem it in items.OrderByDescending(x => x.File.InFolderUtc))
            {
                if (it.State == Skip || it.State == Sent)
                {
                    // All Sent rows share one limit, while Skip rows get a separate limit per
                    // reason; with perReason 2 and three Sent rows, the oldest is dropped.
                    string key = it.State == Sent ? Sent : (it.File.Reason ?? "");
                    int existing;
                    used.TryGetValue(key, out existing);
                    if (existing >= perReason)
                        continue;
                    used[key] = existing + 1;
                }
                kept.Add(it);
            }
            return kept;
        }

        public static string ScanKey(WatchedFile f)
        {
            // A folder key changes only when its XML count changes; a file key changes with its
            // size or last write time.
            if (f.IsFolder)
                return f.Path + "|folder|" + f.XmlCount;
            return f.Path + "|" + f.Size + "|" + f.LastWriteUtc.Ticks;
        }

        public static List<WatchItem> Queue(IEnumerable<WatchItem> items, DateTime nowUtc)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Unlike Eligible, Retry items wait until NextAttemptUtc is reached, unless none is
            // set; Retry from Classify always has a Latest entry.
            return items.Where(i => i.State == New || (i.State == Retry && (!i.Latest.NextAttemptUtc.HasValue || i.Latest.NextAttemptUtc.Value <= nowUtc)))
                .OrderBy(i => i.File.LastWriteUtc)
                .Where(i => seen.Add(i.File.Sha256))
                .ToList();
        }

        public static HistoryEntry EntryFor(WatchItem item)
        {
            if (item.State == Retry && item.Latest != null)
            {
                // The retry reuses and changes the stored entry, pointing it at the file's current
                // path, which can differ when the same content turned up under another name.
                item.Latest.FilePath = item.File.Path;
                return item.Latest;
            }
            // A first send gets a fresh entry marked as automatic.
            return new HistoryEntry { FilePath = item.File.Path, TxnType = item.File.TxnType,Sha256 = item.File.Sha256, Auto = true };
        }

        /// <summary>Đánh dấu một lần thử sau lần gửi khi lỗi có thể tự hết.</summary>
        public static bool AfterAttempt(HistoryEntry e, int prevAttempts, DateTime nowUtc)
        {
            // A non-transient result leaves the attempt count and next time unchanged and returns
            // false.
            if (!IsTransient(e))
                return false;
            e.AutoAttempts = prevAttempts + 1;
            // Example: prevAttempts 2 gives 3 attempts and a next try 15 minutes after nowUtc.
            e.NextAttemptUtc = NextAttemptUtc(nowUtc, e.AutoAttempts);
            return true;
        }

        /// <summary>Thời gian chờ tới lần soát kế tiếp: không ngắn hơn 5 giây.</summary>
        public static TimeSpan NextDelay(IEnumerable<WatchItem> items, DateTime nowUtc, TimeSpan interval)
        {
            TimeSpan delay = interval;
            foreach (WatchItem item in items)
            {
                if (item.State != Retry || item.Latest == null || !item.Latest.NextAttemptUtc.HasValue)
                    continue;
                // An overdue retry gives a negative wait, which the 5-second floor then lifts.
                TimeSpan d = item.Latest.NextAttemptUtc.Value - nowUtc;
                // Example: a 5-minute interval and a retry due in 90 seconds give 90 seconds; a
                // retry 10 seconds overdue gives 5 seconds.
                if (d < delay)
                    delay = d;
            }
            if (delay < TimeSpan.FromSeconds(5))
                return TimeSpan.FromSeconds(5);
            return delay;
        }

        public static DayStats Total(IEnumerable<DayStats> days)
        {
            // Day and Archived keep their defaults; only the counters are summed.
            var t = new DayStats();
            foreach (DayStats d in days)
            {
                t.Files += d.Files;
                t.Ok += d.Ok;
                t.Rejected += d.Rejected;
                t.Pending += d.Pending;
                t.Failed += d.Failed;
                t.Hoso += d.Hoso;
                t.Accepted += d.Accepted;
                t.NotSaved += d.NotSaved;
            }
            return t;
        }

        static string Norm(string p)
        {
            // Resolves relative paths against the current directory and drops trailing slashes, so
            // C:\a\ and C:\a compare equal.
            return Path.GetFullPath(p).TrimEnd('\\', '/');
        }

        public static bool IsXml(string path)
        {
            // Extension match ignores case, so .XML is accepted.
            return string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Ngày theo giờ Việt Nam (UTC+7).</summary>
        public static string DayOf(DateTime sentAtUtc)
        {
            // Example: 18:30 UTC already falls on the next calendar day here.
            return sentAtUtc.AddHours(7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Ngày đầu của khoảng 12 tháng: đầu tháng, mười một tháng trước tháng hiện tại (giờ Việt Nam).</summary>
        public static string FirstMonth(DateTime nowUtc)
        {
            DateTime local = nowUtc.AddHours(7);
            // Starting from the first of the current month and stepping back 11 months covers 12
            // calendar months including the current one.
            return new DateTime(local.Year, local.Month, 1).AddMonths(-11).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static void Count(DayStats d, HistoryEntry e)
        {
            d.Files++;
            // First match wins: not received or failed, then any rejected record, then completed,
            // else still pending.
            if (!e.IsReceived() || e.Status == "failed")
                d.Failed++;
            else if (e.Rejected > 0)
                d.Rejected++;
            else if (e.Status == "completed")
                d.Ok++;
            else
                d.Pending++;

            d.Hoso += e.HosoTotal;
            d.Accepted += e.Accepted;
            // Rejected is both a file-level flag above and a record count added here, together
            // with skipped and superseded records.
            d.NotSaved += e.Rejected + e.Skipped + e.Superseded;
        }

        static void Add(DayStats d, DayTotal t)
        {
            d.Files += t.Files;
            d.Ok += t.Ok;
            d.Rejected += t.Rejected;
            d.Pending += t.Pending;
            d.Failed += t.Failed;
            d.Hoso += t.Hoso;
            d.Accepted += t.Accepted;
            d.NotSaved += t.NotSaved;
        }

        static bool Match(string entryTxn, bool entryAuto, string txnType, bool? auto)
        {
            // A null or empty txnType matches every type, and a null auto matches both automatic
            // and manual entries.
            return (string.IsNullOrEmpty(txnType) || entryTxn == txnType) && (!auto.HasValue || entryAuto == auto.Value);
        }

        public static List<DayStats> Stats(IEnumerable<HistoryEntry> entries, DateTime nowUtc, string txnType, bool? auto)
        {
            return Stats(entries, new DayTotal[0], nowUtc, txnType, auto);
        }

        public static List<DayStats> Stats(
            IEnumerable<HistoryEntry> entries, IEnumerable<DayTotal> archived,DateTime nowUtc, string txnType, bool? auto)
        {
            // Live entries are filtered by exact instant, 30 days before now, while archived rows
            // are filtered by day string from that instant's day.
            DateTime from = nowUtc.AddDays(-30);
            var byDay = new Dictionary<string, DayStats>();
            // Ngày còn bản ghi trong sổ thì không lấy tổng lưu trữ.
            var liveDays = new HashSet<string>();

            foreach (HistoryEntry e in entries)
            {
                string day = DayOf(e.SentAt);
                // A day is recorded before the filters run, so any live entry on a day hides that
                // day's archived totals, even one excluded by the type or auto filter.
                liveDays.Add(day);
                if (e.SentAt < from || !Match(e.TxnType, e.Auto, txnType, auto))
                    continue;
                DayStats d;
                if (!byDay.TryGetValue(day, out d))
                    byDay[day] = d = new DayStats { Day = day };
                Count(d, e);
            }

            string firstDay = DayOf(from);
            foreach (DayTotal rec in archived)
            {
                // A null Day is skipped; ordinal comparison of yyyy-MM-dd strings works as a date
                // comparison.
                if (rec.Day == null || string.CompareOrdinal(rec.Day, firstDay) < 0)
                    continue;
                if (liveDays.Contains(rec.Day) || !Match(rec.TxnType, rec.Auto, txnType, auto))
                    continue;
                DayStats d;
                if (!byDay.TryGetValue(rec.Day, out d))
                    byDay[rec.Day] = d = new DayStats { Day = rec.Day, Archived = true };
                Add(d, rec);
            }

            // Newest day first.
            return byDay.Values.OrderByDescending(d => d.Day, StringComparer.Ordinal).ToList();
        }

        public static List<DayStats> Months(
            IEnumerable<HistoryEntry> entries, IEnumerable<DayTotal> archived, DateTime nowUtc, string txnType, bool? auto)
        {
            // Months take their window from FirstMonth, unlike Stats, which uses a rolling 30
            // days.
            string firstDay = FirstMonth(nowUtc);
            var months = new Dictionary<string, DayStats>();
            var liveDays = new HashSet<string>();

            Func<string, DayStats> bucket = day =>
            {
                // The first seven characters, yyyy-MM, name the month bucket.
                string month = day.Substring(0, 7);
                DayStats m;
                if (!months.TryGetValue(month, out m))
                    months[month] = m = new DayStats { Day = month };
                return m;
            };

            foreach (HistoryEntry e in entries)
            {
                string day = DayOf(e.SentAt);
                liveDays.Add(day);
                if (string.CompareOrdinal(day, firstDay) < 0 || !Match(e.TxnType, e.Auto, txnType, auto))
                    continue;
                Count(bucket(day), e);
            }
            foreach (DayTotal rec in archived)
            {
                // Shorter day strings are skipped so Substring in bucket cannot fail.
                if (rec.Day == null || rec.Day.Length < 7 || string.CompareOrdinal(rec.Day, firstDay) < 0)
                    continue;
                // As in Stats, a day that still has live entries is taken only from the live
                // entries.
                if (liveDays.Contains(rec.Day) || !Match(rec.TxnType, rec.Auto, txnType, auto))
                    continue;
                DayStats m = bucket(rec.Day);
                m.Archived = true;
                Add(m, rec);
            }
            // Newest month first.
            return months.Values.OrderByDescending(m => m.Day, StringComparer.Ordinal).ToList();
        }
    }
}
