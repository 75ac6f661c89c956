/*
 * Hosts the clinic tool's web interface inside WebView2 and bridges it to native code.
 * StartWebViewAsync builds a locked-down browser whose requests to one fake HTTPS host are
 * answered by Serve, and page messages go to OnMessageAsync. Replies return as JSON through Post
 * and Emit, with history rows reshaped by Dto and dropped files inspected off the UI thread by
 * FileInfos. Closing either hides the window to the tray or saves the session, flushes queued
 * history saves and waits for the ledger save before the window goes away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SysaRio
{
    /// <summary>
    /// The whole window is one WebView2 loaded from a fake HTTPS host. Native code
    /// answers its resource requests.
    /// </summary>
    internal partial class HostForm : Form
    {
        /// <summary>
        /// Maps a served file's extension to its Content-Type header. Text types carry
        /// charset=utf-8, and an extension not listed has no entry.
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            {".html", "text/html; charset=utf-8"},
            {".js", "text/javascript; charset=utf-8"},
            {".css", "text/css; charset=utf-8"},
            {".woff2", "font/woff2"},
            {".woff", "font/woff"},
            {".svg", "image/svg+xml"}
        };

        // ------------------------------------------------------------- serialising
        // JS gets camelCase properties; the stored history keeps its schema.
        private Dictionary<string, object> Dto(HistoryEntry e)
        {
            // The sending flag is true only while a send is running and this row is the in-flight
            // placeholder (HTTP status 0 with the sending message), the same test IsSubmitting
            // makes.
            return new Dictionary<string, object>
            {
                {"id", e.Id},
                {"filePath", e.FilePath},
                {"txnType", e.TxnType},
                {"senderId", e.SenderId},
                {"msgId", e.MsgId},
                {"sentAt", Iso(e.SentAt)},
                {"httpStatus", e.HttpStatus},
                {"resCode", e.ResCode},
                {"resMsg", e.ResMsg},
                {"submissionId", e.SubmissionId},
                {"hosoTotal", e.HosoTotal},
                {"status", e.Status},
                {"accepted", e.Accepted},
                {"rejected", e.Rejected},
                {"skipped", e.Skipped},
                {"superseded", e.Superseded},
                {"processedAt", VnIso(e.ProcessedAt)},
                {"sending", sending && e.HttpStatus == 0 && e.ResMsg == "Đang gửi…"},
                {"auto", e.Auto},
                {"deletedAt", e.DeletedAt.HasValue ? Iso(e.DeletedAt.Value) : null}
            };
        }

        private static string Iso(DateTime utc)
        {
            // SpecifyKind only relabels the value and does not convert it, so the input must
            // already be UTC. The trailing Z is copied as a literal, giving a time part such as
            // T08:30:05.120Z.
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private static string VnIso(string value)
        {
            DateTime t;
            // Only text in exactly this layout parses. Null, empty or any other layout returns
            // null, so the page gets null rather than an error.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
            // Appends a fixed +07:00 offset, so a stored 08:30:00 becomes T08:30:00+07:00.
            return t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "+07:00";
        }

        // ------------------------------------------------------------- what's here
        private async Task<Dictionary<string, object>> FileInfosAsync(IList<string> paths)
        {
            // Runs the disk reads on a thread-pool thread so the UI thread stays responsive. The
            // await then resumes on the form's context.
            return await Task.Run(() => FileInfos(paths));
        }
        /// <summary>
        /// Each path is either a folder, whose top-level XML files are taken in case-insensitive
        /// name order, or a single file. Anything not ending in .xml, or no longer on disk, only
        /// raises the skipped count.
        /// </summary>
        private static Dictionary<string, object> FileInfos(IEnumerable<string> paths)
        {
            var files = new List<object>();
            var skipped = 0;
            foreach (var path in paths)
            {
                IEnumerable<string> children;
                if (Directory.Exists(path))
                {
                    // On Windows the *.xml pattern can also match longer extensions that begin
                    // with xml. The extension check below rejects those and counts them as
                    // skipped.
                    children = Directory.GetFiles(path, "*.xml").OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    children = new[] { path };
                }
                foreach (var file in children)
                {
                    if (!string.Equals(Path.GetExtension(file), ".xml", StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                    {
                        skipped += 1;
                        continue;
                    }
                    var size = new FileInfo(file).Length;
                    int[] counts = null;
                    string kind = null;
                    string gkskProblem = null;
                    try
                    {
                        // A file the size check rejects is never read, so it has no counts and no
                        // kind, only a problem text.
                        if (!Envelope.TooLarge(size))
                        {
                            var bytes = File.ReadAllBytes(file);
                            string gkskDetail;
                            counts = Envelope.CountBhytCards(bytes);
                            gkskProblem = Envelope.CheckGksk(bytes, out gkskDetail);
                            // A file with card counts is kcb. Without counts it is gksk only when
                            // CheckGksk reports no problem, otherwise kind stays null.
                            kind = counts != null ? "kcb" : gkskProblem == null ? "gksk" : null;
                        }
                        else
                        {
                            gkskProblem = "file quá 1 MB";
                        }
                    }
                    catch (IOException e) { gkskProblem = e.Message; }
                    catch (UnauthorizedAccessException e) { gkskProblem = e.Message; }
                    files.Add(new Dictionary<string, object>
                    {
                        {"path", file},
                        {"size", size},
                        {"hoso", counts == null ? null : (object)counts[0]},
                        {"cards", counts == null ? null : (object)counts[1]},
                        {"kind", kind},
                        {"gkskProblem", gkskProblem}
                    });
                }
            }
            return new Dictionary<string, object>
            {
                {"files", files},
                {"skipped", skipped}
            };
        }
        // --------------------------------------------------------------- messaging
        private void Emit(string name, object data)
        {
            // Every push to the page uses this shape: type is event, with the event name and its
            // payload.
            Post(new Dictionary<string, object> { {"type", "event"}, {"name", name}, {"data", data} });
        }
        private void Post(object message)
        {
            try
            {
                // Before the WebView2 core exists the message is silently dropped.
                if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
            }
            catch (InvalidOperationException) { }  // window disposed under the send
            catch (COMException) { }               // WebView2 went away under us
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            // Returns null for a null dictionary, a missing key or a null value alike.
            return d != null && d.TryGetValue(key, out value) ? value : null;
        }
        private static string Str(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as string;
        }
        private static IEnumerable<string> Strings(Dictionary<string, object> d, string key)
        {
            var list = Get(d, key) as System.Collections.IEnumerable;
            // A non-list value gives an empty sequence, and non-string items, nulls included, are
            // skipped, so ["a", 3, null] yields only "a".
            return list == null ? Enumerable.Empty<string>() : list.OfType<string>();
        }

        private void ReportSaveError(string error)
        {
            Emit("error", new Dictionary<string, object> { {"message", "Không lưu được lịch sử: " + error} });
        }

        // ---------------------------------------------------------- saving & tray
        private static bool IsSubmitting(HistoryEntry x)
        {
            // The placeholder text must match the one written when a send starts character for
            // character, or the row is not treated as in flight.
            return x.HttpStatus == 0 && x.ResMsg == "Đang gửi…";
        }
        private async void OnTickTimer(object s, EventArgs a)
        {
            await TickAsync();
        }
        private void OnScanTimer(object s, EventArgs a)
        {
            // ScanAsync is started without being awaited, so a later tick can fire while an
            // earlier scan is still running.
            ScanAsync(false);
        }
        private async void OnStartWeb(object s, EventArgs a)
        {
            await StartWebViewAsync();
        }
        private void OnRefreshTray(object s, EventArgs a)
        {
            UpdateTray();
        }
        private void OnFormClosing(object s, FormClosingEventArgs a)
        {
            // Hiding to the tray applies only to a user close, and only when the app is not
            // exiting and both the tray option and auto-send are on. The hint balloon shows once
            // per run.
            if (a.CloseReason == CloseReason.UserClosing && !exiting && settings.ToTray && settings.AutoSend)
            {
                a.Cancel = true;
                Hide();
                if (!trayHintShown)
                {
                    trayHintShown = true;
                    tray.ShowBalloonTip(8000, Program.Title, "Công cụ vẫn chạy để tự gửi. Tắt hẳn: chuột phải biểu tượng → Thoát", ToolTipIcon.Info);
                }
                return;
            }
            // Closing in the middle of a send stops at the current file; ask first.
            if (sending && a.CloseReason == CloseReason.UserClosing &&
                MessageBox.Show("Đang gửi file. Đóng bây giờ sẽ dừng ở file đang gửi; bấm Gửi lại sau để gửi tiếp. Vẫn đóng?",
                    Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                a.Cancel = true;
                // Resetting exiting means the next user close goes back through the tray check
                // instead of exiting.
                exiting = false;
                return;
            }
            // Keep the session gathered since the last save.
            if (sessionDirty && api != null && settings.Token != null)
            {
                // The session is copied into the settings only if it changed and a token is held.
                api.CopySessionTo(settings);
                TrySave(settingsStore, settings);
            }
            // Let queued history saves reach the disk.
            saver.Flush(TimeSpan.FromSeconds(10));
            // The ledger can still be mid-write from an earlier save.
            try { pendingLedgerSave.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
            // The ledger changed again after that save began: save once more.
            if (ledgerAgain && pendingLedgerSave.IsCompleted) TrySave(ledgerStore, LedgerSnapshot());
        }

        private void OnFormClosed(object s, FormClosedEventArgs a)
        {
            // Hiding the icon before disposing keeps it from lingering in the notification area.
            tray.Visible = false;
            tray.Dispose();
        }

        // ----------------------------------------------------------- webview setup
        private async Task StartWebViewAsync()
        {
            // The flag is set before the first await, so a second call while setup is pending
            // returns at once and setup runs once.
            if (webStarted) return;
            webStarted = true;
            try
            {
                // The browser profile lives beside the app's own data.
                var dataDir = Path.Combine(Program.DataDir, "WebView2");
                var options = new CoreWebView2EnvironmentOptions();
                options.Language = "vi-VN";
                var env = await CoreWebView2Environment.CreateAsync(null, dataDir, options);
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                var ws = core.Settings;
                ws.AreDevToolsEnabled = false;
                ws.AreDefaultContextMenusEnabled = false;
                ws.AreBrowserAcceleratorKeysEnabled = false;
                ws.IsStatusBarEnabled = false;
                ws.IsZoomControlEnabled = false;
                ws.AreHostObjectsAllowed = false;
                ws.IsPasswordAutosaveEnabled = false;
                ws.IsGeneralAutofillEnabled = false;
                ws.IsBuiltInErrorPageEnabled = false;

                // The .invalid top-level domain is reserved and never resolves, so every UI
                // request must be answered by the handler below.
                core.AddWebResourceRequestedFilter("https://ui.sysario.invalid/*", CoreWebView2WebResourceContext.All);
                // Serve builds each response from the same environment that created the view.
                core.WebResourceRequested += (o, e) => e.Response = Serve(env, e.Request.Uri);

                // The UI is entirely local; nothing it triggers should leave the machine
                // except a user-confirmed send.
                core.NavigationStarting += (o, e) => { if (!e.Uri.StartsWith("https://ui.sysario.invalid/", StringComparison.Ordinal)) e.Cancel = true; };
                // Popups are swallowed, downloads cancelled and every permission request denied,
                // so the page cannot open windows or reach devices.
                core.NewWindowRequested += (o, e) => e.Handled = true;
                core.DownloadStarting += (o, e) => e.Cancel = true;
                core.PermissionRequested += (o, e) => e.State = CoreWebView2PermissionState.Deny;

                // Page messages are handled asynchronously on the UI thread, so several can be in
                // progress at once.
                core.WebMessageReceived += async (o, e) => await OnMessageAsync(e);
                core.ProcessFailed += (o, e) =>
                {
                    // With the browser process gone the view cannot recover, so the app tells the
                    // user and exits.
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    {
                        MessageBox.Show("Phần hiển thị giao diện bị tắt đột ngột. Mở lại công cụ để tiếp tục; lịch sử đã lưu không mất.",
                            Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        ExitApp();
                        return;
                    }
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                        e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    {
                        // A crashed or hung renderer is reloaded from the local host, and native
                        // state in this form survives the reload.
                        core.Reload();
                    }
                };

                // Loads the entry page through the same fake host, so the handler serves it too.
                core.Navigate("https://ui.sysario.invalid/index.html");
            }
            catch (Exception ex)
            {
                // Any setup failure is shown to the user and ends the app, since there is no
                // interface without the view.
                MessageBox.Show("Không mở được giao diện: " + ex.Message, Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitApp();
            }
        }
    }
}
