/*
 * The job tests' window: a HostForm made and shown as Program.Run makes it, on an STA thread with
 * its message loop, whose page side is the WebView2 stand-in's channel (standard input and output,
 * taken over here). Messages go in as the page posts them; replies and events are read back as
 * JSON. Mono's WinForms posts every thread's work to the first UI thread, so all windows share one
 * such thread, which lives as long as the tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SysaRio.Tests
{
    sealed class Page : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(Page).Assembly.Location), "..", "..", "..", "..", ".."));
        public static readonly string Portal = Environment.GetEnvironmentVariable("SYSARIO_TEST_PORTAL") ?? "https://localhost:5444";
        public static readonly string Manifest = Environment.GetEnvironmentVariable("SYSARIO_TEST_MANIFEST");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static Page()
        {
            // Program.DataDir lies under XDG_DATA_HOME on Mono: never the user's own folder.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_DATA_HOME")))
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(
                    Path.Combine(Path.GetTempPath(), "sysario-tests-" + Guid.NewGuid().ToString("N"))).FullName);
        }

        static readonly SynchronizationContext Ui = StartUi();

        static SynchronizationContext StartUi()
        {
            SynchronizationContext ui = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(ui = new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui;
        }

        readonly Pipe input = new Pipe();
        readonly Lines output = new Lines();
        readonly TextReader oldIn = Console.In;
        readonly TextWriter oldOut = Console.Out;
        readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        int nextId;
        public HostForm Form;
        public readonly Dictionary<string, object> Navigated;

        /// <summary>fresh: start from an empty data folder; seed: files to write there first.</summary>
        public Page(bool tray = false, bool fresh = true, Action seed = null)
        {
            if (fresh && Directory.Exists(Program.DataDir)) Directory.Delete(Program.DataDir, true);
            seed?.Invoke();
            Console.SetIn(input);
            Console.SetOut(output);
            OnUi(() =>
            {
                Form = new HostForm(tray, null);
                // The process would end here: the closed window's timers stop with it.
                Form.FormClosed += (s, e) =>
                {
                    foreach (var timer in new[] { "autoTimer", "pollTimer", "trayTimer" })
                        ((System.Windows.Forms.Timer)Field(timer)).Dispose();
                    closed.Set();
                };
                Form.Show();
                return 0;
            });
            Navigated = Next(m => Str(m, "type") == "navigated");
        }

        public static string Str(Dictionary<string, object> d, string key) =>
            d != null && d.TryGetValue(key, out var v) ? v as string : null;

        public static Dictionary<string, object> Obj(object o, params string[] path)
        {
            foreach (var k in path) o = ((Dictionary<string, object>)o)[k];
            return (Dictionary<string, object>)o;
        }

        public static List<Dictionary<string, object>> List(object o) =>
            ((IEnumerable<object>)o).Cast<Dictionary<string, object>>().ToList();

        public int Mark => output.Count;

        /// <summary>Posts a page message and waits for its reply.</summary>
        public Dictionary<string, object> Reply(string cmd, object args = null, string[] files = null, int seconds = 60)
        {
            int id = Interlocked.Increment(ref nextId);
            var msg = new Dictionary<string, object> { { "id", id }, { "cmd", cmd }, { "args", args ?? new Dictionary<string, object>() } };
            if (files != null) msg["additionalObjects"] = files;
            input.Post(Json.Serialize(msg));
            return Next(m => Str(m, "type") == "reply" && Equals(m["id"], id), seconds);
        }

        public object Ok(string cmd, object args = null, string[] files = null, int seconds = 60)
        {
            var r = Reply(cmd, args, files, seconds);
            Assert.True((bool)r["ok"], cmd + ": " + r["error"]);
            return r["result"];
        }

        public string Error(string cmd, object args = null)
        {
            var r = Reply(cmd, args);
            Assert.False((bool)r["ok"], cmd + " should fail");
            return (string)r["error"];
        }

        /// <summary>The data of the first event of that name from message number from on that matches.</summary>
        public Dictionary<string, object> Event(string name, Func<Dictionary<string, object>, bool> where = null,
            int from = 0, int seconds = 60)
        {
            var m = Next(x => Str(x, "type") == "event" && Str(x, "name") == name
                && (where == null || where(x["data"] as Dictionary<string, object>)), seconds, from);
            return m["data"] as Dictionary<string, object>;
        }

        public Dictionary<string, object> Login(bool remember = false, string user = "phongkham1", string password = "matkhau1") =>
            (Dictionary<string, object>)Ok("login", new { baseUrl = Portal, username = user, password, remember });

        /// <summary>The first history row of that file, in an entries event from message number from on, that matches.</summary>
        public Dictionary<string, object> Entry(string path, Func<Dictionary<string, object>, bool> where = null,
            int from = 0, int seconds = 60)
        {
            Func<Dictionary<string, object>, bool> match = e => Str(e, "filePath") == path && (where == null || where(e));
            return List(Event("entries", d => List(d["entries"]).Any(match), from, seconds)["entries"]).First(match);
        }

        public static object ToSend(string path, string txnType = Kinds.Bhyt) => new { path, txnType };

        /// <summary>Writes settings.dat before the program starts, as a earlier run would have left it.</summary>
        public static void Seed(Action<Settings> change)
        {
            var store = new SecureStore<Settings>(Path.Combine(Program.DataDir, "settings.dat"));
            var s = store.Load();
            change(s);
            store.Save(s);
        }

        public static T Stored<T>(string name) where T : class, new() =>
            new SecureStore<T>(Path.Combine(Program.DataDir, name)).Load();

        Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> match, int seconds = 60, int from = 0)
        {
            var m = output.Wait(match, from, TimeSpan.FromSeconds(seconds));
            Assert.True(m != null, "no such message in " + seconds + " s; got:\n" + string.Join("\n", output.Texts(from)));
            return m;
        }

        public T OnUi<T>(Func<T> f)
        {
            T result = default(T);
            Exception failure = null;
            Ui.Send(_ => { try { result = f(); } catch (Exception e) { failure = e; } }, null);
            if (failure != null) throw new TargetInvocationException(failure);
            return result;
        }

        /// <summary>A private member of the form, for what only the window itself shows.</summary>
        public object Field(string name) =>
            typeof(HostForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        /// <summary>Ends the program as the tray's «Thoát» does, and waits for its saves.</summary>
        public void Dispose()
        {
            try
            {
                // A batch still running would make the close ask first.
                for (int i = 0; i < 300 && !closed.IsSet && (bool)Field("sending"); i++) Thread.Sleep(200);
                if (!closed.IsSet)
                    OnUi(() => typeof(HostForm).GetMethod("ExitApp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null));
                closed.Wait(TimeSpan.FromSeconds(30));
                // Work under way at the close still saves into the data folder that the next test
                // starts from: let it end.
                for (int i = 0; i < 150 && new[] { "polling", "reading", "scanning", "refreshing" }.Any(f => (bool)Field(f)); i++)
                    Thread.Sleep(200);
                ((HistorySaver)Field("saver")).Flush(TimeSpan.FromSeconds(10));
            }
            finally
            {
                input.Complete();
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
        }

        public bool Exited(int seconds) => closed.Wait(TimeSpan.FromSeconds(seconds));

        /// <summary>Lines that the page posts; ReadLine waits for the next one, null once complete.</summary>
        sealed class Pipe : TextReader
        {
            readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            public void Post(string line) => lines.Add(line);
            public void Complete() => lines.CompleteAdding();
            public override string ReadLine() => lines.TryTake(out var l, Timeout.Infinite) ? l : null;
        }

        /// <summary>What the program writes, kept line by line, with the JSON ones parsed.</summary>
        sealed class Lines : TextWriter
        {
            readonly StringBuilder current = new StringBuilder();
            readonly List<string> texts = new List<string>();
            readonly List<Dictionary<string, object>> parsed = new List<Dictionary<string, object>>();
            public override Encoding Encoding => Encoding.UTF8;
            public int Count { get { lock (texts) return texts.Count; } }

            public override void Write(char c)
            {
                lock (texts)
                {
                    if (c != '\n') { current.Append(c); return; }
                    var line = current.ToString().TrimEnd('\r');
                    current.Clear();
                    texts.Add(line);
                    Dictionary<string, object> m = null;
                    try { m = Json.DeserializeObject(line) as Dictionary<string, object>; } catch (ArgumentException) { }
                    parsed.Add(m);
                    Monitor.PulseAll(texts);
                }
            }

            public Dictionary<string, object> Wait(Func<Dictionary<string, object>, bool> match, int from, TimeSpan timeout)
            {
                var end = DateTime.UtcNow + timeout;
                lock (texts)
                    for (int i = from; ; i++)
                    {
                        while (i >= parsed.Count)
                            if (!Monitor.Wait(texts, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
                                return null;
                        if (parsed[i] != null && match(parsed[i])) return parsed[i];
                    }
            }

            public IEnumerable<string> Texts(int from) { lock (texts) return texts.Skip(from).Select(t => t.Length > 300 ? t.Substring(0, 300) : t).ToList(); }
        }
    }
}
