/*
 * One test a job of JOBS.md, through HostForm as Program joins it, against the portal stand-in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static SysaRio.Tests.Page;

namespace SysaRio.Tests
{
    /// <summary>
    /// Drives each job of the program end to end. Most tests create sample files with Samples,
    /// start a Page (fresh unless fresh: false, optionally seeded first), send named commands with
    /// Ok or Error, and then wait for events or history entries. Each wait reads only what arrived
    /// after a Mark taken just before the command, so output from earlier steps cannot satisfy it.
    /// After the Page is disposed, Stored reads the saved files back. Manifest and PATH are shared
    /// with other tests, so the tests that write Manifest delete it in finally, and Browser puts a
    /// new folder in front of PATH on each call.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Runs the built program as a child process that speaks one JSON message per line over
        /// standard input and output, then checks the tray start mode through a Page.
        /// </summary>
        [Fact]
        public void Start()
        {
            var run = Path.Combine(Root, "run");
            // As start.sh runs it: the exe in run/ with the stand-ins beside it.
            var p = Process.Start(new ProcessStartInfo("mono", "SysaRio.exe")
            {
                WorkingDirectory = Path.Combine(Root, "run"), UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true
            });
            // The process is killed in finally only if it is still running, so a failed assertion
            // does not leave it behind.
            try
            {
                // Reads one output line and waits up to 60 s for it. End of stream gives null,
                // which becomes an empty string so the Contains checks that follow fail instead of
                // throwing.
                Func<string> next = () =>
                {
                    var line = p.StandardOutput.ReadLineAsync();
                    Assert.True(line.Wait(60000), "the program said nothing");
                    return line.Result ?? "";
                };
                // The first line the program writes must carry status 200, before any command is
                // sent.
                Assert.Contains("\"status\":200", next());
                // The command carries id 1 so that its reply can be matched. Flush is needed
                // because the redirected input is buffered: without it the program might never see
                // the line, and next would time out.
                p.StandardInput.WriteLine("{\"id\":1,\"cmd\":\"init\"}");
                p.StandardInput.Flush();
                string reply;
                // Lines without type reply, such as events, are read and dropped. If no reply ever
                // comes, the 60 s wait inside next fails the test.
                while (!(reply = next()).Contains("\"type\":\"reply\"")) { }
                // The reply must echo id 1 with ok true and report version 1.0.0.
                Assert.Contains("\"id\":1,\"ok\":true", reply);
                Assert.Contains("\"version\":\"1.0.0\"", reply);
            }
            finally { if (!p.HasExited) p.Kill(); }

            // --tray: hidden until init finds nobody logged in.
            using (var page = new Page(tray: true))
            {
                // With tray: true the page loads with status 200 but the window stays hidden until
                // init runs.
                Assert.Equal(200, page.Navigated["status"]);
                Assert.False(page.OnUi(() => page.Form.Visible));
                // init finds no session here, so the window should appear. The 500 ms sleep gives
                // the UI thread time before Visible is read through OnUi.
                page.Ok("init");
                Thread.Sleep(500);
                Assert.True(page.OnUi(() => page.Form.Visible));
            }
        }

        [Fact]
        public void LogIn()
        {
            using (var page = new Page())
            {
                // A wrong password returns an error containing the expected text, even though
                // remember is set.
                Assert.Contains("Sai tài khoản", page.Error("login", new { baseUrl = Portal, username = "phongkham1", password = "sai", remember = true }));
                // The correct login with remember: true returns a state whose account carries the
                // username.
                var state = page.Login(remember: true);
                Assert.Equal("phongkham1", Str(Obj(state, "account"), "username"));
            }
            // The next start resumes the remembered session.
            using (var page = new Page(fresh: false))
            {
                // fresh: false keeps the data of the previous Page, so init restores the account
                // with no login error.
                var state = (Dictionary<string, object>)page.Ok("init");
                Assert.Equal("phongkham1", Str(Obj(state, "account"), "username"));
                Assert.Null(state["loginError"]);
            }
            // A required update blocks both.
            System.IO.File.WriteAllText(Manifest, "{\"version\":\"9.0.0\",\"min_version\":\"9.0.0\"}");
            // With a min_version above the running version, the update is required. The finally
            // block deletes Manifest so that later tests do not start with it.
            try
            {
                using (var page = new Page(fresh: false))
                {
                    // The remembered session is not resumed: account is null and loginError names
                    // the required version.
                    var state = (Dictionary<string, object>)page.Ok("init");
                    Assert.Null(state["account"]);
                    Assert.Contains("9.0.0", (string)state["loginError"]);
                    // A fresh login is refused as well, with an error that names the required
                    // version.
                    Assert.Contains("9.0.0", page.Error("login", new { baseUrl = Portal, username = "phongkham1", password = "matkhau1", remember = false }));
                }
            }
            finally { System.IO.File.Delete(Manifest); }
        }

        [Fact]
        public void LogOut()
        {
            string token;
            using (var page = new Page())
            {
                page.Login(remember: true);
                // The token is read from settings.dat before logout, because logout clears the
                // session.
                token = Stored<Settings>("settings.dat").Token;
                var state = (Dictionary<string, object>)page.Ok("logout");
                Assert.Null(state["account"]);
                // Logging out also turns off remembered in the returned settings.
                Assert.False((bool)Obj(state, "settings")["remembered"]);
            }
            // The portal no longer takes the token, and the next start has no session.
            using (var http = new System.Net.Http.HttpClient())
            {
                // The old token is sent as a bearer token to a status request. A 403 shows that
                // the portal has revoked it.
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                Assert.Equal(403, (int)http.GetAsync(Portal + "/api/platform/kcb-3176/status?msg_id=x").Result.StatusCode);
            }
            // A restart on the same data finds no account, so logout also removed the stored
            // session.
            using (var page = new Page(fresh: false))
                Assert.Null(((Dictionary<string, object>)page.Ok("init"))["account"]);
        }

        [Fact]
        public void ChooseFiles()
        {
            using (var page = new Page())
            {
                page.Login();
                var dir = Samples.NewDir();
                // The KCB file holds two records, the second with an empty card number, so the
                // drop reports two records and one card.
                var kcb = Samples.Write(dir, "a.xml", Samples.KcbXml("79001", ("LK1", "DN4790000000001"), ("LK2", "")));
                var gksk = Samples.Gksk(dir, "g.xml");
                var other = Samples.Write(dir, "ghi-chu.txt", "x");
                // drop takes its paths as the third argument. The text file is not XML, so it is
                // counted in skipped (1) and does not appear in files.
                var result = Obj(page.Ok("drop", null, new[] { kcb, gksk, other }));
                Assert.Equal(1, result["skipped"]);
                var files = List(result["files"]);
                // files keeps the order in which the paths were given: index 0 is the KCB file.
                Assert.Equal(new object[] { kcb, "kcb", 2, 1 }, new[] { files[0]["path"], files[0]["kind"], files[0]["hoso"], files[0]["cards"] });
                // The KCB file gets a note about the GKSK checks that names GIAMDINHHS; the GKSK
                // file has none and no record count.
                Assert.Contains("GIAMDINHHS", (string)files[0]["gkskProblem"]);
                Assert.Equal(new object[] { "gksk", null, null }, new[] { files[1]["kind"], files[1]["gkskProblem"], files[1]["hoso"] });
                // Only what was chosen through the tool can be sent.
                var notChosen = Samples.Kcb(dir, "b.xml");
                // A file that was never dropped is refused at send, with the expected error text.
                Assert.Contains("không được chọn qua công cụ", page.Error("send", new { files = new[] { ToSend(notChosen) } }));
                // Mark is taken before send, so the batchDone found afterwards belongs to this
                // send.
                int mark = page.Mark;
                page.Ok("send", new { files = new[] { ToSend(kcb) } });
                Assert.Equal(1, page.Event("batchDone", from: mark)["received"]);
            }
        }

        [Fact]
        public void Send()
        {
            var dir = Samples.NewDir();
            var a = Samples.Kcb(dir, "a.xml");
            var g = Samples.Gksk(dir, "g.xml");
            var b = Samples.Kcb(dir, "b.xml");
            using (var page = new Page())
            {
                page.Login();
                page.Ok("drop", null, new[] { a, g, b });
                int mark = page.Mark;
                // The first file is sent with the default kind; the second is marked explicitly
                // with Kinds.Gksk.
                page.Ok("send", new { files = new[] { ToSend(a), ToSend(g, Kinds.Gksk) } });
                var done = page.Event("batchDone", from: mark);
                // Both files were sent and both received, and the batch was not stopped.
                Assert.Equal(new object[] { 2, 2, 2, false }, new[] { done["done"], done["total"], done["received"], done["stopped"] });
                // progress index counts from 1: index 2 is the second file of the batch, g.xml.
                Assert.Equal("g.xml", page.Event("progress", d => (int)d["index"] == 2, from: mark)["fileName"]);
                Assert.True((bool)page.Event("pushed", d => Str(d, "path") == a, from: mark)["received"]);
                // Equals is used because httpStatus arrives boxed as object, and == would compare
                // references rather than the number 200.
                Assert.Equal("PS_SYNC_SUCCESS", page.Entry(a, e => e["httpStatus"].Equals(200), from: mark)["resCode"]);
                Assert.Equal("completed", page.Entry(g, e => e["httpStatus"].Equals(200), from: mark)["status"]);
                // stop ends the batch after the current file.
                mark = page.Mark;
                // stop is sent right after a two-file send. The batch ends after the first file,
                // so done is 1 and stopped is true.
                page.Ok("send", new { files = new[] { ToSend(b), ToSend(a) } });
                page.Ok("stop");
                done = page.Event("batchDone", from: mark);
                Assert.Equal(new object[] { 1, true }, new[] { done["done"], done["stopped"] });
            }
            // History rows and the sent ledger are on disk.
            var day = Stored<HistoryData>(Path.Combine("history", AutoRules.DayOf(DateTime.UtcNow) + ".dat"));
            // The sent ledger holds the same 3 files.
            Assert.Equal(3, day.Entries.Count);
            Assert.Equal(3, Stored<SentLedger>("sent.dat").Items.Count);
        }

        [Fact]
        public void Resend()
        {
            var dir = Samples.NewDir();
            // No HOSO of this file can be read, so the portal ends it "failed".
            var failing = Samples.Write(dir, "hong.xml", Samples.KcbXml("79001", (null, null)));
            var good = Samples.Kcb(dir, "tot.xml");
            using (var page = new Page())
            {
                page.Login();
                page.Ok("drop", null, new[] { failing, good });
                int mark = page.Mark;
                page.Ok("send", new { files = new[] { ToSend(failing), ToSend(good) } });
                // Waiting for batchDone first makes sure both results are in before the entries
                // are looked up.
                page.Event("batchDone", from: mark);
                var failed = page.Entry(failing, e => Str(e, "status") == "failed", from: mark);
                var received = page.Entry(good, e => Str(e, "status") == "completed", from: mark);

                mark = page.Mark;
                // Both ids are resent in one batch: the received file first, then the failed one.
                page.Ok("resend", new { ids = new[] { (string)received["id"], (string)failed["id"] } });
                page.Event("batchDone", from: mark);
                // A failed result keeps its MSG_ID; a received file is sent again as a new entry.
                var again = page.Entry(failing, e => e["httpStatus"].Equals(200), from: mark);
                // The failed file comes back under the same id and MSG_ID.
                Assert.Equal(new[] { failed["id"], failed["msgId"] }, new[] { again["id"], again["msgId"] });
                var anew = page.Entry(good, e => e["httpStatus"].Equals(200), from: mark);
                // The received file gets a new id and a new MSG_ID.
                Assert.NotEqual(received["id"], anew["id"]);
                Assert.NotEqual(received["msgId"], anew["msgId"]);
            }
        }

        [Fact]
        public void Results()
        {
            var dir = Samples.NewDir();
            // Samples.Unique gives the record codes values that differ between calls. The second
            // record has an empty card number.
            var mixed = Samples.Write(dir, "a.xml", Samples.KcbXml("79001", ("LK-" + Samples.Unique(), "DN4790000000001"), ("LK-" + Samples.Unique(), "")));
            var failing = Samples.Write(dir, "hong.xml", Samples.KcbXml("79001", (null, null)));
            using (var page = new Page())
            {
                page.Login();
                page.Ok("drop", null, new[] { mixed, failing });
                int mark = page.Mark;
                page.Ok("send", new { files = new[] { ToSend(mixed), ToSend(failing) } });
                // The poll timer looks the results up by itself once the portal is done.
                var done = page.Entry(mixed, e => Str(e, "status") == "completed", from: mark);
                // Two records were read: the one with a card was accepted and the one without was
                // rejected.
                Assert.Equal(new object[] { 2, 1, 1 }, new[] { done["hosoTotal"], done["accepted"], done["rejected"] });
                page.Entry(failing, e => Str(e, "status") == "failed", from: mark);
                // The poll timer also reports a checked event after the lookups.
                page.Event("checked", from: mark);
                // check looks up the chosen entries.
                mark = page.Mark;
                // check returns no direct result. The outcome comes later as a checked event
                // without an error and as a refreshed entry.
                Assert.Null(page.Ok("check", new { ids = new[] { (string)done["id"] } }));
                Assert.Null(page.Event("checked", from: mark)["error"]);
                page.Entry(mixed, e => Str(e, "status") == "completed", from: mark);
            }
            // A failed result takes its file out of the ledger.
            var ledger = Stored<SentLedger>("sent.dat");
            // The ledger is keyed by portal, account and the SHA-256 of the file's bytes. The
            // received file stays in it and the failed one is gone.
            Assert.True(ledger.Has(Portal, "phongkham1", Sha(mixed)));
            Assert.False(ledger.Has(Portal, "phongkham1", Sha(failing)));
        }

        [Fact]
        public void Detail()
        {
            var dir = Samples.NewDir();
            var kcb = Samples.Write(dir, "a.xml", Samples.KcbXml("79001", ("LK-" + Samples.Unique(), "DN4790000000001"), ("LK-" + Samples.Unique(), "")));
            var gksk = Samples.Gksk(dir, "g.xml");
            using (var page = new Page())
            {
                page.Login();
                page.Ok("drop", null, new[] { kcb, gksk });
                int mark = page.Mark;
                page.Ok("send", new { files = new[] { ToSend(kcb), ToSend(gksk, Kinds.Gksk) } });
                page.Event("batchDone", from: mark);
                var kcbId = (string)page.Entry(kcb, from: mark)["id"];
                var gkskId = (string)page.Entry(gksk, from: mark)["id"];
                // KCB items come from the portal once it is done.
                Assert.Contains("chưa xử lý xong", (string)Obj(page.Ok("detail", new { id = kcbId }))["note"]);
                // A fixed 2.5 s wait lets the portal finish before detail is asked again.
                Thread.Sleep(2500);
                var detail = Obj(page.Ok("detail", new { id = kcbId }));
                var items = List(detail["items"]);
                // Items follow record order. The second record, which had no card number, is
                // rejected with an error on field MA_THE_BHYT.
                Assert.Equal(new object[] { "accepted", "rejected" }, items.Select(i => i["status"]).ToArray());
                Assert.Equal("MA_THE_BHYT", List(items[1]["errors"])[0]["field"]);
                Assert.Equal("completed", Obj(detail, "entry")["status"]);
                // A driver certificate's item is the one stored at sending.
                var g = Obj(page.Ok("detail", new { id = gkskId }));
                var item = List(g["items"]).Single();
                Assert.Equal("accepted", item["status"]);
                Assert.StartsWith("KSK-", (string)item["ma_lk"]);
            }
        }

        [Fact]
        public void Settings()
        {
            // Three watch folders and three archive folders, all distinct and new.
            var w = new[] { Samples.NewDir(), Samples.NewDir(), Samples.NewDir() };
            var archives = new[] { Samples.NewDir(), Samples.NewDir(), Samples.NewDir() };
            // saved builds a complete, valid settings object on each call. With copies it into a
            // dictionary and replaces one key, so each error case below changes exactly one value.
            Func<object> saved = () => new
            {
                bhytFolder = w[0], dichVuFolder = w[1], gkskFolder = w[2], intervalMinutes = 30, sinceDate = "2026-02-01",
                afterDone = "move", bhytArchiveFolder = archives[0], dichVuArchiveFolder = archives[1], gkskArchiveFolder = archives[2],
                closeToTray = false, runAtStartup = false, autoSend = false
            };
            // The seed puts all six folders into the settings before the page starts, so they
            // count as chosen. A folder that is new to the program, as in the second error case
            // below, is refused.
            using (var page = new Page(seed: () => Seed(s =>
            {
                s.BhytFolder = w[0]; s.DichVuFolder = w[1]; s.GkskFolder = w[2];
                s.BhytArchiveFolder = archives[0]; s.DichVuArchiveFolder = archives[1]; s.GkskArchiveFolder = archives[2];
            })))
            {
                var before = Obj(page.Ok("getSettings"));
                // Values the seed did not set show their defaults: interval 15, keep, and close to
                // tray on.
                Assert.Equal(new object[] { w[0], 15, "keep", true }, new[] { before["bhytFolder"], before["intervalMinutes"], before["afterDone"], before["closeToTray"] });
                // Each validation error is reported.
                Assert.Contains("Chu kỳ quét", page.Error("saveSettings", With(saved(), "intervalMinutes", 0)));
                Assert.Contains("không được chọn qua công cụ", page.Error("saveSettings", With(saved(), "dichVuFolder", Samples.NewDir())));
                Assert.Contains("dùng chung một thư mục", page.Error("saveSettings", With(saved(), "dichVuFolder", w[0])));
                Assert.Contains("Ngày bắt đầu", page.Error("saveSettings", With(saved(), "sinceDate", "01/02/2026")));
                Assert.Contains("lưu trữ phải khác", page.Error("saveSettings", With(saved(), "bhytArchiveFolder", w[1])));
                Assert.Contains("hết hạn", page.Error("saveSettings", With(saved(), "autoSend", true)));
                // The full valid object saves, and the reply echoes the new values.
                var after = Obj(page.Ok("saveSettings", saved()));
                Assert.Equal(new object[] { 30, "2026-02-01", "move", archives[2], false }, new[] { after["intervalMinutes"], after["sinceDate"], after["afterDone"], after["gkskArchiveFolder"], after["closeToTray"] });
            }
            // A restart on the same data still has move.
            using (var page = new Page(fresh: false))
                Assert.Equal("move", Obj(page.Ok("getSettings"))["afterDone"]);
        }

        [Fact]
        public void AutomaticSending()
        {
            var w = Samples.NewDir();
            var good = Samples.Kcb(w, "a.xml");
            // Same sample, but with a different macskcb code; the watch list marks this file
            // action rather than sending it.
            var foreign = Samples.Kcb(w, "khac.xml", macskcb: "79002");
            Samples.Write(w, "ghi-chu.txt", "x");
            using (var page = new Page(seed: () => Seed(s => s.BhytFolder = w)))
            {
                page.Login();
                int mark = page.Mark;
                // Turning auto-send on starts a scan of the seeded BHYT folder.
                Assert.True((bool)Obj(page.Ok("setAutoSend", new { on = true }))["on"]);
                // The scan counts 2 files to send, the two XML files. The text file is not
                // counted.
                Assert.Equal(2, page.Event("autoProgress", d => d != null, from: mark)["total"]);
                // Waits for the first watch event in which some file has state action, then maps
                // each name to its state.
                var watch = page.Event("watch", d => List(d["files"]).Any(f => Str(f, "state") == "action"), from: mark);
                var states = List(watch["files"]).ToDictionary(f => Str(f, "name"), f => Str(f, "state"));
                Assert.Equal(new[] { "sent", "action", "skip" }, new[] { states["a.xml"], states["khac.xml"], states["ghi-chu.txt"] });
                // An autoState event must show the time of the next scan.
                Assert.NotNull(page.Event("autoState", d => d["nextScan"] != null, from: mark));
                // watchList reports 1 file needing action, the one with the other code.
                Assert.Equal(1, Obj(page.Ok("watchList"), "counts")["action"]);

                // sendNow sends a file that needs action; scanNow finds a new one and the batch sends it.
                mark = page.Mark;
                // sendNow sends the flagged file in a batch of one.
                page.Ok("sendNow", new { path = foreign });
                Assert.Equal(1, page.Event("batchDone", from: mark)["done"]);
                // This file appears only after the first scan. scanNow finds it, and its entry is
                // marked auto with a success code.
                var later = Samples.Kcb(w, "b.xml");
                mark = page.Mark;
                page.Ok("scanNow");
                page.Entry(later, e => (bool)e["auto"] && Str(e, "resCode") == "PS_SYNC_SUCCESS", from: mark);

                // With sending off, sendEligible sends what waits.
                page.Ok("setAutoSend", new { on = false });
                // Written after auto-send is off, so only sendEligible sends it. Its count is 1
                // because every other file has already been sent.
                var waiting = Samples.Kcb(w, "c.xml");
                mark = page.Mark;
                Assert.Equal(1, Obj(page.Ok("sendEligible"))["count"]);
                page.Entry(waiting, e => Str(e, "resCode") == "PS_SYNC_SUCCESS", from: mark);
            }
        }

        [Fact]
        public void AfterDone()
        {
            var w = Samples.NewDir();
            var archive = Samples.NewDir();
            // The seed turns on moving after the batch, with its own archive folder for GKSK.
            using (var page = new Page(seed: () => Seed(s => { s.GkskFolder = w; s.GkskArchiveFolder = archive; s.MoveAfterDone = true; })))
            {
                page.Login();
                // A driver certificate is settled at once, so it is moved right after the batch.
                var moved = Samples.Gksk(w, "g1.xml");
                page.Ok("drop", null, new[] { moved });
                int mark = page.Mark;
                page.Ok("send", new { files = new[] { ToSend(moved, Kinds.Gksk) } });
                // The new entry's path is in the archive folder, and the original file is gone.
                page.Entry(Path.Combine(archive, "g1.xml"), from: mark);
                Assert.False(System.IO.File.Exists(moved));

                // The settings switch to delete. The archive folder is left out of this object.
                page.Ok("saveSettings", new { gkskFolder = w, intervalMinutes = 15, sinceDate = "", afterDone = "delete" });
                var deleted = Samples.Gksk(w, "g2.xml");
                page.Ok("drop", null, new[] { deleted });
                mark = page.Mark;
                page.Ok("send", new { files = new[] { ToSend(deleted, Kinds.Gksk) } });
                // The entry records deletedAt. The file ends up in the Trash folder under
                // XDG_DATA_HOME, following the freedesktop trash layout.
                page.Entry(deleted, e => e["deletedAt"] != null, from: mark);
                Assert.False(System.IO.File.Exists(deleted));
                Assert.True(System.IO.File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Trash", "files", "g2.xml")));

                // A file that cannot be moved stays, with a note on its row that the next scan keeps.
                page.Ok("saveSettings", new { gkskFolder = w, intervalMinutes = 15, sinceDate = "", afterDone = "move", gkskArchiveFolder = archive });
                // With the archive folder deleted, the move after the next batch fails.
                Directory.Delete(archive, true);
                var kept = Samples.Gksk(w, "g3.xml");
                page.Ok("drop", null, new[] { kept });
                mark = page.Mark;
                page.Ok("send", new { files = new[] { ToSend(kept, Kinds.Gksk) } });
                // Its third row comes once the move has failed and left the note.
                int rows = 0;
                // The counter grows only for entries events that list this file, because && stops
                // before ++rows otherwise. The wait ends on the third such event.
                page.Event("entries", d => List(d["entries"]).Any(e => Str(e, "filePath") == kept) && ++rows == 3, from: mark);
                // After a manual scan, the watch list must still show the note on this file.
                page.Ok("scanNow");
                page.Event("watch", d => List(d["files"]).Any(f => Str(f, "path") == kept
                    && (Str(f, "note") ?? "").StartsWith("Không chuyển được file vào thư mục lưu trữ")), from: mark);
            }
        }

        [Fact]
        public void Statistics()
        {
            var now = DateTime.UtcNow;
            // sent builds a completed entry with 2 records, of which `rejected` were refused. For
            // example, sent(45, Bhyt, false, 1) gives 1 accepted and 1 rejected.
            Func<int, string, bool, int, HistoryEntry> sent = (daysAgo, txn, auto, rejected) => new HistoryEntry
            {
                Id = Guid.NewGuid().ToString("N"), Account = "phongkham1", BaseUrl = Portal, TxnType = txn, Auto = auto,
                SentAt = now.AddDays(-daysAgo), ResCode = "PS_SYNC_SUCCESS", Status = "completed", HosoTotal = 2,
                Accepted = 2 - rejected, Rejected = rejected
            };
            // Two entries from 45 days ago and one from 2 days ago.
            var old = new[] { sent(45, Kinds.Gksk, true, 0), sent(45, Kinds.Bhyt, false, 1) };
            var recent = sent(2, Kinds.DichVu, false, 0);
            // The seed writes one history file per day, named by AutoRules.DayOf and saved through
            // SecureStore, before the program starts.
            using (var page = new Page(seed: () =>
            {
                // Day files of an earlier run; the old day is pruned into the archived totals at start.
                foreach (var day in old.Concat(new[] { recent }).GroupBy(e => AutoRules.DayOf(e.SentAt)))
                    new SecureStore<HistoryData>(Path.Combine(Program.DataDir, "history", day.Key + ".dat"))
                        .Save(new HistoryData { Entries = day.ToList() });
            }))
            {
                page.Login();
                // By day, only the recent day is listed, because the old day was pruned at start.
                var days = Obj(page.Ok("stats", new { txn = "", auto = "", range = "days" }));
                Assert.Equal(AutoRules.DayOf(recent.SentAt), List(days["days"]).Single()["day"]);
                var months = Obj(page.Ok("stats", new { txn = "", auto = "", range = "months" }));
                // Months add up all three entries: 3 files, 1 rejected, 2 without rejections, 6
                // records (3 × 2), and 5 accepted (6 − 1).
                Assert.Equal(new object[] { 3, 1, 2, 6, 5 }, new[] { Obj(months, "total")["files"], Obj(months, "total")["rejected"], Obj(months, "total")["ok"], Obj(months, "total")["hoso"], Obj(months, "total")["accepted"] });
                // A month key is the first seven characters of the DayOf value, which is the year
                // and month.
                var month = List(months["days"]).Single(d => Str(d, "day") == AutoRules.DayOf(old[0].SentAt).Substring(0, 7));
                Assert.True((bool)month["archived"]);
                // The old month holds its 2 archived files, plus the recent one when 2 days ago
                // falls in the same month.
                Assert.Equal(2 + (AutoRules.DayOf(recent.SentAt).StartsWith(Str(month, "day")) ? 1 : 0), month["files"]);
                // By kind and by auto/manual.
                Assert.Equal(1, Obj(page.Ok("stats", new { txn = "gksk", auto = "auto", range = "months" }), "total")["files"]);
                Assert.Equal(0, Obj(page.Ok("stats", new { txn = "gksk", auto = "manual", range = "months" }), "total")["files"]);
                Assert.Equal(2, Obj(page.Ok("stats", new { txn = "", auto = "manual", range = "months" }), "total")["files"]);
            }
        }

        [Fact]
        public void SessionUpkeep()
        {
            // A portal of its own, whose 10-minute tokens are due for refresh at once and whose
            // 10-hour sessions are due for the reminder.
            const string portal = "https://localhost:5445";
            // Starts a second portal on its own port with the short token and session times that
            // the comment above describes.
            var server = StartPortal(5445);
            try
            {
                using (var page = new Page())
                {
                    // The login goes to this portal, not to Portal, with the second test account,
                    // and is remembered.
                    page.Ok("login", new { baseUrl = portal, username = "phongkham2", password = "matkhau2", remember = true });
                    var first = Stored<Settings>("settings.dat").Token;
                    // The session reminder event must arrive within 30 s and carry an expiry time.
                    Assert.NotNull(page.Event("sessionReminder", seconds: 30)["expiresAt"]);
                    // The refreshed session is saved as the remembered one.
                    var until = DateTime.UtcNow.AddSeconds(40);
                    while (Stored<Settings>("settings.dat").Token == first && DateTime.UtcNow < until) Thread.Sleep(500);
                    Assert.NotEqual(first, Stored<Settings>("settings.dat").Token);
                    Assert.NotNull(Obj(page.Ok("getSettings"), "session")["lastRefresh"]);

                    // The portal restarts and forgets its sessions: sending ends the session.
                    server.Kill();
                    server.WaitForExit();
                    server = StartPortal(5445);
                    var dir = Samples.NewDir();
                    // A KCB file with the other code, sent through the restarted portal.
                    var file = Samples.Kcb(dir, "a.xml", macskcb: "79002");
                    page.Ok("drop", null, new[] { file });
                    int mark = page.Mark;
                    page.Ok("send", new { files = new[] { ToSend(file) } });
                    // The send fails with ApiClient.SessionExpiredMessage. A state event then
                    // clears the account and shows the same message as loginError.
                    page.Entry(file, e => Str(e, "resMsg") == ApiClient.SessionExpiredMessage, from: mark);
                    var state = page.Event("state", from: mark);
                    Assert.Null(state["account"]);
                    Assert.Equal(ApiClient.SessionExpiredMessage, state["loginError"]);
                }
            }
            finally { if (!server.HasExited) server.Kill(); }
        }

        [Fact]
        public void Updates()
        {
            // A newer version with a low min_version, so the update is offered but not required.
            System.IO.File.WriteAllText(Manifest, "{\"version\":\"9.1.0\",\"min_version\":\"0.9.0\",\"url\":\"/downloads/sysario/SysaRio-9.1.0.zip\",\"notes\":\"Bản thử\"}");
            try
            {
                using (var page = new Page())
                {
                    // The update info comes in the state returned by Login.
                    var update = Obj(page.Login(), "update");
                    Assert.Equal(new object[] { "9.1.0", false, true, "Bản thử" }, new[] { update["latest"], update["required"], update["canDownload"], update["notes"] });
                    // Browser must run before openUpdate so that the handler is already on PATH
                    // when the download URL is opened.
                    var opened = Browser(Portal + "/downloads/sysario/SysaRio-9.1.0.zip");
                    page.Ok("openUpdate");
                    Assert.True(Opened(opened));
                }
            }
            finally { System.IO.File.Delete(Manifest); }
        }

        [Fact]
        public void Help()
        {
            using (var page = new Page())
            {
                page.Login();
                // The send topic opens this guide URL.
                var opened = Browser(Portal + "/huong-dan/sysario-gui-file");
                page.Ok("openGuide", new { topic = "send" });
                Assert.True(Opened(opened));
                // A topic that is not known returns an error instead.
                Assert.Contains("Chủ đề hướng dẫn", page.Error("openGuide", new { topic = "khac" }));
            }
        }

        [Fact]
        public void CloseAndTray()
        {
            var w = Samples.NewDir();
            // a and b are in folders other than the watched one, so auto-send never picks them up
            // and only the explicit sends below send them.
            var a = Samples.Kcb(Samples.NewDir(), "a.xml");
            var b = Samples.Kcb(Samples.NewDir(), "b.xml");
            using (var page = new Page(seed: () => Seed(s => s.BhytFolder = w)))
            {
                page.Login(remember: true);
                page.Ok("setAutoSend", new { on = true });
                // Closing hides the window to the tray while auto-send and close-to-tray are on.
                page.OnUi(() => { page.Form.Close(); return 0; });
                // With auto-send and close-to-tray both on, the window only hides and the program
                // has not exited after 1 s.
                Assert.False(page.OnUi(() => page.Form.Visible));
                Assert.False(page.Exited(1));
                // The tray icon is read through Field. Its first menu item shows the window again.
                var menu = ((System.Windows.Forms.NotifyIcon)page.Field("tray")).ContextMenuStrip;
                page.OnUi(() => { menu.Items[0].PerformClick(); return 0; });
                Assert.True(page.OnUi(() => page.Form.Visible));

                // Two batches in a row: the second history save waits out HistorySaver.MinGap, so
                // only the flush on exit writes it.
                page.Ok("drop", null, new[] { a, b });
                foreach (var f in new[] { a, b })
                {
                    int mark = page.Mark;
                    page.Ok("send", new { files = new[] { ToSend(f) } });
                    page.Event("batchDone", from: mark);
                }
                // The second menu item exits, and the program must end within 30 s.
                page.OnUi(() => { menu.Items[1].PerformClick(); return 0; });
                Assert.True(page.Exited(30));
            }
            var day = Stored<HistoryData>(Path.Combine("history", AutoRules.DayOf(DateTime.UtcNow) + ".dat"));
            // Both entries reach the day file after exit. The paths are sorted before comparing
            // because the saved order is not fixed.
            Assert.Equal(new[] { a, b }.OrderBy(p => p), day.Entries.Select(e => e.FilePath).OrderBy(p => p));
            Assert.Equal(2, Stored<SentLedger>("sent.dat").Items.Count);
        }

        /// <summary>
        /// Reads the public properties of an anonymous object into a dictionary by name. The
        /// indexer replaces the key, or adds it if the object has none.
        /// </summary>
        static Dictionary<string, object> With(object args, string key, object value)
        {
            var d = args.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(args));
            d[key] = value;
            return d;
        }

        /// <summary>
        /// Gives the SHA-256 of the file's bytes as 64 upper-case hex characters with no dashes,
        /// the form that is passed to the ledger lookup.
        /// </summary>
        static string Sha(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.IO.File.ReadAllBytes(path))).Replace("-", "");
        }

        /// <summary>
        /// Mono hands a URL that no browser handler takes to a program of that name on PATH: this
        /// puts one there, which leaves a mark when the program opens exactly that URL.
        /// </summary>
        static string Browser(string url)
        {
            // Replacing :// with :/ lets the URL be read as a relative path under dir: the URL's
            // segments become nested folders, and its last segment becomes the script's name.
            var dir = Samples.NewDir();
            var mark = Path.Combine(dir, "opened");
            var program = Path.Combine(dir, url.Replace("://", ":/"));
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            System.IO.File.WriteAllText(program, "#!/bin/sh\ntouch '" + mark + "'\n");
            // The script is made executable, and dir goes first on PATH for this process and the
            // programs it starts. PATH gains one more folder on each call.
            Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            return mark;
        }

        static bool Opened(string mark)
        {
            // Polls up to 50 times at 100 ms intervals, so the wait lasts at most about 5 s.
            for (int i = 0; i < 50 && !System.IO.File.Exists(mark); i++) Thread.Sleep(100);
            return System.IO.File.Exists(mark);
        }

        static Process StartPortal(int port)
        {
            // Runs the Portal build under dotnet with the given port, 10-minute tokens, 600-minute
            // sessions, and the certificate and key from its certs folder.
            var portal = Path.Combine(Root, "stubs", "Portal");
            var p = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(portal, "bin", "Release", "net10.0", "Portal.dll") + "\" --port=" + port +
                " --token_minutes=10 --session_minutes=600" +
                " --cert=\"" + Path.Combine(portal, "certs", "cert.pem") + "\" --key=\"" + Path.Combine(portal, "certs", "key.pem") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Retries until latest.json gets any HTTP response, since only a failed connection
            // throws. The filter allows 60 retries 500 ms apart, so roughly 30 s. After that the
            // exception is no longer caught and propagates.
            using (var http = new System.Net.Http.HttpClient())
                for (int i = 0; ; i++)
                {
                    try { http.GetAsync("https://localhost:" + port + "/downloads/sysario/latest.json").Wait(); return p; }
                    catch (AggregateException) when (i < 60) { Thread.Sleep(500); }
                }
        }
    }
}
