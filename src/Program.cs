/*
 * Starts the uploader once per Windows user and makes sure the WebView2 parts it needs can load
 * before the main window opens. Main claims a per-user mutex. A second launch sets a named event
 * that the running copy is handed, then exits. The first copy creates that event, sets DPI
 * awareness and hooks AssemblyResolve so the two WebView2 managed assemblies come from embedded
 * resources. Run then extracts the native loader into the per-user data folder, confirms a browser
 * runtime is present, and only then starts HostForm with the tray flag and the event.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SysaRio
{
    internal static class Program
    {
        /// <summary>
        /// Used as the caption of every message box the start-up code shows.
        /// </summary>
        public const string Title = "KCB QĐ 3176 – Gửi hồ sơ";
        /// <summary>
        /// Part of the extraction folder name, so loader bytes for different builds never share a
        /// folder.
        /// </summary>
        public const string WebView2Version = "1.0.4258.31";

        /// <summary>
        /// Per-user root for extracted runtime files; it is also shown in the start-up error
        /// message so the user can find it.
        /// </summary>
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaRio");

        /// <summary>
        /// Set only after the extracted loader's bytes match the embedded copy; holding this stream
        /// keeps the file open while the process runs.
        /// </summary>
        internal static FileStream LoaderLock;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // The tray flag is matched case-insensitively anywhere in the arguments and is only
            // passed on to HostForm.
            bool tray = Array.Exists(args, a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
            // One copy per user: the mutex and the show event both embed the user's SID.
            // Mono has no WindowsIdentity.User; the user's name stands in for the SID there.
            string sid;
            try { sid = WindowsIdentity.GetCurrent().User.Value; }
            catch (NotImplementedException) { sid = Environment.UserName; }
            // With initiallyOwned true, owned is true only in the first copy; the using block
            // keeps the mutex until Main returns, which is after the message loop ends.
            using (var mutex = new Mutex(true, @"Global\SysaRio-" + sid, out bool owned))
            {
                string showName = @"Global\SysaRio-Show-" + sid;
                EventWaitHandle showSignal = null;
                if (!owned)
                {
                    // Tell the running copy to raise itself.
                    bool signalled = false;
                    EventWaitHandle show = null;
                    try
                    {
                        // Opening fails when the first copy could not create the event; both
                        // caught exceptions just leave signalled false.
                        if (EventWaitHandle.TryOpenExisting(showName, out show))
                        {
                            show.Set();
                            signalled = true;
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (WaitHandleCannotBeOpenedException) { }
                    finally
                    {
                        show?.Dispose();
                    }
                    // Silence is indistinguishable from a hang when the running copy cannot be signalled.
                    if (!signalled)
                        MessageBox.Show("Công cụ đang mở ở một cửa sổ khác.", Title);
                    // A second copy always exits here, whether or not the signal got through.
                    return;
                }
                try
                {
                    // AutoReset means each Set wakes a single wait, so each extra launch produces
                    // one raise request; if creation throws, showSignal stays null and HostForm
                    // receives null.
                    showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, showName, out _);
                }
                catch (UnauthorizedAccessException) { }
                catch (WaitHandleCannotBeOpenedException) { }

                // Per-monitor V2 awareness; older Windows falls back to system DPI awareness.
                try
                {
                    // The call returns false, or the entry point is missing, on systems without
                    // this API; either way the older system-wide call is used.
                    if (!SetProcessDpiAwarenessContext(new IntPtr(-4)))
                        SetProcessDPIAware();
                }
                catch (EntryPointNotFoundException)
                {
                    SetProcessDPIAware();
                }
                // Must be registered before Run is compiled, because Run refers to WebView2 types
                // that can only be found through this handler.
                AppDomain.CurrentDomain.AssemblyResolve += LoadEmbeddedAssembly;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Unhandled exceptions on the UI thread are shown as an error box instead of
                // ending the process.
                Application.ThreadException += (s, e) =>
                    MessageBox.Show("Lỗi: " + e.Exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);

                Run(tray, showSignal);
            }
        }

        // Kept out of Main so the WebView2 assemblies are resolved only after AssemblyResolve is registered.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(bool tray, EventWaitHandle showSignal)
        {
            try
            {
                // The loader folder must be set before any other WebView2 call; the version query
                // then forces the runtime lookup, so a missing runtime is caught here rather than
                // inside HostForm.
                CoreWebView2Environment.SetLoaderDllFolderPath(ExtractLoader());
                CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // OK opens Microsoft's download page; the tool returns without a window in both
                // cases, so the user must start it again after installing.
                if (MessageBox.Show(
                        "Máy chưa có Microsoft Edge WebView2 Runtime, thành phần Windows mà công cụ" +
                        " cần để hiện giao diện.\n\nBấm OK để mở trang tải của Microsoft (cài theo" +
                        " tài khoản, không cần quyền quản trị), cài xong thì mở lại công cụ.",
                        Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information)
                    == DialogResult.OK)
                    System.Diagnostics.Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                return;
            }
            catch (Exception ex)
            {
                // Covers failures such as ExtractLoader's IOException; showing DataDir points at
                // the folder being written.
                MessageBox.Show(
                    "Không khởi động được công cụ: " + ex.Message + "\n\nThư mục dữ liệu: " + DataDir,
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.Run(new HostForm(tray, showSignal));
        }

        private static Assembly LoadEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            // Returning null for any other name leaves normal assembly probing in charge.
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms")
                return null;
            return Assembly.Load(ReadResource(name + ".dll"));
        }

        private static string ExtractLoader()
        {
            // An ARM64 machine gets the arm64 loader; otherwise process bitness picks x64 or x86.
            string arch = string.Equals(
                Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), "ARM64",
                StringComparison.OrdinalIgnoreCase)
                ? "arm64" : (Environment.Is64BitProcess ? "x64" : "x86");
            // For example, an x64 process uses runtime\1.0.4258.31-x64 under DataDir.
            string dir = Path.Combine(DataDir, "runtime", WebView2Version + "-" + arch);
            string path = Path.Combine(dir, "WebView2Loader.dll");
            byte[] embedded = ReadResource("WebView2Loader." + arch + ".dll");
            // Held open with FileShare.Read for the process lifetime so no writer can replace it.
            // An existing file is used only if its bytes match the embedded copy.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The first pass checks an existing file and rewrites it if it is absent or
                // different; the second pass re-verifies the freshly moved file, and a second
                // mismatch reaches the throw.
                if (File.Exists(path))
                {
                    // FileShare.Read lets others read the file but not write or delete it while
                    // the stream is open.
                    var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var cur = new byte[fs.Length];
                    for (int off = 0; off < cur.Length;)
                        off += fs.Read(cur, off, cur.Length - off);
                    if (Enumerable.SequenceEqual(cur, embedded))
                    {
                        LoaderLock = fs;
                        return dir;
                    }
                    // A mismatched file is closed first, or the delete below would fail on the
                    // open handle.
                    fs.Dispose();
                }
                Directory.CreateDirectory(dir);
                // Writing to .tmp and then moving means the loader path never holds a half-written
                // file.
                File.WriteAllBytes(path + ".tmp", embedded);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            throw new IOException("Không ghi được WebView2Loader.dll vào " + dir);
        }

        /// <summary>
        /// Returns null when no resource has that name; otherwise the whole resource is copied into
        /// memory.
        /// </summary>
        public static byte[] ReadResource(string name)
        {
            using (var s = typeof(Program).Assembly.GetManifestResourceStream(name))
            {
                if (s == null)
                    return null;
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
