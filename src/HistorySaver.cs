/*
 * Holds the history entries in memory and persists them through SecureStore files: one day file
 * per date, a sending file for entries still in flight, and a stats archive that absorbs entries
 * older than a month. Load rebuilds the list by merging day files, an older single file and the
 * sending file, and records in saved what each day file held. SaveAsync starts a background loop
 * that waits out MinGap, copies state under sync and rewrites only days whose content differs from
 * saved. Flush waits for that work and then runs one last synchronous save before exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SysaRio
{
    // Ba tệp: history chia mỗi ngày một tệp, sending riêng, stats ghi một lần.
    // Chỉ tệp thay đổi mới ghi lại. Stats chỉ đụng khi có xoá, nên lưu tức thời không
    // tốn gì đáng kể. Mỗi tệp tự vá bằng bản sao.
    public class HistorySaver
    {
        private readonly string dir;
        /// <summary>
        /// Single-file store; if its file exists at Load, its entries are moved into day files and
        /// the file is deleted after an error-free save.
        /// </summary>
        private readonly SecureStore<HistoryData> legacy;
        private readonly SecureStore<HistoryData> sendingStore;
        private readonly SecureStore<StatsArchive> statsStore;

        /// <summary>
        /// Guards sending, the saving and dirty flags, archive and the copy of history entries.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Copies of entries being sent; an entry leaves only after a day save that covered it
        /// succeeds.
        /// </summary>
        private readonly List<HistoryEntry> sending = new List<HistoryEntry>();
        /// <summary>
        /// Per day, what that day file last held, keyed by id; a new snapshot is compared against
        /// it so unchanged days are not rewritten.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, HistoryEntry>> saved
            = new Dictionary<string, Dictionary<string, HistoryEntry>>();
        private HistoryData history = new HistoryData();
        private StatsArchive archive = new StatsArchive();

        /// <summary>
        /// Tail of the chain of sending-file writes; every new write continues from it, so writes
        /// land in call order.
        /// </summary>
        private Task<string> sendingSave = Task.FromResult<string>(null);
        /// <summary>
        /// Day-save task of the latest loop pass; Flush waits on it.
        /// </summary>
        private Task<string> current = Task.FromResult<string>(null);
        private Task loop = Task.FromResult(0);
        private DateTime lastStartUtc = DateTime.MinValue;
        /// <summary>
        /// saving is true while RunAsync runs; again asks it for one more pass; dirty marks changes
        /// that Flush must still write.
        /// </summary>
        private bool saving;
        private bool again;
        private bool dirty;
        /// <summary>
        /// Forces every day to be written until the older single file can be deleted.
        /// </summary>
        private bool migrating;
        /// <summary>
        /// The archive holds changes not yet confirmed on disk; while set, expired day files are
        /// kept so their counts are not lost.
        /// </summary>
        private bool statsDirty;
        private int saves;

        // Số lần lưu thật xuống đĩa, không tính lần bị gộp.
        public int FullSaves { get { return saves; } }

        // Số tệp ngày đã ghi lại ở lần lưu gần nhất — lưu mỗi ngày một tệp thì vài
        // trăm bản ghi này nằm ở mấy tệp.
        public int DaysWritten { get; private set; }

        /// <summary>
        /// Minimum time between the starts of two background saves; the first save never waits
        /// because lastStartUtc starts at MinValue.
        /// </summary>
        public TimeSpan MinGap = TimeSpan.FromSeconds(30);
        public string RecoveredFrom { get; private set; }
        /// <summary>
        /// Receives error messages from background saves; the empty default lets it be invoked
        /// without a null check.
        /// </summary>
        public Action<string> Failed = delegate { };

        public HistorySaver(string dir, SecureStore<HistoryData> legacy,
            SecureStore<HistoryData> sendingStore, SecureStore<StatsArchive> statsStore)
        {
            this.dir = dir;
            this.legacy = legacy;
            this.sendingStore = sendingStore;
            this.statsStore = statsStore;
        }

        /// <summary>
        /// Results are compared ordinally with Cutoff and used as file names that Load accepts only
        /// if they parse as yyyy-MM-dd.
        /// </summary>
        public static string DayOf(DateTime sentAtUtc)
        {
            return AutoRules.DayOf(sentAtUtc);
        }

        public List<DayTotal> Archived(string account, string baseUrl)
        {
            lock (sync)
            {
                return archive.Days
                    .Where(x => x.Account == account && x.BaseUrl == baseUrl).ToList();
            }
        }

        /// <summary>
        /// Day one calendar month before now; AddMonths clamps to the last valid day of the shorter
        /// month. Entries on earlier days expire.
        /// </summary>
        private static string Cutoff(DateTime nowUtc)
        {
            return DayOf(nowUtc.AddMonths(-1));
        }

        // Đọc tệp và trộn vào lịch sử đang dở. Trộn bằng id: trùng thì giữ mốc mới
        // hơn, còn lại ghép tay.
        public HistoryData Load()
        {
            history = new HistoryData();
            // The archive loads first so PruneDays at the end can fold expired entries into it.
            archive = statsStore.Load();
            if (Directory.Exists(dir))
            foreach (string path in Directory.GetFiles(dir, "*.dat"))
            {
                string day = Path.GetFileNameWithoutExtension(path);
                // Any other .dat file in the folder is skipped, as are names that do not parse as
                // a date.
                if (!DateTime.TryParseExact(day, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    continue;
                SecureStore<HistoryData> store = new SecureStore<HistoryData>(path);
                HistoryData loaded = store.Load();
                // Only the first store that reports a recovery is remembered.
                if (store.RecoveredFrom != null && RecoveredFrom == null)
                    RecoveredFrom = store.RecoveredFrom;
                // The baseline holds copies, so later edits to the in-memory entries still show up
                // as differences in Same; entries without an id are left out.
                var snapshot = new Dictionary<string, HistoryEntry>();
                foreach (HistoryEntry line in loaded.Entries)
                    if (line.Id != null) snapshot[line.Id] = line.Copy();
                saved[day] = snapshot;
                Merge(history, loaded);
            }

            HistoryData legacyData = legacy.Load();
            if (legacy.RecoveredFrom != null && RecoveredFrom == null)
                RecoveredFrom = legacy.RecoveredFrom;
            // Entries from the older file are merged only if it exists; migrating then makes the
            // next save write every day.
            if (File.Exists(LegacyPath()))
            {
                Merge(history, legacyData);
                migrating = true;
                dirty = true;
            }
            HistoryData inFlight = sendingStore.Load();
            // Entries in the sending file go into history and also back into sending, so they stay
            // there until a save covers them.
            Merge(history, inFlight);
            lock (sync) sending.AddRange(inFlight.Entries);

            // Entries without an id get a new one, and dirty ensures they are written under that
            // stable id.
            foreach (HistoryEntry e in history.Entries.Where(x => x.Id == null))
            {
                e.Id = Guid.NewGuid().ToString("N");
                dirty = true;
            }
            if (PruneDays(DateTime.UtcNow)) dirty = true;
            return history;
        }

        // Số ngày hằng ngày giữ lại; quá xưa gộp vào thống kê rồi bỏ hẳn tệp.
        private bool PruneDays(DateTime nowUtc)
        {
            string cutoff = Cutoff(nowUtc);
            var expired = history.Entries
                .Where(e => string.CompareOrdinal(DayOf(e.SentAt), cutoff) < 0).ToList();
            // Archive decides whether the stats changed; statsDirty is set only then, even when
            // nothing expired.
            lock (sync) if (archive.Archive(expired, nowUtc)) statsDirty = true;
            if (expired.Count == 0) return false;
            var gone = new HashSet<HistoryEntry>(expired);
            history.Entries.RemoveAll(gone.Contains);
            return true;
        }

        // Tệp cũ history.dat: còn sót là lần chạy trước chết trước khi kịp tách, phải
        // trộn vào rồi mới bỏ, nếu không là mất.
        private string LegacyPath()
        {
            return legacy.FilePath;
        }

        // incoming không bị sửa. SentAt nhỏ hơn hoặc bằng bản trong history thì bỏ vì bản
        // cũ; còn lại bản mới thắng. Trả về số bản ghi trộn được.
        public static int Merge(HistoryData history, HistoryData incoming)
        {
            // byId maps id to index in history. Example: history has A sent at 10:00; A in incoming at
            // 10:05 replaces it and counts 1, while A at 10:00 is skipped. Entries without an id
            // are always appended.
            var byId = new Dictionary<string, int>();
            for (int i = 0; i < history.Entries.Count; i++)
                if (history.Entries[i].Id != null) byId[history.Entries[i].Id] = i;
            int merged = 0;
            foreach (HistoryEntry e in incoming.Entries)
            {
                int at = -1;
                bool seen = e.Id != null && byId.TryGetValue(e.Id, out at);
                if (seen && e.SentAt <= history.Entries[at].SentAt) continue;
                if (seen) history.Entries[at] = e;
                else { history.Entries.Add(e); if (e.Id != null) byId[e.Id] = history.Entries.Count - 1; }
                merged++;
            }
            return merged;
        }

        // Ghi tệp dang gửi, nối tiếp nhau để hai lần ghi sau trước không đè lần trước.
        public Task<string> SendingAsync(HistoryEntry e)
        {
            lock (sync)
            {
                // At most one copy per id is kept; the newest call wins.
                sending.RemoveAll(x => x.Id == e.Id);
                sending.Add(e.Copy());
            }
            return WriteSending();
        }

        private Task<string> WriteSending()
        {
            lock (sync)
            {
                // The list is copied under the lock at call time, so each queued write saves the
                // state of its own call; ContinueWith runs even if the previous write faulted.
                var snapshot = new HistoryData { Entries = sending.ToList() };
                return sendingSave = sendingSave.ContinueWith(
                    delegate { return sendingStore.TrySave(snapshot); },
                    TaskScheduler.Default);
            }
        }

        // Cả hai đều thêm được khi đang ghi dở. Việc ghi chạy trên pool, luôn trả Task.
        public Task SaveAsync()
        {
            lock (sync)
            {
                dirty = true;
                // A save already running will pass again and take in these changes, so the caller
                // gets the same loop task.
                if (saving) { again = true; return loop; }
                saving = true;
            }
            return loop = RunAsync();
        }

        // Giãn các lần ghi cách nhau ít nhất MinGap. Mỗi lần ghi lấy ảnh chụp mới nhất
        // rồi ghi ra đĩa.
        private async Task RunAsync()
        {
            try
            {
                for (;;)
                {
                    // Example: last start 10 s ago with MinGap 30 s gives a 20 s wait.
                    TimeSpan wait = lastStartUtc + MinGap - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait);
                    var snapshot = Snapshot();
                    List<HistoryEntry> covered;
                    StatsArchive stats;
                    // Only entries in sending at this moment are trimmed after success; later ones
                    // wait for the next save.
                    lock (sync) { covered = sending.ToList(); stats = StatsSnapshot(); }
                    lastStartUtc = DateTime.UtcNow;
                    current = Task.Run(delegate
                    {
                        string error = SaveDays(snapshot, stats, DateTime.UtcNow);
                        if (error == null) Trim(covered);
                        return error;
                    });
                    string failure = await current;
                    // dirty is restored so Flush writes again.
                    if (failure != null)
                    {
                        lock (sync) dirty = true;
                        Failed(failure);
                    }
                    if (!Again()) return;
                }
            }
            catch (Exception ex)
            {
                // saving is cleared so the next SaveAsync starts a new loop.
                lock (sync) { saving = false; dirty = true; }
                Failed(ex.Message);
            }
        }

        private bool Again()
        {
            lock (sync)
            {
                // Checking again and clearing saving under one lock means a SaveAsync arriving now
                // either sets again before the check or starts a new loop after it.
                if (again) { again = false; return true; }
                saving = false;
                return false;
            }
        }

        private List<HistoryEntry> Snapshot()
        {
            // Pruning first keeps expired entries out of the day files and moves them into the
            // archive.
            PruneDays(DateTime.UtcNow);
            lock (sync)
            {
                // Flags clear at copy time; a change after the copy sets dirty again.
                again = false; dirty = false;
                return history.Entries.Select(x => x.Copy()).ToList();
            }
        }

        /// <summary>
        /// Every public instance property, compared one by one in Same.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo[] Fields =
            typeof(HistoryEntry).GetProperties(System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance);

        private StatsArchive StatsSnapshot()
        {
            // Null means the stats file need not be written.
            if (!statsDirty) return null;
            return new StatsArchive { Days = archive.Days.ToList() };
        }

        // Chia nhóm theo ngày, ghi lại ngày đổi hoặc lần đầu nghe thấy. Ngoài cửa sổ
        // thì bỏ tệp, trừ khi archive chưa gộp xong không thì mất số. Trả về thông
        // báo lỗi gặp sớm nhất.
        private string SaveDays(List<HistoryEntry> snapshot, StatsArchive stats, DateTime nowUtc)
        {
            Interlocked.Increment(ref saves);
            string failure = stats == null ? null : statsStore.TrySave(stats);
            if (stats != null && failure == null)
            {
                // statsDirty clears only if the archive has not changed since the snapshot (same
                // count, every day present); otherwise another write is still due.
                lock (sync)
                    if (archive.Days.Count == stats.Days.Count
                        && archive.Days.All(stats.Days.Contains))
                        statsDirty = false;
            }
            var byDay = new Dictionary<string, Dictionary<string, HistoryEntry>>();
            foreach (HistoryEntry e in snapshot)
            {
                // Không có id thì không ghi tiếp được, mà chờ đến lần lưu kế tiếp sẽ
                // cấp id khác rồi ghi thêm một bản trùng.
                if (e.Id == null) continue;
                string day = DayOf(e.SentAt);
                Dictionary<string, HistoryEntry> bucket;
                if (!byDay.TryGetValue(day, out bucket)) byDay[day] = bucket = new Dictionary<string, HistoryEntry>();
                bucket[e.Id] = e;
            }
            string cutoff = Cutoff(nowUtc);
            string firstError = null;
            int days = 0;
            // Days only in saved are visited too, so a day whose entries all went away has its
            // file deleted.
            foreach (string day in byDay.Keys.Union(saved.Keys).ToList())
            {
                Dictionary<string, HistoryEntry> now, was;
                byDay.TryGetValue(day, out now); saved.TryGetValue(day, out was);
                string path = Path.Combine(dir, day + ".dat");
                // expired is non-null when the day lies before the cutoff.
                string expired = string.CompareOrdinal(day, cutoff) < 0 ? day : null;
                if (now == null || expired != null)
                {
                    // Chỉ xoá khi archive đã chắc chắn gộp xong; vượt quá giữ thì gộp
                    // thống kê.
                    bool written;
                    lock (sync) written = !statsDirty;
                    // A day with no entries left is deleted at once; an expired day only after the
                    // stats are confirmed written.
                    if (expired == null || written) { TryDelete(path); saved.Remove(day); }
                    continue;
                }
                // Unchanged days are skipped, except while migrating.
                if (!migrating && Same(now, was)) continue;
                try { Directory.CreateDirectory(dir); }
                catch (IOException ex) { ReportFailure(ref firstError, ex.Message); continue; }
                catch (UnauthorizedAccessException ex) { ReportFailure(ref firstError, ex.Message); continue; }
                var data = new HistoryData { Entries = now.Values.ToList() };
                string failed = new SecureStore<HistoryData>(path).TrySave(data);
                // A failing day does not stop the others; only the first message is kept.
                if (failed != null) { ReportFailure(ref firstError, failed); continue; }
                // saved is updated only on success, so a failed day differs from saved next time
                // and is retried.
                saved[day] = now;
                days++;
            }
            DaysWritten = days;
            // A day error takes precedence over a stats error.
            if (firstError == null) firstError = failure;
            // Tệp cũ xoá sau cùng, khi mọi bản ghi đã sang tệp ngày: xoá trước mà ghi
            // hỏng là mất những bản ghi không có ở đâu khác.
            if (firstError == null && migrating)
            {
                TryDelete(LegacyPath());
                migrating = false;
            }
            return firstError;
        }

        private static void ReportFailure(ref string first, string message)
        {
            if (first == null) first = message;
        }

        // So theo từng trường, không chỉ theo id: quên trường nào thì thay đổi ở
        // trường đó không bao giờ được ghi, cứ bỏ qua trong im lặng.
        private static bool Same(Dictionary<string, HistoryEntry> now, Dictionary<string, HistoryEntry> was)
        {
            // Same count and every id present with equal field values means the file would not
            // change.
            if (was == null || now.Count != was.Count) return false;
            foreach (KeyValuePair<string, HistoryEntry> entry in now)
            {
                HistoryEntry old;
                if (!was.TryGetValue(entry.Key, out old)) return false;
                // Equals on the boxed values, so value types compare by value.
                foreach (var field in Fields)
                    if (!Equals(field.GetValue(entry.Value, null), field.GetValue(old, null)))
                        return false;
            }
            return true;
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Chỉ bỏ đi những gì có trong ảnh chụp; bản sau đó để dành lần lưu sau.
        private void Trim(List<HistoryEntry> covered)
        {
            bool changed;
            // covered holds the same objects taken from sending, so an entry replaced by
            // SendingAsync since then is a new copy and stays.
            lock (sync) changed = sending.RemoveAll(covered.Contains) > 0;
            // The sending file is rewritten only when something was removed.
            if (changed) WriteSending();
        }

        // Mọi lần ghi nền phải xong trước khi tiến trình thoát, nếu không mất cái vừa
        // ghi. Đợi tệp đang dở: chỉ gọi hàm này từ UI gọn nhẹ, nên giới hạn thời gian.
        public string Flush(TimeSpan wait)
        {
            // A timeout on the day save returns a message; faults from either task are ignored
            // here, since the save below writes everything again.
            try { if (!current.Wait(wait)) return "lần lưu nền chưa xong"; sendingSave.Wait(wait); }
            catch (AggregateException) { }
            List<HistoryEntry> covered;
            lock (sync)
            {
                // Nothing pending, nothing to write.
                if (!dirty && !statsDirty && sending.Count == 0) return null;
                covered = sending.ToList();
            }
            var snapshot = Snapshot();
            StatsArchive stats; lock (sync) stats = StatsSnapshot();
            // Runs on the caller's thread, not the pool.
            string error = SaveDays(snapshot, stats, DateTime.UtcNow);
            if (error != null) { lock (sync) dirty = true; return error; }
            lock (sync) sending.RemoveAll(covered.Contains);
            Task<string> wrote = WriteSending();
            // A sending write still running at the timeout yields null rather than an error.
            if (!wrote.Wait(wait)) return null;
            return wrote.Result;
        }

    }
}
