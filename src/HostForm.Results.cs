/*
 * Drives the background work of an upload session on each timer tick: it keeps the login session
 * saved and refreshed, polls the service for the status of sent files, and publishes results to
 * the page through Emit. TickAsync starts RefreshAsync and, when AutoRules.PollDue allows,
 * PollAsync, which passes due history entries to CheckAsync. CheckAsync hands entries that have
 * just become completed to DeleteDoneAsync, which deletes or archives their files. DetailAsync
 * reuses the same status and cleanup path for a single entry. The refreshing and polling flags
 * keep each of these from running twice at the same time.
 */
namespace SysaRio
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.WinForms;

    internal partial class HostForm
    {
        private async Task TickAsync()
        {
            if (api != null)
            {
                CheckReminder();
                if (sessionDirty && settings.Token != null)
                {
                    // TrySave returning non-null leaves sessionDirty set, so the next tick copies
                    // the session and tries the save again.
                    api.CopySessionTo(settings);
                    sessionDirty = TrySave(settingsStore, settings) != null;
                }
                RefreshAsync(api);
            }
            if (AutoRules.PollDue(sending, lastPollUtc, DateTime.UtcNow))
            {
                await PollAsync();
            }
        }

        private async Task RefreshAsync(ApiClient client)
        {
            // Skipping while a refresh is running keeps ticks from stacking up overlapping
            // refreshes.
            if (refreshing)
            {
                return;
            }
            refreshing = true;
            // The timestamp is captured before the call so that a change afterwards shows that a
            // refresh actually happened.
            DateTime? before = client.LastRefreshUtc;
            try
            {
                await client.RefreshIfDueAsync();
            }
            catch (Exception ex)
            {
                Emit("error", new Dictionary<string, object> { { "message", "Lỗi khi làm mới phiên: " + ex.Message } });
            }
            finally
            {
                refreshing = false;
            }
            // If api was replaced during the await, the results belong to an old client and are
            // dropped. The same happens when the session has ended.
            if (!ReferenceEquals(client, api) || EndExpiredSession())
            {
                return;
            }
            // autoState is emitted only when the refresh error changes, not on every tick.
            if (lastRefreshError != client.RefreshError)
            {
                lastRefreshError = client.RefreshError;
                Emit("autoState", AutoDto());
            }
            if (client.LastRefreshUtc != before)
            {
                // A completed refresh triggers a rescan of the watched files.
                ScanAsync(true);
            }
        }

        private async Task PollAsync()
        {
            if (polling || api == null || EndExpiredSession())
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            // The poll time is recorded before the due entries are checked, so PollDue spaces out
            // polls even when nothing is due.
            lastPollUtc = now;
            List<HistoryEntry> due = AccountEntries().Where(x => x.DueForCheck(now)).ToList();
            if (due.Count > 0)
            {
                await CheckAsync(due);
            }
        }

        private async Task CheckAsync(List<HistoryEntry> entries)
        {
            if (polling)
            {
                return;
            }
            polling = true;
            string error = null;
            List<HistoryEntry> finished = new List<HistoryEntry>();
            try
            {
                foreach (HistoryEntry entry in entries)
                {
                    if (api == null)
                    {
                        break;
                    }
                    // The prior status is captured so that only a change into completed or failed
                    // counts. An entry that was already completed is not cleaned up again, and
                    // OnFailed is not repeated.
                    bool wasCompleted = entry.Status == "completed";
                    bool wasFailed = entry.Status == "failed";
                    try
                    {
                        await api.StatusAsync(entry);
                        if (!wasCompleted && entry.Status == "completed")
                        {
                            finished.Add(entry);
                        }
                        if (!wasFailed && entry.Status == "failed")
                        {
                            OnFailed(entry);
                        }
                    }
                    catch (SessionExpiredException ex)
                    {
                        error = ex.Message;
                        // An expired session makes every further call pointless, so the loop stops
                        // here.
                        break;
                    }
                    catch (ApiException ex)
                    {
                        // Other API errors let the loop go on with the next entry. Only the last
                        // such message is reported in the checked event.
                        error = entry.FileName + ": " + ex.Message;
                    }
                }
            }
            finally
            {
                polling = false;
            }
            // Saving, emitting and cleanup run after the flag is cleared, including when the loop
            // broke early, so entries that were already updated are still kept.
            SaveHistory();
            EmitEntries(entries.ToArray());
            Emit("checked", new Dictionary<string, object> { { "at", Iso(DateTime.UtcNow) }, { "error", error } });
            await DeleteDoneAsync(finished);
            RebuildWatch();
            EndExpiredSession();
        }

        private async Task DeleteDoneAsync(List<HistoryEntry> finished)
        {
            // When both options are set, moving wins: the archive branch is taken and the file is
            // never deleted.
            bool move = settings.MoveAfterDone;
            if (!settings.DeleteAfterDone && !move || finished.Count == 0)
            {
                return;
            }
            List<string> folders = new List<string> { settings.BhytFolder, settings.DichVuFolder, settings.GkskFolder };
            List<string> cleared = new List<string>();
            foreach (HistoryEntry entry in finished)
            {
                // The background task reads a copy, so the work done off the UI thread does not
                // read the live entry.
                HistoryEntry snap = entry.Copy();
                string archive = ArchiveFolderOf(snap.TxnType);
                if (move && string.IsNullOrEmpty(archive))
                {
                    continue;
                }
                string movedTo = null;
                // The result is null when nothing was done (the file is missing or ShouldDelete
                // refused), empty on success, and otherwise an error message.
                string result = await Task.Run(() =>
                {
                    try
                    {
                        if (!File.Exists(snap.FilePath))
                        {
                            return null;
                        }
                        string hash;
                        using (SHA256 sha = SHA256.Create())
                        using (FileStream stream = new FileStream(snap.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The hash is uppercase hex with the dashes removed, 64 characters for
                            // SHA-256, and is compared against the entry by ShouldDelete.
                            hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                        }
                        if (!AutoRules.ShouldDelete(snap, hash, Path.GetDirectoryName(snap.FilePath), folders))
                        {
                            return null;
                        }
                        if (move)
                        {
                            movedTo = AutoRules.MoveToArchive(snap.FilePath, archive);
                            return "";
                        }
                        // A non-null return from RecycleBin.Delete is passed through as the error
                        // text. Null becomes the empty success marker.
                        return RecycleBin.Delete(snap.FilePath) ?? "";
                    }
                    catch (Exception ex)
                    {
                        return (move ? "Không chuyển được file vào thư mục lưu trữ: " : "Không xóa được file: ") + ex.Message;
                    }
                });
                if (result != null)
                {
                    if (result.Length == 0)
                    {
                        cleared.Add(snap.FilePath);
                        if (movedTo != null)
                        {
                            // A moved file keeps its history entry, which is repointed to the
                            // archive path. A deleted file gets DeletedAt instead.
                            entry.FilePath = movedTo;
                        }
                        else
                        {
                            entry.DeletedAt = DateTime.UtcNow;
                        }
                    }
                    else
                    {
                        // Failures are kept per file path and hash, so the note stays attached to
                        // this exact file version.
                        fileNotes[entry.FilePath + "|" + entry.Sha256] = result;
                    }
                }
            }
            SaveHistory();
            EmitEntries(finished.ToArray());
            if (cleared.Count > 0)
            {
                // Cleared paths are compared case-insensitively, matching Windows file names,
                // before the watch list is rebuilt.
                lastFiles = lastFiles.Where(f => !cleared.Contains(f.Path, StringComparer.OrdinalIgnoreCase)).ToList();
                RebuildWatch();
            }
        }

        private async Task<object> DetailAsync(string id)
        {
            HistoryEntry entry = AccountEntries().FirstOrDefault(x => x.Id == id);
            if (entry == null)
            {
                throw new ArgumentException("Không còn lần gửi này trong lịch sử.");
            }
            // A completed checkup entry already holds its items, so no request is made.
            if (entry.TxnType == TxnGksk && entry.Status == "completed")
            {
                return new Dictionary<string, object> { { "entry", Dto(entry) }, { "items", entry.GkskItems() }, { "note", null } };
            }
            List<Dictionary<string, object>> items = null;
            string note = null;
            // Entries the service never received, or a missing session, return with null items and
            // no note.
            if (entry.IsReceived() && api != null)
            {
                try
                {
                    bool wasCompleted = entry.Status == "completed";
                    bool wasFailed = entry.Status == "failed";
                    items = await api.StatusAsync(entry);
                    if (!wasFailed && entry.Status == "failed")
                    {
                        OnFailed(entry);
                    }
                    SaveHistory();
                    EmitEntries(entry);
                    if (!wasCompleted && entry.Status == "completed")
                    {
                        // Cleanup runs only after the new status has been saved and emitted, and
                        // only on the transition into completed, just like in CheckAsync.
                        await DeleteDoneAsync(new List<HistoryEntry> { entry });
                    }
                    if (entry.Status != "completed" && entry.Status != "failed")
                    {
                        note = "Máy chủ chưa xử lý xong file này, mở lại sau ít giây.";
                    }
                }
                catch (ApiException ex)
                {
                    // An API error is shown as the note instead of failing the whole detail
                    // request.
                    note = ex.Message;
                }
            }
            return new Dictionary<string, object> { { "entry", Dto(entry) }, { "items", items }, { "note", note } };
        }
    }
}
