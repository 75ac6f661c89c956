/*
 * STAND-IN, not Microsoft's WebView2: a plain replacement for the Core assembly of the
 * Microsoft.Web.WebView2 package, so that SysaRio runs under Mono, where no browser runtime exists.
 * It holds only the types and members that SysaRio calls, with the package's namespace, names and
 * signatures. There is no browser: the page's side is standard input and output, one JSON object a
 * line. Navigate serves a filtered uri through WebResourceRequested and prints a "navigated" line;
 * each input line is a message that the page posts, raised as WebMessageReceived on the UI thread
 * (an "additionalObjects" array of paths becomes CoreWebView2File items, as for dropped files);
 * PostWebMessageAsJson prints its JSON as one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2WebResourceContext { All = 0 }

    public enum CoreWebView2PermissionState { Deny = 2 }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2 }

    public class CoreWebView2CustomSchemeRegistration { internal CoreWebView2CustomSchemeRegistration() { } }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
            // Only language is kept; the other arguments are dropped, whereas the package's
            // options keep each of them as a property.
            Language = language;
        }
        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        static string loaderFolder;
        internal CoreWebView2Environment() { }

        /// <summary>
        /// The folder is only stored and nothing reads it, whereas WebView2 loads its loader DLL
        /// from that folder.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null,
            CoreWebView2EnvironmentOptions environmentOptions = null)
        {
            // Always gives this assembly's version with a suffix and never throws, whereas
            // WebView2 gives the installed runtime's version and throws
            // WebView2RuntimeNotFoundException when no runtime is found.
            return typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Every argument is ignored and no browser process or user data folder is made.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse
            {
                Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, HeadersText = Headers
            };
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest() { }
        public string Uri { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        internal string HeadersText;
    }

    public class CoreWebView2File
    {
        internal CoreWebView2File(string path) { Path = path; }
        public string Path { get; }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }
        /// <summary>
        /// Every setting starts false here, whereas in WebView2 most of them, AreDevToolsEnabled
        /// and AreDefaultContextMenusEnabled among them, start true.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs() { }
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs() { }
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs() { }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs() { }
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
        public IReadOnlyList<object> AdditionalObjects { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly CoreWebView2Settings settings = new CoreWebView2Settings();
        readonly List<Regex> filters = new List<Regex>();
        // The page's channel, taken when the view is created: lines in, lines out.
        readonly TextReader input = Console.In;
        readonly TextWriter output = Console.Out;
        readonly SynchronizationContext ui = SynchronizationContext.Current;
        string source;
        bool listening;

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings => settings;

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        /// <summary>
        /// NewWindowRequested, DownloadStarting, PermissionRequested and ProcessFailed are never
        /// raised in this stub, while WebView2 raises them for new windows, downloads, permission
        /// prompts and browser process failures.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            // ResourceContext is ignored, so a filter matches requests of every kind, whereas
            // WebView2 matches only requests of the given context.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            source = uri;
            if (filters.Any(f => f.IsMatch(uri)))
            {
                var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested?.Invoke(this, requested);
                var response = requested.Response;
                long bytes = 0;
                if (response?.Content != null)
                    using (var s = response.Content)
                    using (var copy = new MemoryStream())
                    {
                        s.CopyTo(copy);
                        bytes = copy.Length;
                    }
                var type = Regex.Match(response?.HeadersText ?? "", @"(?im)^Content-Type:\s*(.*?)\s*$");
                Write(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "type", "navigated" }, { "uri", uri }, { "status", response?.StatusCode ?? 0 },
                    { "contentType", type.Success ? type.Groups[1].Value : null }, { "bytes", bytes }
                }));
            }
            if (!listening)
            {
                listening = true;
                new Thread(Listen) { IsBackground = true, Name = "WebView2 stand-in page channel" }.Start();
            }
        }

        public void Reload()
        {
            if (source != null) Navigate(source);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Write(webMessageAsJson);
        }

        void Write(string line)
        {
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        // Each line the page side writes is one posted message; the end of input ends the page's side.
        void Listen()
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var args = new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = line };
                try
                {
                    var msg = new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>;
                    args.AdditionalObjects = msg != null && msg.TryGetValue("additionalObjects", out object files)
                        && files is object[] list
                        ? list.OfType<string>().Select(p => (object)new CoreWebView2File(p)).ToList()
                        : new List<object>();
                }
                catch (ArgumentException) { args.AdditionalObjects = new List<object>(); }
                if (ui != null) ui.Post(_ => WebMessageReceived?.Invoke(this, args), null);
                else WebMessageReceived?.Invoke(this, args);
            }
        }
    }
}
