/*
 * Runs one folder scan pass: it reads the configured folders on a worker thread, refreshes the
 * file list and prunes the ledger of sent files. When automatic sending is on and allowed, it then
 * sends the queued files as one batch and arms the timer for the next pass. The scanning, reading
 * and sending flags stop passes from overlapping. A user request that arrives during a pass is
 * kept in rescanPending and replayed once the pass ends. ReadBackAsync gathers file details off
 * the UI thread and records each returned path as offered.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SysaRio
{
    internal partial class HostForm : Form
    {
        /// <summary>
        /// user marks a manual scan; a timer-driven pass that meets a send in progress is pushed
        /// back one minute instead of running.
        /// </summary>
        public async Task ScanAsync(bool user)
        {
            if (api == null) return;
            if (scanning)
            {
                // A manual request during a pass is not dropped: the finally block of the running
                // pass starts it again.
                if (user) rescanPending = true;
                return;
            }
            if (!user && sending)
            {
                ArmTimer(TimeSpan.FromMinutes(1));
                return;
            }

            // The client is captured so ReadFoldersAsync can tell whether a logout or a new login
            // replaced api while the folders were being read.
            ApiClient client = api;
            TimeSpan wait = TimeSpan.FromMinutes(settings.Interval);
            bool refile = false, waiting = false;
            scanning = true;
            try
            {
                // Stopping the timer keeps it from firing another pass mid-run; the finally block
                // re-arms it whenever api is still set.
                autoTimer.Stop();
                // A folder read already under way gets up to five seconds to finish.
                for (int tries = 0; reading && tries < 50; tries++) await Task.Delay(100);
                bool? folders = await ReadFoldersAsync(client);
                // null means another read still held the reading flag after the wait, so the pass
                // is queued again; false means the session changed and the results were discarded.
                if (folders == null) { rescanPending = true; return; }
                if (folders == false) return;

                if (settings.AutoSend && AutoReason() == null)
                {
                    // A batch started elsewhere is still in flight, so the next pass is forced to
                    // one minute whatever the queue holds.
                    if (sending) { wait = TimeSpan.FromMinutes(1); refile = true; }
                    else
                    {
                        List<WatchItem> pending = AutoRules.Queue(watchItems, DateTime.UtcNow);
                        if (pending.Count > 0)
                        {
                            List<HistoryEntry> entries = new List<HistoryEntry>();
                            foreach (WatchItem item in pending) entries.Add(AutoRules.EntryFor(item));
                            bool ran = await RunBatchAsync(entries, true, true);
                            // waiting is true only when the last batch sent at least one file, and
                            // it feeds NextScanDelay.
                            waiting = lastBatchSent > 0;
                            if (ran) wait = TimeSpan.FromMinutes(1);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Emit("error", new Dictionary<string, object> { { "message", "Lượt quét thư mục lỗi: " + e.Message } });
            }
            finally
            {
                scanning = false;
                // refile overrides the computed delay; otherwise AutoRules picks the delay from
                // the current items, the base wait and waiting.
                if (api != null) ArmTimer(refile ? wait : AutoRules.NextScanDelay(watchItems, DateTime.UtcNow, wait, waiting));
                if (rescanPending) { rescanPending = false; ScanAsync(true); }
            }
        }

        /// <summary>
        /// Returns true after applying results, false when api changed during the read, and null
        /// when another read is already running.
        /// </summary>
        private async Task<bool?> ReadFoldersAsync(ApiClient client)
        {
            if (reading) return null;                 // the pass before is still live
            reading = true;                           // ...until the finally clears it
            try
            {
                List<KeyValuePair<string, string>> folders = new List<KeyValuePair<string, string>>();
                if (!string.IsNullOrEmpty(settings.BhytFolder))    folders.Add(new KeyValuePair<string, string>(TxnBhyt, settings.BhytFolder));
                if (!string.IsNullOrEmpty(settings.DichVuFolder))  folders.Add(new KeyValuePair<string, string>(TxnDichVu, settings.DichVuFolder));
                if (!string.IsNullOrEmpty(settings.GkskFolder))    folders.Add(new KeyValuePair<string, string>(TxnGksk, settings.GkskFolder));

                // Both times are taken once, so every folder is judged against the same window.
                DateTime since = SinceLocal();
                DateTime nowLocal = DateTime.Now;
                List<WatchedFile> found = new List<WatchedFile>();
                Dictionary<string, string> errors = new Dictionary<string, string>();
                // Reading the folders off the UI thread keeps the window free.
                await Task.Run(() =>
                {
                    // A failing folder records its error under its transaction key and does not
                    // stop the other folders; IO errors keep their own message.
                    foreach (KeyValuePair<string, string> f in folders)
                        try { found.AddRange(scanner.Scan(f.Value, f.Key, since, nowLocal)); }
                        catch (IOException e) { errors[f.Key] = e.Message; }
                        catch (Exception e) { errors[f.Key] = AutoRules.FolderReason(e); }
                });
                if (api != client) return false;      // logged out while reading, or relogged in

                lastFiles = found;
                folderErrors = errors;
                // Only when every folder answered: a folder that failed would
                // lose all of its files at once, and each one would be sent again.
                if (errors.Count == 0)
                {
                    int pruned = ledger.Prune(DateTime.UtcNow,
                            found.Where(f => f.Sha256 != null).Select(f => f.Sha256).ToList());
                    if (pruned > 0) SaveLedger();
                }

                HashSet<string> present = new HashSet<string>(found.Select(f => f.Path + "|" + f.Sha256));
                // Notes are keyed by path and hash; those for file versions missing from this
                // listing are removed, so fileNotes only holds files that were just found.
                foreach (string k in fileNotes.Keys.Where(k => !present.Contains(k)).ToList()) fileNotes.Remove(k);

                Reclassify();

                // keys is taken after Reclassify and becomes the baseline for the next pass; on
                // the first pass scanKeys is null, so every item counts as added. Example:
                // previous keys {A,B}, current {A,B,C} gives items 1.
                HashSet<string> keys = new HashSet<string>(watchItems.Select(f => AutoRules.ScanKey(f.File)));
                bool fresh = scanKeys != null;
                List<WatchItem> added = fresh ? watchItems.Where(f => !scanKeys.Contains(AutoRules.ScanKey(f.File))).ToList() : watchItems;
                lastScan = new Dictionary<string, object> { { "at", Iso(DateTime.UtcNow) }, { "items", added.Count },
                    { "fresh", fresh }, { "waiting", added.Count(f => AutoRules.GroupOf(f.State) == "waiting") },
                    { "skipped", added.Count(f => f.State == AutoRules.Skip) } };
                scanKeys = keys;
                EmitWatch();
                return true;
            }
            finally { reading = false; }
        }

        private async Task<Dictionary<string, object>> ReadBackAsync(IList<string> paths)
        {
            if (paths.Count > 0) Emit("reading", new Dictionary<string, object>());
            Dictionary<string, object> r = await Task.Run(() => FileInfos(paths));
            // Each path in the result is added to offeredPaths.
            foreach (Dictionary<string, object> f in (List<object>)r["files"]) offeredPaths.Add((string)f["path"]);
            return r;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FlashInfo
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }
    }
}
