/*
 * Builds the window and holds the state that the other HostForm parts share: the WebView2 that
 * fills the window, the tray icon with its menu, the scan, poll and tray timers, and the stores
 * under Program.DataDir (settings, history day files, the sent ledger). Attach hands a signed-in
 * client its hooks and starts the timers; EndExpiredSession ends a lapsed session locally as
 * logout does. Serve answers the page's requests from the embedded ui/ files.
 */
namespace SysaRio;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class HostForm : Form
{
    const string TxnBhyt = Kinds.Bhyt;
    const string TxnDichVu = Kinds.DichVu;
    const string TxnGksk = Kinds.Gksk;
    /// <summary>Địa chỉ mẫu hiện trên ô máy chủ khi chưa đăng nhập lần nào.</summary>
    const string DefaultBaseUrl = "https://maychu.example";

    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    readonly WebView2 web;
    readonly NotifyIcon tray;
    readonly System.Windows.Forms.Timer autoTimer = new System.Windows.Forms.Timer();
    readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer { Interval = 10000 };
    readonly System.Windows.Forms.Timer trayTimer = new System.Windows.Forms.Timer { Interval = 30000 };

    readonly SecureStore<Settings> settingsStore;
    readonly SecureStore<SentLedger> ledgerStore;
    readonly HistorySaver saver;
    readonly FolderScanner scanner = new FolderScanner();
    Settings settings;
    HistoryData history;
    SentLedger ledger;
    ApiClient api;
    UpdateInfo update;
    Task<string> pendingLedgerSave = Task.FromResult<string>(null);

    // Đường dẫn file và thư mục người dùng đã chọn qua công cụ lần chạy này.
    readonly HashSet<string> offeredPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> offeredFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    List<WatchedFile> lastFiles = new List<WatchedFile>();
    List<WatchItem> watchItems = new List<WatchItem>();
    Dictionary<string, string> folderErrors = new Dictionary<string, string>();
    readonly Dictionary<string, string> fileNotes = new Dictionary<string, string>();
    HashSet<string> scanKeys;
    Dictionary<string, object> lastScan;
    string lastWatchJson, lastRefreshError, pauseReason, notice, currentPath;
    DateTime nextScanUtc, lastPollUtc;
    DateTime? remindedFor;
    int autoDone, autoTotal, lastBatchSent;
    bool sending, autoRunning, stopRequested, autoYield, manualQueued, eligibleBusy;
    bool scanning, reading, rescanPending, polling, refreshing, sessionDirty;
    bool ledgerSaving, ledgerAgain, webStarted, exiting, trayHintShown, startHidden;

    internal HostForm(bool tray, EventWaitHandle showSignal)
    {
        Text = Program.Title;
        Icon = SystemIcons.Application;
        ClientSize = new Size(1200, 800);
        startHidden = tray;
        web = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(web);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Mở cửa sổ", null, (s, a) => ShowForm(true));
        menu.Items.Add("Thoát", null, (s, a) => ExitApp());
        this.tray = new NotifyIcon { Icon = SystemIcons.Application, Text = Program.Title, ContextMenuStrip = menu, Visible = true };
        this.tray.DoubleClick += (s, a) => ShowForm(true);

        autoTimer.Tick += OnScanTimer;
        pollTimer.Tick += OnTickTimer;
        trayTimer.Tick += OnRefreshTray;
        trayTimer.Start();
        HandleCreated += OnStartWeb;
        FormClosing += OnFormClosing;
        FormClosed += OnFormClosed;

        settingsStore = new SecureStore<Settings>(Path.Combine(Program.DataDir, "settings.dat"));
        settings = settingsStore.Load();
        if (settings.DropPassword()) TrySave(settingsStore, settings);
        saver = new HistorySaver(Path.Combine(Program.DataDir, "history"),
            new SecureStore<HistoryData>(Path.Combine(Program.DataDir, "history.dat")),
            new SecureStore<HistoryData>(Path.Combine(Program.DataDir, "sending.dat")),
            new SecureStore<StatsArchive>(Path.Combine(Program.DataDir, "stats.dat")));
        history = saver.Load();
        saver.Failed = error => { if (IsHandleCreated) BeginInvoke((Action)(() => ReportSaveError(error))); };
        ledgerStore = new SecureStore<SentLedger>(Path.Combine(Program.DataDir, "sent.dat"));
        bool seed = !File.Exists(ledgerStore.FilePath);
        ledger = ledgerStore.Load();
        if (seed)
        {
            SeedLedger();
            TrySave(ledgerStore, ledger);
        }
        RunAtStartup.Repair();
        UpdateTray();

        if (showSignal != null)
            new Thread(() =>
            {
                while (showSignal.WaitOne())
                    if (IsHandleCreated) BeginInvoke((Action)(() => ShowForm(true)));
            }) { IsBackground = true }.Start();
    }

    /// <summary>--tray: lần hiện đầu tiên chỉ tạo handle, trang vẫn nạp sau cửa sổ ẩn.</summary>
    protected override void SetVisibleCore(bool value)
    {
        if (startHidden)
        {
            startHidden = false;
            value = false;
            if (!IsHandleCreated) CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    void Attach(ApiClient client)
    {
        api = client;
        client.Sending = MarkSendingAsync;
        client.Delay = WaitAsync;
        client.Refreshed = () => { sessionDirty = true; return Task.FromResult<string>(null); };
        pollTimer.Start();
        RescheduleAuto();
        ScanAsync(true);
    }

    /// <summary>Phiên đã hết hạn thì kết thúc tại máy như đăng xuất (không gọi máy chủ) và báo trang.</summary>
    bool EndExpiredSession()
    {
        if (api == null || !api.SessionExpired) return false;
        api = null;
        pollTimer.Stop();
        DropWatch();
        settings.ClearSession();
        TrySave(settingsStore, settings);
        UpdateTray();
        var state = State();
        state["loginError"] = ApiClient.SessionExpiredMessage;
        Emit("state", state);
        return true;
    }

    void RequireLogin(bool endExpired)
    {
        if ((endExpired && EndExpiredSession()) || api == null)
            throw new ApiException(ApiClient.SessionExpiredMessage);
    }

    static string TrySave<T>(SecureStore<T> store, T value) where T : class, new()
    {
        try { return store.TrySave(value); }
        catch (System.Security.Cryptography.CryptographicException e) { return e.Message; }
    }

    SentLedger LedgerSnapshot()
    {
        return new SentLedger { Items = ledger.Items.ToList() };
    }

    void SaveHistory()
    {
        saver.SaveAsync();
    }

    void Balloon(string text)
    {
        tray.ShowBalloonTip(8000, Program.Title, text, ToolTipIcon.Info);
    }

    void UpdateTray()
    {
        string state = !settings.AutoSend ? "tắt"
            : AutoReason() != null ? "tạm dừng"
            : autoTotal > 0 ? "đang gửi " + autoDone + "/" + autoTotal
            : nextScanUtc > DateTime.MinValue ? "quét lúc " + nextScanUtc.ToLocalTime().ToString("HH:mm")
            : "bật";
        tray.Text = "SysaRio – Tự gửi: " + state;
    }

    void ShowForm(bool activate)
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (activate) Activate();
    }

    void ExitApp()
    {
        exiting = true;
        Close();
    }

    string RequiredUpdateMessage()
    {
        return "Cần cập nhật lên bản " + update.Minimum.ToString(3) + " trở lên để dùng tiếp (đang dùng bản "
            + Updates.Current.ToString(3) + "). Tải bản mới rồi mở lại công cụ.";
    }

    /// <summary>Trả file trong ui/ (tài nguyên nhúng) cho https://ui.sysario.invalid/...; còn lại 404.</summary>
    CoreWebView2WebResourceResponse Serve(CoreWebView2Environment env, string uri)
    {
        const string root = "https://ui.sysario.invalid/";
        string path = uri.StartsWith(root, StringComparison.Ordinal) ? new Uri(uri).AbsolutePath.TrimStart('/') : "";
        byte[] body = path.Length == 0 ? null : Program.ReadResource("ui/" + path);
        if (body == null || !ContentTypes.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out string type))
            return env.CreateWebResourceResponse(null, 404, "Not Found", "");
        return env.CreateWebResourceResponse(new MemoryStream(body), 200, "OK", "Content-Type: " + type);
    }
}
