/*
 * Hosts the upload tool's UI state: it saves the sent-file ledger in the background, keeps the
 * auto-send timer, and builds the dictionaries that the web page receives through Emit or as
 * return values. Settings changes and the auto-send toggle validate everything first, write the
 * settings store, then re-arm the timer and start a scan. Scan results in lastFiles are classified
 * into watchItems against the ledger and the logged-in account's history. That classification
 * feeds the watch list, its counts and the per-day statistics. Much of this shares the api field,
 * which is null while logged out and then turns off scheduling, watch classification and
 * statistics.
 */
namespace SysaRio;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class HostForm : Form
{
    /// <summary>Lưu sổ gửi. <b>Không</b> ghi đồng bộ trên UI thread: ghi ở nền, lỗi báo về giao diện;
    ///         đang ghi mà có lần lưu mới thì ghi lại ngay sau khi xong.</summary>
    void SaveLedger()
    {
        // Only one background write runs at a time; a save requested meanwhile just sets
        // ledgerAgain, so a burst of saves becomes one more write after the current one.
        if (ledgerSaving)
        {
            ledgerAgain = true;
            return;
        }
        ledgerSaving = true;
        ledgerAgain = false;
        // The snapshot is taken here on the UI thread, so the background task never reads the live
        // ledger while the UI changes it.
        var snapshot = LedgerSnapshot();
        pendingLedgerSave = Task.Run(
            delegate
            {
                return TrySave(ledgerStore, snapshot);
            }
        );
        pendingLedgerSave.ContinueWith(
            delegate(Task<string> t)
            {
                // A faulted task reports its innermost exception message. A completed task passes
                // on TrySave's result, which is null on success.
                string error = t.Status == TaskStatus.RanToCompletion ? t.Result : t.Exception.GetBaseException().Message;
                // Flags and the error event are handled back on the UI thread, where SaveLedger
                // itself runs, so ledgerSaving and ledgerAgain are only touched from one thread.
                BeginInvoke(
                    (Action)delegate
                    {
                        // The flag is cleared before checking ledgerAgain, so the recursive
                        // SaveLedger call below starts a new write instead of queuing again.
                        ledgerSaving = false;
                        if (error != null)
                            Emit("error", new Dictionary<string, object> { { "message", "Không lưu được sổ file đã gửi: " + error } });
                        if (ledgerAgain)
                            SaveLedger();
                    }
                );
            },
            TaskScheduler.Default
        );
    }

    void OnFailed(HistoryEntry e)
    {
        // Taking the file's hash out of the ledger lets a later scan treat the same content as
        // unsent again. Entries without a hash have nothing to remove.
        if (e.Sha256 != null)
        {
            ledger.Remove(e.BaseUrl, e.Account, e.Sha256);
            SaveLedger();
        }
        // Only automatic attempts feed the retry rules, which get the attempt count and the
        // current UTC time.
        if (e.Auto)
            AutoRules.AfterAttempt(e, e.AutoAttempts, DateTime.UtcNow);
    }

    /// <summary>Nạp sổ file đã gửi từ lịch sử: mỗi file đã nhận (không lỗi) một dòng, không trùng.</summary>
    void SeedLedger()
    {
        // Keys join base URL, account and hash, and compare case-insensitively. A file received
        // twice under the same account therefore adds only one ledger row. Duplicates are only
        // checked within this pass, not against rows already in the ledger.
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in history.Entries.Where(x => x.IsReceived() && x.Status != "failed" && x.Sha256 != null))
            if (have.Add(e.BaseUrl + "|" + e.Account + "|" + e.Sha256))
                ledger.Items.Add(new SentItem { BaseUrl = e.BaseUrl, Account = e.Account, Sha256 = e.Sha256, SentAt = e.SentAt });
    }

    /// <summary>Báo phiên sắp hết kể cả khi không tự động gửi.</summary>
    void CheckReminder()
    {
        var expiresAt = api.SessionExpiresUtc;
        // remindedFor holds the expiry already announced, so one session triggers the event and
        // balloon once; a new expiry after re-login can trigger them again.
        if (!SessionRules.ReminderDue(expiresAt, remindedFor, DateTime.UtcNow))
            return;
        remindedFor = expiresAt;
        Emit("sessionReminder", new Dictionary<string, object> { { "expiresAt", Iso(expiresAt.Value) } });
        Balloon("Phiên đăng nhập sắp hết hạn trong vòng 24 giờ. Mở công cụ và đăng nhập lại để tự gửi tiếp.");
    }

    /// <summary>Thư mục theo dõi của loại giao dịch.</summary>
    string WatchFolderOf(string txn)
    {
        // Any value other than the health-check and paid-service types, including an unknown one,
        // falls through to the health-insurance folder.
        switch (txn)
        {
            case TxnGksk: return settings.GkskFolder;
            case TxnDichVu: return settings.DichVuFolder;
            default: return settings.BhytFolder;
        }
    }

    /// <summary>Thư mục lưu trữ khi đã gửi — mỗi loại một nơi.</summary>
    string ArchiveFolderOf(string txn)
    {
        switch (txn)
        {
            case TxnGksk: return settings.GkskArchiveFolder;
            case TxnDichVu: return settings.DichVuArchiveFolder;
            default: return settings.BhytArchiveFolder;
        }
    }

    /// <summary>
    /// When auto-send is off, the answer is whatever pauseReason holds, and null means not paused.
    /// When it is on, the only reason reported is a missing login ("login").
    /// </summary>
    string AutoReason()
    {
        if (!settings.AutoSend)
            return pauseReason;
        return api == null ? "login" : null;
    }

    Dictionary<string, object> AutoDto()
    {
        string reason = AutoReason();
        return new Dictionary<string, object>
        {
            { "on", settings.AutoSend },
            { "paused", reason != null },
            { "reason", reason },
            { "nextScan", NextScanIso() },
            { "autoProgress", AutoProgressDto() },
            { "refreshError", api == null ? null : api.RefreshError }
        };
    }

    Dictionary<string, object> SetAutoSend(bool on)
    {
        // The session is checked before the folders, so an expired login is reported even when no
        // folder is set.
        if (on)
        {
            if (EndExpiredSession() || api == null)
                throw new ApiException(ApiClient.SessionExpiredMessage);
            if (string.IsNullOrEmpty(settings.BhytFolder) && string.IsNullOrEmpty(settings.DichVuFolder) && string.IsNullOrEmpty(settings.GkskFolder))
                throw new ArgumentException("Chọn thư mục theo dõi trong Cài đặt trước khi bật tự gửi.");
            // The account and base URL are stored with the flag, so auto-send is tied to the
            // account that turned it on.
            settings.AutoSend = true;
            settings.AutoSendAccount = api.Username;
            settings.AutoSendBaseUrl = api.BaseUrl;
            if (string.IsNullOrEmpty(settings.SinceDate))
                settings.SinceDate = AutoRules.DefaultSinceDate;
            pauseReason = null;
        }
        else
            settings.AutoSend = false;
        // Settings are written before the timer is re-armed, and a failed write throws instead of
        // starting the schedule.
        string saveError = TrySave(settingsStore, settings);
        if (saveError != null)
            throw new ApiException("Không lưu được cài đặt tự gửi (" + saveError + ").");
        RescheduleAuto();
        // Turning on starts a scan at once instead of waiting a full interval.
        if (on)
            ScanAsync(true);
        return AutoDto();
    }

    Dictionary<string, object> SettingsDto()
    {
        return new Dictionary<string, object>
        {
            { "autoSend", settings.AutoSend },
            { "bhytFolder", settings.BhytFolder },
            { "dichVuFolder", settings.DichVuFolder },
            { "gkskFolder", settings.GkskFolder },
            { "intervalMinutes", settings.Interval },
            { "sinceDate", settings.SinceDate ?? AutoRules.DefaultSinceDate },
            { "afterDone", settings.MoveAfterDone ? "move" : settings.DeleteAfterDone ? "delete" : "keep" },
            { "bhytArchiveFolder", settings.BhytArchiveFolder },
            { "dichVuArchiveFolder", settings.DichVuArchiveFolder },
            { "gkskArchiveFolder", settings.GkskArchiveFolder },
            { "closeToTray", settings.ToTray },
            { "runAtStartup", RunAtStartup.IsOn() },
            { "folderIsNetwork", new Dictionary<string, object> { { "bhyt", IsNetwork(settings.BhytFolder) }, { "dv", IsNetwork(settings.DichVuFolder) }, { "gksk", IsNetwork(settings.GkskFolder) } } },
            { "session", SessionDto() }
        };
    }

    /// <summary>
    /// A path starting with two backslashes counts as a network share without a drive lookup.
    /// </summary>
    static bool IsNetwork(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
            return true;
        // Other paths are judged by the drive type of their root. A root that DriveInfo rejects or
        // cannot read counts as not network.
        try { return new DriveInfo(Path.GetPathRoot(path)).DriveType == DriveType.Network; }
        catch (ArgumentException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>Số nguyên không âm từ giao diện; không hợp lệ thì -1.</summary>
    static int IntArg(Dictionary<string, object> d, string key)
    {
        object v = Get(d, key);
        try
        {
            // Strings are refused even when they hold digits, so "15" gives -1 while the number 15
            // gives 15.
            if (v == null || v is string)
                return -1;
            double n = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            // Whole numbers from 0 to 99999 pass. For example 15.0 gives 15, while 15.5, -3 and
            // 100000 all give -1.
            return n == Math.Floor(n) && n >= 0 && n < 100000 ? (int)n : -1;
        }
        catch (FormatException) { return -1; }
        catch (InvalidCastException) { return -1; }
    }

    Dictionary<string, object> SaveSettings(Dictionary<string, object> args)
    {
        // All three watch folders are normalized and checked before any setting changes, so a
        // rejected request leaves the settings untouched.
        string bhyt = SettingsRules.NormalizeFolder(Str(args, "bhytFolder"));
        string dv = SettingsRules.NormalizeFolder(Str(args, "dichVuFolder"));
        string gksk = SettingsRules.NormalizeFolder(Str(args, "gkskFolder"));
        // The interval is read here only for validation; it is read again with the same result
        // when stored further down.
        string error = SettingsRules.Check(bhyt, dv, gksk, offeredFolders,
            new[] { settings.BhytFolder, settings.DichVuFolder, settings.GkskFolder }, IntArg(args, "intervalMinutes"));
        if (error != null)
            throw new ArgumentException(error);
        // Chỉ khi chuyển file sau khi xong mới nhận đường dẫn lưu trữ — không thì giữ giá trị cũ
        string afterDone = Str(args, "afterDone");
        bool move = afterDone == "move";
        string bhytArchive = move ? SettingsRules.NormalizeFolder(Str(args, "bhytArchiveFolder")) : settings.BhytArchiveFolder;
        string dvArchive = move ? SettingsRules.NormalizeFolder(Str(args, "dichVuArchiveFolder")) : settings.DichVuArchiveFolder;
        string gkskArchive = move ? SettingsRules.NormalizeFolder(Str(args, "gkskArchiveFolder")) : settings.GkskArchiveFolder;
        // Archive folders are checked against the new watch folders, the offered folders and every
        // current watch and archive folder. The check is skipped entirely when files are kept or
        // deleted.
        error = move
            ? SettingsRules.CheckArchives(new[] { bhytArchive, dvArchive, gkskArchive }, new[] { bhyt, dv, gksk },
                offeredFolders, new[] { settings.BhytFolder, settings.DichVuFolder, settings.GkskFolder,
                    settings.BhytArchiveFolder, settings.DichVuArchiveFolder, settings.GkskArchiveFolder })
            : null;
        if (error != null)
            throw new ArgumentException(error);
        string since = (Str(args, "sinceDate") ?? "").Trim();
        // An empty start date is allowed and means no start date; anything else must be exactly
        // year-month-day in invariant culture.
        if (since.Length > 0 && !DateTime.TryParseExact(since, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _))
            throw new ArgumentException("Ngày bắt đầu không hợp lệ.");
        // Flags count as true only when the page sent a real boolean true; a missing key or a
        // string gives false.
        bool auto = Get(args, "autoSend") as bool? == true;
        bool turningOn = auto && !settings.AutoSend;
        if (auto && bhyt == null && dv == null && gksk == null)
            throw new ArgumentException("Chọn thư mục theo dõi trước khi bật tự gửi.");
        // Only a change from off to on needs a live session. Saving with auto-send already on
        // passes this check even when logged out.
        if (turningOn && (EndExpiredSession() || api == null))
            throw new ApiException(ApiClient.SessionExpiredMessage);
        bool startup = Get(args, "runAtStartup") as bool? == true;
        // The startup registration is changed only when it differs from the current state, and it
        // happens after all validation has passed.
        if (startup != RunAtStartup.IsOn())
            RunAtStartup.Set(startup);
        settings.BhytFolder = bhyt;
        settings.DichVuFolder = dv;
        settings.GkskFolder = gksk;
        settings.IntervalMinutes = IntArg(args, "intervalMinutes");
        settings.DeleteAfterDone = afterDone == "delete";
        settings.MoveAfterDone = move;
        settings.BhytArchiveFolder = bhytArchive;
        settings.DichVuArchiveFolder = dvArchive;
        settings.GkskArchiveFolder = gkskArchive;
        settings.CloseToTray = Get(args, "closeToTray") as bool? == true;
        // A blank date is stored as null, but enabling auto-send replaces null with the default
        // start date, the same one SettingsDto and WatchDto report.
        settings.SinceDate = since.Length == 0 ? null : since;
        if (auto && settings.SinceDate == null)
            settings.SinceDate = AutoRules.DefaultSinceDate;
        // Account and base URL are recorded only when auto-send is being switched on, so saving
        // other settings keeps the account that enabled it.
        if (turningOn)
        {
            settings.AutoSendAccount = api.Username;
            settings.AutoSendBaseUrl = api.BaseUrl;
            pauseReason = null;
        }
        settings.AutoSend = auto;
        string saveError = TrySave(settingsStore, settings);
        if (saveError != null)
            throw new ApiException("Không lưu được cài đặt (" + saveError + ").");
        RescheduleAuto();
        // scanKeys is cleared here, as in DropWatch, before the forced scan so the new folders and
        // date take effect at once.
        scanKeys = null;
        ScanAsync(true);
        return SettingsDto();
    }

    void RescheduleAuto()
    {
        ArmTimer(TimeSpan.FromMinutes(settings.Interval));
    }

    void ArmTimer(TimeSpan span)
    {
        // The timer is always stopped first, so arming again replaces any pending tick instead of
        // adding a second one.
        autoTimer.Stop();
        if (!settings.AutoSend || api == null)
        {
            // DateTime.MinValue marks that no scan is scheduled; NextScanIso then reports null.
            nextScanUtc = DateTime.MinValue;
        }
        else
        {
            // The interval is clamped between one second and int.MaxValue milliseconds; a
            // 15-minute span becomes 900000.
            autoTimer.Interval = (int)Math.Max(1000, Math.Min(span.TotalMilliseconds, int.MaxValue));
            nextScanUtc = DateTime.UtcNow.Add(span);
            autoTimer.Start();
        }
        UpdateTray();
        Emit("autoState", AutoDto());
    }

    /// <summary>
    /// Logout-style reset: it stops the timer and clears the scanned files, classification, folder
    /// errors, scan keys and last-scan info, then tells the page.
    /// </summary>
    void DropWatch()
    {
        autoTimer.Stop();
        nextScanUtc = DateTime.MinValue;
        lastFiles = new List<WatchedFile>();
        watchItems = new List<WatchItem>();
        folderErrors = new Dictionary<string, string>();
        scanKeys = null;
        lastScan = null;
        Emit("autoState", AutoDto());
    }

    DateTime SinceLocal()
    {
        return AutoRules.SinceLocal(settings.SinceDate);
    }

    void RebuildWatch()
    {
        Reclassify();
        EmitWatch();
    }

    void Reclassify()
    {
        // Without a login there is nothing to compare against, so the list is empty. Otherwise the
        // files are classified against this account's history and the ledger, with currentPath
        // passed as a one-item array when set.
        watchItems = api == null
            ? new List<WatchItem>()
            : AutoRules.Classify(lastFiles, AccountEntries().ToList(), ledger, api.BaseUrl, api.Username,
                currentPath == null ? null : new[] { currentPath });
    }

    /// <summary>Chỉ đăng watch khi nội dung đổi so với lần đăng trước.</summary>
    void EmitWatch()
    {
        var dto = WatchDto();
        string serialized = json.Serialize(dto);
        // Comparing the serialized form means a rescan with unchanged results sends no event to
        // the page.
        if (serialized == lastWatchJson)
            return;
        lastWatchJson = serialized;
        Emit("watch", dto);
    }

    void AutoProgress(int done, int total)
    {
        autoDone = done;
        autoTotal = total;
        Emit("autoProgress", AutoProgressDto());
    }

    object AutoProgressDto()
    {
        // A total of zero or less means no run is in progress, and the page receives null.
        if (autoTotal <= 0)
            return null;
        return new Dictionary<string, object> { { "done", autoDone }, { "total", autoTotal } };
    }

    string NextScanIso()
    {
        // No next-scan time is shown while auto-send is off, logged out, a run is in progress, or
        // nothing is scheduled.
        if (!settings.AutoSend || api == null || autoRunning || nextScanUtc <= DateTime.MinValue)
            return null;
        return Iso(nextScanUtc);
    }

    /// <summary>Danh sách file theo dõi (tối đa 1000 dòng) kèm số đếm, thư mục và lần quét cuối.</summary>
    Dictionary<string, object> WatchDto()
    {
        List<WatchItem> rows = AutoRules.CapRows(watchItems, 1000);
        var files = rows.Select(i =>
        {
            string note;
            // Notes are keyed by path and hash, so a note stops showing once the file content
            // changes.
            fileNotes.TryGetValue(i.File.Path + "|" + i.File.Sha256, out note);
            return new Dictionary<string, object>
            {
                { "path", i.File.Path },
                { "name", Path.GetFileName(i.File.Path) },
                { "txnType", i.File.TxnType },
                { "lastWrite", Iso(i.File.InFolderUtc) },
                { "state", i.State },
                { "group", AutoRules.GroupOf(i.State) },
                { "note", note },
                { "reason", i.State == AutoRules.Skip ? i.File.Reason : null },
                { "detail", i.File.Detail },
                { "isFolder", i.File.IsFolder },
                { "xmlCount", i.File.XmlCount },
                { "size", i.File.Size },
                { "nextAttempt", i.State == AutoRules.Retry && i.Latest.NextAttemptUtc.HasValue ? Iso(i.Latest.NextAttemptUtc.Value) : null },
                { "entryId", i.Latest == null ? null : i.Latest.Id },
                { "cards", i.File.Cards == null ? null : (object)i.File.Cards[1] },
                { "hoso", i.File.Cards == null ? null : (object)i.File.Cards[0] }
            };
        }).ToList();
        // Counts come from the full list, not the capped rows, so totals stay right when the list
        // is cut.
        WatchCounts counts = AutoRules.CountWatch(watchItems);
        // Số dòng thực hiện khi danh sách bị cắt ít hơn số đếm
        var shown = new Dictionary<string, object>();
        foreach (var kv in counts.SkipBy)
        {
            int n = rows.Count(i => i.State == AutoRules.Skip && i.File.Reason == kv.Key);
            // A reason is listed only when the capped rows show fewer than the full count. With
            // 1500 sent files and 800 of them among the 1000 shown rows, shown["sent"] becomes
            // 800.
            if (n < kv.Value)
                shown[kv.Key] = n;
        }
        int sentShown = rows.Count(i => i.State == AutoRules.Sent);
        if (sentShown < counts.Sent)
            shown["sent"] = sentShown;
        var skipBy = new Dictionary<string, object>();
        foreach (var p in counts.SkipBy)
            skipBy[p.Key] = p.Value;
        var folders = new List<object>();
        var watched = new[]
        {
            new KeyValuePair<string, string>(TxnBhyt, settings.BhytFolder),
            new KeyValuePair<string, string>(TxnDichVu, settings.DichVuFolder),
            new KeyValuePair<string, string>(TxnGksk, settings.GkskFolder)
        };
        foreach (var f in watched)
        {
            // Unset folders are left out; each set folder carries its last scan error, or null.
            if (string.IsNullOrEmpty(f.Value))
                continue;
            string folderError;
            folderErrors.TryGetValue(f.Key, out folderError);
            folders.Add(new Dictionary<string, object> { { "txnType", f.Key }, { "path", f.Value }, { "error", folderError } });
        }
        return new Dictionary<string, object>
        {
            { "files", files },
            { "folders", folders },
            { "nextScan", NextScanIso() },
            { "counts", new Dictionary<string, object>
                {
                    { "total", counts.Total },
                    { "sent", counts.Sent },
                    { "waiting", counts.Waiting },
                    { "action", counts.Action },
                    { "skip", counts.Skip },
                    { "new", counts.New },
                    { "retry", counts.Retry },
                    { "eligible", counts.Eligible },
                    { "skipBy", skipBy }
                }
            },
            { "shown", shown },
            { "lastScan", lastScan },
            { "autoProgress", AutoProgressDto() },
            { "sinceDate", settings.SinceDate ?? AutoRules.DefaultSinceDate }
        };
    }

    Dictionary<string, object> StatsDto(string txn, string auto, string range)
    {
        // A type code other than bhyt, dv or gksk gives a null kind, and any auto value other than
        // "auto" or "manual" gives null. The rules receive these nulls, so stats are not limited
        // to one type or sending mode.
        string kind = txn == "bhyt" || txn == "dv" || txn == "gksk" ? Kinds.Of(txn) : null;
        bool? which = auto == "auto" ? (bool?)true : auto == "manual" ? (bool?)false : null;
        var entries = AccountEntries().ToList();
        // Archived day totals come from saver only while logged in; otherwise the stats use
        // history alone.
        List<DayTotal> archived = api == null ? new List<DayTotal>() : saver.Archived(api.Username, api.BaseUrl);
        bool months = range == "months";
        // "months" picks monthly buckets; any other range value gives daily ones.
        List<DayStats> days = months
            ? AutoRules.Months(entries, archived, DateTime.UtcNow, kind, which)
            : AutoRules.Stats(entries, archived, DateTime.UtcNow, kind, which);
        return new Dictionary<string, object>
        {
            { "days", days.Select(DayDto).ToList() },
            { "total", DayDto(AutoRules.Total(days)) },
            { "range", months ? "months" : "days" }
        };
    }

    static Dictionary<string, object> DayDto(DayStats d)
    {
        return new Dictionary<string, object>
        {
            { "day", d.Day },
            { "files", d.Files },
            { "ok", d.Ok },
            { "rejected", d.Rejected },
            { "pending", d.Pending },
            { "failed", d.Failed },
            { "hoso", d.Hoso },
            { "accepted", d.Accepted },
            { "notSaved", d.NotSaved },
            { "archived", d.Archived }
        };
    }

    /// <summary>Lịch sử của tài khoản đang đăng nhập, mới nhất trước.</summary>
    IEnumerable<HistoryEntry> AccountEntries()
    {
        // The query is deferred, so each enumeration reads history at that moment. Matching on
        // account and base URL is exact and case-sensitive.
        if (api == null)
            return Enumerable.Empty<HistoryEntry>();
        return history.Entries
            .Where(e => e.Account == api.Username && e.BaseUrl == api.BaseUrl)
            .OrderByDescending(e => e.SentAt);
    }

    Dictionary<string, object> State()
    {
        return new Dictionary<string, object>
        {
            { "account", api == null ? null : new Dictionary<string, object> { { "username", api.Username }, { "host", new Uri(api.BaseUrl).Host } } },
            { "settings", new Dictionary<string, object> { { "baseUrl", settings.BaseUrl ?? DefaultBaseUrl }, { "username", settings.Username }, { "remembered", settings.Token != null } } },
            { "auto", AutoDto() },
            { "session", SessionDto() },
            { "version", Updates.Current.ToString(3) },
            { "update", UpdateDto() },
            { "history", AccountEntries().Select(Dto).ToList() },
            { "sending", sending && !autoRunning },
            { "notice", TakeNotice() }
        };
    }

    Dictionary<string, object> SessionDto()
    {
        return new Dictionary<string, object>
        {
            { "lastRefresh", api == null || api.LastRefreshUtc == null ? null : Iso(api.LastRefreshUtc.Value) },
            { "nextRefresh", api == null || !api.CanRefresh ? null : Iso(api.RefreshDueUtc) },
            { "sessionExpires", api == null || api.SessionExpiresUtc == null ? null : Iso(api.SessionExpiresUtc.Value) },
            { "remembered", settings.Token != null },
            { "reminderDue", api != null && SessionRules.ReminderDue(api.SessionExpiresUtc, null, DateTime.UtcNow) }
        };
    }

    Dictionary<string, object> UpdateDto()
    {
        // Null when there is neither an optional nor a required update to show.
        if (update == null || (!update.Available && !update.Required))
            return null;
        return new Dictionary<string, object>
        {
            { "latest", update.Latest.ToString(3) },
            { "required", update.Required },
            { "canDownload", update.Url != null },
            { "notes", update.Notes }
        };
    }

    string TakeNotice()
    {
        string n = notice;
        notice = null;
        return n;
    }

    /// <summary>
    /// Sends only the entries passed in, each through Dto, not the whole history.
    /// </summary>
    void EmitEntries(params HistoryEntry[] changed)
    {
        Emit("entries", new Dictionary<string, object> { { "entries", changed.Select(Dto).ToList() } });
    }
}
