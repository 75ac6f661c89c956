/*
 * Runs the commands that the hosted web page posts and answers each one with a reply message.
 * OnMessageAsync drops messages from other origins and parses the JSON. It sends "drop" to
 * ReadBackAsync with the attached file paths and every other command through HandleAsync, then
 * posts {type: "reply", id, ok, result, error}. The handlers share form state with the rest of the
 * partial class: api, the sending, autoRunning and polling flags, stopRequested, watchItems,
 * offeredPaths and settings. An ApiException or ArgumentException message is passed to the page
 * unchanged, while any other exception gets the prefix "Lỗi: ".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace SysaRio
{
    // Giao diện web gọi xuống đây qua window.chrome.webview; việc nhận file,
    // gửi và quét thư mục chạy trong HostForm.
    internal partial class HostForm : Form
    {
        // Lệnh từ giao diện → mỗi lệnh trả lời {id, ok, result|error}.
        private async Task OnMessageAsync(CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The ordinal prefix check includes the trailing slash, so only pages under exactly
            // this origin are answered; a message from any other source gets no reply at all.
            if (!e.Source.StartsWith("https://ui.sysario.invalid/", StringComparison.Ordinal)) return;
            Dictionary<string, object> msg;
            // JavaScriptSerializer throws ArgumentException on malformed JSON, and a payload that
            // is not an object (an array or a bare string) becomes null after the cast. Both cases
            // return without a reply.
            try { msg = json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
            catch (ArgumentException) { return; }
            if (msg == null) return;
            // The id is echoed back as it arrived, whatever its type, so the page can pair the
            // reply with its pending request.
            var id = Get(msg, "id");
            var cmd = Get(msg, "cmd") as string;
            // When args is missing or is not an object, an empty dictionary is used, so handlers
            // can read from it without null checks.
            var args = Get(msg, "args") as Dictionary<string, object> ?? new Dictionary<string, object>();
            object result = null;
            string error = null;
            try
            {
                if (cmd == "drop")
                {
                    // Kéo-thả vào vùng file: đường dẫn lấy từ các CoreWebView2File
                    // đi kèm thông điệp.
                    result = await ReadBackAsync(e.AdditionalObjects
                        .OfType<CoreWebView2File>().Select(f => f.Path).ToList());
                }
                else result = await HandleAsync(cmd, args);
            }
            catch (ApiException ex) { error = ex.Message; }
            catch (ArgumentException ex) { error = ex.Message; }
            catch (Exception ex) { error = "Lỗi: " + ex.Message; }
            // Once a message has parsed, a reply is always posted, even after a failure. ok is
            // true exactly when error is null, and result stays null on failure.
            Post(new Dictionary<string, object> {
                { "type", "reply" }, { "id", id }, { "ok", error == null },
                { "result", result }, { "error", error }
            });
        }

        /// <summary>
        /// Returns the value for the reply's result. send, resend, scanNow and sendNow start their
        /// work and return null without waiting for it to finish.
        /// </summary>
        private async Task<object> HandleAsync(string cmd, Dictionary<string, object> args)
        {
            switch (cmd)
            {
                case "init":
                    return await RestoreSessionAsync();

                case "login":
                    await LoginAsync(Str(args, "baseUrl"), Str(args, "username"), Str(args, "password"),
                        (Get(args, "remember") as bool?) == true);
                    return State();

                case "logout":
                    // A manual batch blocks logout. During auto-send, logout instead asks the
                    // batch to stop and waits for it.
                    if (sending && !autoRunning)
                        throw new ApiException("Đang gửi file, chờ lượt gửi xong hoặc bấm Dừng.");
                    if (autoRunning)
                    {
                        stopRequested = true;
                        // The loop waits at most 150 × 200 ms = 30 s. If sending is still true
                        // after that, logout fails before any session state has been changed.
                        for (int i = 0; sending && i < 150; i++) await Task.Delay(200);
                        if (sending) throw new ApiException("Đang gửi file, thử đăng xuất lại sau ít giây.");
                    }
                    // api is cleared, the poll timer stopped and the folder watch dropped before
                    // the server logout is awaited. This stops other commands from using the
                    // ending session during that await.
                    var logoutApi = api;
                    api = null;
                    pollTimer.Stop();
                    DropWatch();
                    if (logoutApi != null) await logoutApi.LogoutAsync();
                    settings.ClearSession();
                    {
                        // If the cleared session cannot be saved, logout still succeeds, and
                        // notice carries the problem so the page can show it.
                        var logoutProblem = TrySave(settingsStore, settings);
                        if (logoutProblem != null)
                            notice = "Đã đăng xuất nhưng chưa xóa được phiên đăng nhập đã giữ trên máy (" +
                                logoutProblem + "). Đăng nhập rồi đăng xuất lại sau ít phút.";
                    }
                    // The update check runs again against the saved base URL, this time with null
                    // as the second argument.
                    update = await Updates.CheckAsync(settings.BaseUrl, null);
                    return State();

                case "pickFiles":
                {
                    // Mở hộp thoại chọn file rồi trả thông tin file về trang.
                    var prompt = Kinds.Of(Str(args, "txn")) == TxnGksk
                        ? "Chọn file XML giấy KSK lái xe đã ký" : "Chọn file XML GIAMDINHHS";
                    string[] picked;
                    using (var dlg = new OpenFileDialog
                    {
                        Filter = "File XML (*.xml)|*.xml|Tất cả file (*.*)|*.*",
                        Multiselect = true, Title = prompt
                    })
                    {
                        // A cancelled dialog gives an empty array, which still goes through
                        // ReadBackAsync.
                        picked = dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileNames : new string[0];
                    }
                    return await ReadBackAsync(picked);
                }

                case "send":
                    RequireLogin(true);
                    // A missing or non-list "files" value gives an empty batch, and list items
                    // that are not objects are skipped.
                    var preparedFiles = (Get(args, "files") as IEnumerable ?? new object[0])
                        .OfType<Dictionary<string, object>>().Select(HistoryEntry.Prepared).ToList();
                    // Every path must already be in offeredPaths. One unknown path rejects the
                    // whole batch before anything starts.
                    if (preparedFiles.Any(x => !offeredPaths.Contains(x.FilePath)))
                        throw new ArgumentException("Có file không được chọn qua công cụ. Chọn lại file rồi gửi.");
                    StartBatch(preparedFiles, false, false);
                    return null;

                case "resend":
                    RequireLogin(true);
                    // Ids that match no entry from AccountEntries are ignored. The matching
                    // entries are sent oldest first by SentAt, whatever order the ids came in.
                    var ids = new HashSet<string>(Strings(args, "ids"));
                    StartBatch(AccountEntries().Where(x => ids.Contains(x.Id))
                        .OrderBy(x => x.SentAt).ToList(), true, false);
                    return null;

                case "scanNow":
                    // The command fails when EndExpiredSession reports true or when nobody is
                    // logged in.
                    if (EndExpiredSession() || api == null)
                        throw new ApiException(ApiClient.SessionExpiredMessage);
                    // ScanAsync is not awaited, so the reply goes back before the scan finishes.
                    ScanAsync(true);
                    return null;

                case "sendNow":
                {
                    RequireLogin(true);
                    var targetPath = Str(args, "path");
                    // Paths are compared case-insensitively, and the first match in watchItems is
                    // taken.
                    var item = watchItems.FirstOrDefault(i => string.Equals(i.File.Path, targetPath, StringComparison.OrdinalIgnoreCase));
                    // The file currently being sent is rejected first, whatever its state in
                    // watchItems.
                    if (currentPath != null && string.Equals(currentPath, targetPath, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("File này đang được gửi.");
                    if (item == null)
                        throw new ArgumentException("File không còn trong thư mục theo dõi. Bấm Quét ngay rồi thử lại.");
                    // File Cũ chưa bấm gửi vẫn gửi được ngay.
                    var itemOld = item.State == AutoRules.Skip && item.File.Reason == AutoRules.ReasonOld;
                    // Only the states new, retry and action can be sent now, plus skip when the
                    // reason is old. For example, skip with any other reason is refused.
                    if (item.State != AutoRules.New && item.State != AutoRules.Retry && item.State != AutoRules.Action && !itemOld)
                        throw new ArgumentException("File này chưa gửi được ngay lúc này.");
                    var prepared = item.Latest;
                    // An existing history entry gets its FilePath set to the watched file's path
                    // and is sent with the second flag true. Without one, a fresh entry is built
                    // from the path and TxnType and the flag is false.
                    if (prepared != null) prepared.FilePath = item.File.Path;
                    StartBatch(new List<HistoryEntry> { prepared ?? new HistoryEntry {
                        FilePath = item.File.Path, TxnType = item.File.TxnType
                    } }, prepared != null, false);
                    return null;
                }

                case "sendEligible":
                    return await SendEligibleAsync();

                case "setAutoSend":
                    return SetAutoSend((Get(args, "on") as bool?) == true);

                case "getSettings":
                    return SettingsDto();

                case "pickFolder":
                {
                    var txn = Kinds.Of(Str(args, "txn"));
                    var archive = (Get(args, "archive") as bool?) == true;
                    // The dialog starts at the configured folder only when that folder still
                    // exists.
                    var current = archive ? ArchiveFolderOf(txn) : WatchFolderOf(txn);
                    using (var dlg = new FolderBrowserDialog
                    {
                        Description = (archive ? "Chọn thư mục lưu trữ " : "Chọn thư mục ") +
                            (txn == TxnGksk ? "giấy KSK lái xe" : (txn == TxnDichVu ? "hồ sơ KCB dịch vụ" : "hồ sơ KCB BHYT")),
                        ShowNewFolderButton = archive
                    })
                    {
                        if (!string.IsNullOrEmpty(current) && Directory.Exists(current))
                            dlg.SelectedPath = current;
                        if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                        // If normalizing gives null, the command returns null, the same as a
                        // cancelled dialog.
                        var chosen = SettingsRules.NormalizeFolder(dlg.SelectedPath);
                        if (chosen == null) return null;
                        // The chosen folder is recorded in offeredFolders before its path is
                        // returned to the page.
                        offeredFolders.Add(chosen);
                        return new Dictionary<string, object> { { "path", chosen } };
                    }
                }

                case "saveSettings":
                    return SaveSettings(args);

                case "watchList":
                    return WatchDto();

                case "stats":
                    return StatsDto(Str(args, "txn"), Str(args, "auto"), Str(args, "range"));

                case "stop":
                    // This only sets the flag for running work to notice and replies at once.
                    stopRequested = true;
                    return null;

                case "openUpdate":
                    // Only the URL obtained from the update check is opened, so the command fails
                    // when no update was found.
                    if (update == null || update.Url == null) throw new ArgumentException("Chưa có link tải bản mới.");
                    Process.Start(update.Url);
                    return null;

                case "openGuide":
                    // Mở trang Hướng dẫn đúng phần vừa bấm trên phần mềm.
                    Process.Start(GuideRules.Url(settings.BaseUrl ?? DefaultBaseUrl, Str(args, "topic")));
                    return null;

                case "check":
                    if (EndExpiredSession() || api == null)
                        throw new ApiException(ApiClient.SessionExpiredMessage);
                    var checkIds = new HashSet<string>(Strings(args, "ids"));
                    // Chờ lượt quét trước còn chạy rồi mới xếp lượt, để bấm Tải lại
                    // ngay sau khi gửi vẫn thấy file mới làm xong.
                    for (int i = 0; polling && i < 75; i++) await Task.Delay(200);
                    if (polling) throw new ApiException("Đang tra trạng thái, thử lại sau ít giây.");
                    // Of the selected ids, only entries whose IsReceived is true are checked; the
                    // others are skipped silently.
                    await CheckAsync(AccountEntries().Where(x => checkIds.Contains(x.Id) && x.IsReceived()).ToList());
                    return null;

                case "detail":
                    return await DetailAsync(Str(args, "id"));

                default:
                    // A missing or unknown cmd lands here, and its message goes back as the
                    // reply's error.
                    throw new ArgumentException("Lệnh không hợp lệ.");
            }
        }

    }
}
