/*
 * Signs the user in, either by resuming a stored session or by a fresh login, and both paths first
 * run an update check so that a required update blocks them. It then sends history entries through
 * the API client one file at a time. Shared fields (sending, autoRunning, stopRequested,
 * autoYield, manualQueued, currentPath, eligibleBusy) let an automatic batch and a manual batch
 * coordinate. A manual batch sets autoYield and polls until the running batch clears sending.
 * After any batch, the watch list is rebuilt, completed files are deleted and a poll runs, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SysaRio;

internal partial class HostForm : Form
{
    /// <summary>
    /// Tries a restore only while no client is attached. It always returns the State() dictionary
    /// with loginError added, which stays null when nothing went wrong or no stored session exists.
    /// </summary>
    private async Task<object> RestoreSessionAsync()
    {
        string? loginError = null;
        if (api == null)
        {
            // Retry the update check now, so a restore after the network comes
            // back sees a newly required update instead of resuming past it.
            string? retryBase = null;
            try
            {
                retryBase = Urls.NormalizeBaseUrl(settings.BaseUrl ?? DefaultBaseUrl);
            }
            catch (ArgumentException)
            {
                // An unusable base URL skips both the check and the resume.
            }
            if (retryBase != null)
            {
                // Overwrites the shared update field even when the check returns null, the same
                // field that LoginAsync also overwrites.
                update = await Updates.CheckAsync(retryBase);
            }
            // A stored login survives an app upgrade, so a required update must
            // block the resume too.
            if (retryBase != null && settings.HasSession(DateTime.UtcNow) && !string.IsNullOrEmpty(settings.Username))
            {
                if (update?.Required == true)
                {
                    loginError = RequiredUpdateMessage();
                }
                else
                {
                    // Stores the normalized URL before resuming, so the resumed client and later
                    // saves use the same form of the address.
                    settings.BaseUrl = retryBase;
                    Attach(ApiClient.Resume(settings));
                }
            }
            else if (settings.Token != null)
            {
                // A session with no username is impossible: it can only survive
                // a successful login, and that login records both. Treat stray
                // state as expired so it gets cleared and persisted below.
                settings.ClearSession();
                loginError = ApiClient.SessionExpiredMessage;
                // The error string returned by TrySave is ignored here, so a failed save leaves
                // the cleared session only in memory.
                TrySave(settingsStore, settings);
            }
        }
        var result = State();
        result["loginError"] = loginError;
        // Shows the hidden form so the user can sign in. BeginInvoke defers this until after the
        // current call has returned its result.
        if (!Visible && api == null)
        {
            BeginInvoke(new Action(() => ShowForm(true)));
        }
        return result;
    }

    /// <summary>
    /// Steps run in order: validate, check for updates, log in, record the account, copy the
    /// session only when remember is set, check for an account change, persist, attach. Any throw
    /// before Attach leaves api unchanged.
    /// </summary>
    private async Task LoginAsync(string baseUrl, string username, string password, bool remember)
    {
        var normalizedBaseUrl = Urls.NormalizeBaseUrl(baseUrl);
        username = (username ?? "").Trim();
        if (username.Length == 0 || string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("Nhập tài khoản và mật khẩu.");
        }
        update = await Updates.CheckAsync(normalizedBaseUrl);
        if (update?.Required == true)
        {
            Emit("update", UpdateDto());
            throw new ApiException(RequiredUpdateMessage());
        }
        var client = await ApiClient.LoginAsync(normalizedBaseUrl, username, password);
        settings.SetAccount(normalizedBaseUrl, username);
        if (remember)
        {
            client.CopySessionTo(settings);
        }
        // Every login clears an earlier pause reason, and the account check below can set it
        // again.
        pauseReason = null;
        if (settings.PauseIfAccountChanged())
        {
            pauseReason = "account";
            UpdateTray();
            if (autoRunning)
            {
                // The running batch loop reads stopRequested before each file, so the file being
                // pushed finishes and the loop then ends.
                stopRequested = true;
            }
            notice = "Tự gửi đã tạm dừng vì tài khoản hoặc máy chủ khác với lúc bật. Bật lại trong Cài đặt nếu muốn gửi thư mục này bằng tài khoản này.";
        }
        var saveError = TrySave(settingsStore, settings);
        // sessionDirty records that the settings on disk lag behind memory after a failed save.
        sessionDirty = saveError != null;
        if (saveError != null)
        {
            notice = "Đã đăng nhập nhưng chưa lưu được cài đặt đăng nhập trên máy (" + saveError + ").";
        }
        Attach(client);
    }

    private async Task WaitAsync(TimeSpan wait)
    {
        // Seconds are rounded up so a short wait never shows as zero, for example 2.1 s is emitted
        // as 3.
        Emit("waiting", new Dictionary<string, object?>
        {
            ["seconds"] = (int)Math.Ceiling(wait.TotalSeconds),
        });
        await Task.Delay(wait);
    }

    /// <summary>
    /// Returns null when the sending state was saved, otherwise a message for the user. Any
    /// exception thrown by the saver is folded into that message instead of propagating.
    /// </summary>
    private async Task<string?> MarkSendingAsync(HistoryEntry entry)
    {
        // Adds the entry only once, so calling this again for the same entry does not duplicate it
        // in history.
        if (!history.Entries.Contains(entry))
        {
            history.Entries.Add(entry);
        }
        EmitEntries(entry);
        string? error;
        try
        {
            error = await saver.SendingAsync(entry);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        return error == null ? null : "Không lưu được lịch sử nên chưa gửi file này (" + error + "). Bấm Gửi lại sau ít phút.";
    }

    private async Task<object> SendEligibleAsync()
    {
        RequireLogin(true);
        // eligibleBusy rejects a second call while one is preparing, and the finally block always
        // clears it.
        if (eligibleBusy)
        {
            throw new ApiException("Đang chuẩn bị gửi, chờ ít giây.");
        }
        eligibleBusy = true;
        try
        {
            // Waits for an active folder scan to finish, for up to 50 × 100 ms, which is about 5
            // seconds.
            for (var waited = 0; reading && waited < 50; waited++)
            {
                await Task.Delay(100);
            }
            if (reading)
            {
                throw new ApiException("Đang quét thư mục, thử lại sau ít giây.");
            }
            var client = api;
            // A null result means a scan was still in progress, and false means the session is no
            // longer usable.
            bool? readOk = await ReadFoldersAsync(client);
            if (!readOk.HasValue)
            {
                throw new ApiException("Đang quét thư mục, thử lại sau ít giây.");
            }
            if (readOk == false)
            {
                throw new ApiException(ApiClient.SessionExpiredMessage);
            }
            // Checked again because the session can end during the folder read.
            RequireLogin(true);
            Reclassify();
            // Leaves out the file currently being pushed so it is not queued a second time.
            var exclude = currentPath != null ? new[] { currentPath } : null;
            var entries = AutoRules.Eligible(watchItems, exclude).Select(AutoRules.EntryFor).ToList();
            if (entries.Count > 0)
            {
                // Not awaited, so the returned count is the number of files queued, not the number
                // sent.
                StartEligible(entries);
            }
            return new Dictionary<string, object?>
            {
                ["count"] = entries.Count,
            };
        }
        finally
        {
            eligibleBusy = false;
        }
    }

    /// <summary>
    /// Runs the batch as a manual resend (resend true, auto false) and then rescans once the batch
    /// has finished.
    /// </summary>
    private async void StartEligible(List<HistoryEntry> entries)
    {
        await RunBatchAsync(entries, true, false);
        ScanAsync(true);
    }

    private async void StartBatch(List<HistoryEntry> entries, bool resend, bool auto)
    {
        await RunBatchAsync(entries, resend, auto);
    }

    /// <summary>
    /// Returns true only when an automatic batch stopped because autoYield asked it to make way for
    /// a manual one.
    /// </summary>
    private async Task<bool> RunBatchAsync(List<HistoryEntry> entries, bool resend, bool auto)
    {
        if (entries.Count == 0)
        {
            return false;
        }
        if (!auto && sending)
        {
            // A manual batch asks the running one to yield and waits for it.
            manualQueued = true;
            // Makes the automatic batch stop before its next file. This loop then polls every 100
            // ms until that batch clears sending.
            autoYield = true;
            try
            {
                while (sending)
                {
                    await Task.Delay(100);
                }
            }
            finally
            {
                // manualQueued is cleared even if the wait is cut short.
                manualQueued = false;
            }
        }
        sending = true;
        autoRunning = auto;
        stopRequested = false;
        // Reset here so the yield request aimed at the previous batch does not stop this one.
        autoYield = false;
        var yielded = false;
        var received = 0;
        var done = 0;
        var completed = new List<HistoryEntry>();
        // Starts at 0 and the finally block sets it to the count of processed files, so a failed
        // batch still reports partial progress.
        lastBatchSent = 0;
        if (auto)
        {
            AutoProgress(0, entries.Count);
        }
        try
        {
            try
            {
                // Before each file the loop checks for a stop request, a missing client and an
                // expired session.
                for (var index = 0; index < entries.Count && !stopRequested && api != null && !api.SessionExpired; index++)
                {
                    // An automatic batch also stops when auto-send has been turned off, but only a
                    // yield request sets yielded.
                    if (auto && (autoYield || !settings.AutoSend))
                    {
                        yielded = autoYield;
                        break;
                    }
                    var entry = entries[index];
                    // Captured before the entry may be replaced, so AfterAttempt compares against
                    // the count from before the attempt.
                    var attempts = entry.AutoAttempts;
                    // When a resend cannot keep the message ID, a fresh entry copies path, type
                    // and hash. Attempt counts carry over only for automatic sends, and the old
                    // entry stays in history unchanged.
                    if (resend && !entry.ResendKeepsMsgId())
                    {
                        entry = new HistoryEntry
                        {
                            FilePath = entry.FilePath,
                            TxnType = entry.TxnType,
                            Sha256 = entry.Sha256,
                            Auto = auto,
                            AutoAttempts = auto ? attempts : 0,
                        };
                    }
                    else if (auto)
                    {
                        entry.Auto = true;
                    }
                    currentPath = entry.FilePath;
                    if (!auto)
                    {
                        Emit("progress", new Dictionary<string, object?>
                        {
                            ["index"] = index + 1,
                            ["total"] = entries.Count,
                            ["fileName"] = Path.GetFileName(entry.FilePath),
                            ["path"] = entry.FilePath,
                        });
                    }
                    await api.PushAsync(entry);
                    currentPath = null;
                    // An automatic batch stops on the session-expired result, found by exact
                    // message match, without recording the attempt or saving the entry.
                    if (auto && entry.MsgId == null && entry.ResMsg == ApiClient.SessionExpiredMessage)
                    {
                        break;
                    }
                    if (auto)
                    {
                        AutoRules.AfterAttempt(entry, attempts, DateTime.UtcNow);
                    }
                    if (!history.Entries.Contains(entry))
                    {
                        history.Entries.Add(entry);
                    }
                    // Only received entries that have a hash go into the ledger, which is saved
                    // straight away for each file.
                    if (entry.IsReceived() && entry.Sha256 != null)
                    {
                        ledger.Add(entry.BaseUrl, entry.Account, entry.Sha256, DateTime.UtcNow);
                        SaveLedger();
                    }
                    SaveHistory();
                    EmitEntries(entry);
                    if (!auto)
                    {
                        Emit("pushed", new Dictionary<string, object?>
                        {
                            ["path"] = entry.FilePath,
                            ["received"] = entry.IsReceived(),
                        });
                    }
                    done++;
                    if (entry.IsReceived())
                    {
                        received++;
                    }
                    if (entry.Status == "completed")
                    {
                        completed.Add(entry);
                    }
                    if (auto)
                    {
                        AutoProgress(done, entries.Count);
                    }
                    // The gap is applied only between files, never after the last one.
                    if (index + 1 < entries.Count)
                    {
                        await Task.Delay(AutoRules.FileGap);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the rest of the batch. The counts and the completed list keep
                // what was processed before the failure.
                Emit("error", new Dictionary<string, object?>
                {
                    ["message"] = "Lượt gửi dừng vì lỗi: " + ex.Message,
                });
            }
        }
        finally
        {
            currentPath = null;
            sending = false;
            autoRunning = false;
            lastBatchSent = done;
            if (auto)
            {
                // Progress (0, 0) clears the automatic progress display.
                AutoProgress(0, 0);
            }
            if (!auto)
            {
                Emit("batchDone", new Dictionary<string, object?>
                {
                    ["done"] = done,
                    ["total"] = entries.Count,
                    ["received"] = received,
                    ["stopped"] = stopRequested,
                });
            }
        }
        // Runs after every batch, because the inner catch handles all exceptions. Only entries
        // whose status is "completed" are deleted.
        RebuildWatch();
        await DeleteDoneAsync(completed);
        await PollAsync();
        return yielded;
    }
}
