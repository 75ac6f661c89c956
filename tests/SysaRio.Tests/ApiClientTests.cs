/*
 * Rules of ApiClient.cs, through its handler parameter: login, token refresh, a rejected token, the
 * back-off on HTTP 429, the MSG_ID of a push, and result look-ups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace SysaRio.Tests
{
    public class ApiClientTests
    {
        const string Base = "https://portal.example";

        /// <summary>Answers each request with the next reply given, and keeps what it was sent.</summary>
        sealed class Replies : HttpMessageHandler
        {
            /// <summary>
            /// Each reply is a factory run inside SendAsync, so a queued failure throws at the
            /// moment of sending, as a real transport error would.
            /// </summary>
            readonly Queue<Func<HttpResponseMessage>> next = new Queue<Func<HttpResponseMessage>>();
            /// <summary>
            /// Records the path with its query, the Authorization header text, the body and the
            /// service-type header of every request, in order.
            /// </summary>
            public readonly List<(string path, string auth, string body, string serviceType)> Sent = new List<(string, string, string, string)>();

            /// <summary>
            /// Returns the same handler, so replies chain in the order they will be served;
            /// retryAfter becomes a Retry-After header in seconds.
            /// </summary>
            public Replies Then(int status, string json = "", int? retryAfter = null)
            {
                next.Enqueue(() =>
                {
                    var r = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                    if (retryAfter.HasValue) r.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(retryAfter.Value));
                    return r;
                });
                return this;
            }

            public Replies Fail(string message)
            {
                // The IOException's message is the part the login test expects to reappear in
                // ApiException's text.
                next.Enqueue(() => throw new HttpRequestException("gửi lỗi", new IOException(message)));
                return this;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                Sent.Add((request.RequestUri.PathAndQuery, request.Headers.Authorization?.ToString(),
                    request.Content == null ? null : await request.Content.ReadAsStringAsync(),
                    request.Headers.TryGetValues("service-type", out var v) ? v.Single() : null));
                // Once the queue is empty, every further request gets HTTP 500, so a test that
                // queues too few replies still gets an answer.
                return next.Count > 0 ? next.Dequeue()() : new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Builds a login or refresh body whose refresh token is "R-" plus the token, so a test can
        /// check which token a refresh sent; session_expires_at is fixed and read back as
        /// SessionExpiresUtc.
        /// </summary>
        static string Session(string token, int duration = 60) =>
            "{\"data\":{\"token\":\"" + token + "\",\"duration\":" + duration + ",\"refresh_token\":\"R-" + token +
            "\",\"refresh_duration\":1440,\"session_expires_at\":1893456000000}}";

        /// <summary>
        /// Queues a 60-minute session for token T1 ahead of anything the caller queues afterwards,
        /// then blocks until login finishes.
        /// </summary>
        static ApiClient Login(Replies replies, int duration = 60) =>
            ApiClient.LoginAsync(Base, "u", "p", replies.Then(200, Session("T1", duration))).Result;

        static Dictionary<string, object> Json(string s) => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(s);

        /// <summary>
        /// Wait wraps the failure in AggregateException, so the inner exception is rethrown for
        /// ThrowsAny to match ApiException or any subclass.
        /// </summary>
        static string Error(Func<Task> call) => Assert.ThrowsAny<ApiException>(() => { try { call().Wait(); } catch (AggregateException e) { throw e.InnerException; } }).Message;

        [Fact]
        public void LoginTakesTheSessionOrSaysWhy()
        {
            var replies = new Replies();
            var before = DateTime.UtcNow;
            var c = Login(replies);
            // Login is expected to go out with no Authorization header.
            Assert.Equal(("/api/auth/login", (string)null), (replies.Sent[0].path, replies.Sent[0].auth));
            Assert.Equal(new object[] { "u", "p" }, new[] { Json(replies.Sent[0].body)["username"], Json(replies.Sent[0].body)["password"] });
            Assert.Equal(new object[] { "T1", new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc), true, false },
                new object[] { c.Token, c.SessionExpiresUtc, c.CanRefresh, c.SessionExpired });
            // The login clock is not injected, so expiry is checked within the span from before
            // the call to now: a 60-minute token expires at 59 minutes and refreshing is due at
            // 45.
            Assert.InRange(c.TokenExpiresUtc, before.AddMinutes(59), DateTime.UtcNow.AddMinutes(59));
            Assert.InRange(c.RefreshDueUtc, before.AddMinutes(45), DateTime.UtcNow.AddMinutes(45));

            // A 403 gives a fixed message whatever res_msg says, while the 500 below passes its
            // res_msg through, a 200 with no token reports the HTTP status, and a transport
            // failure quotes the inner error.
            Assert.Equal("Đăng nhập không được: Sai tài khoản hoặc mật khẩu, hoặc cơ sở y tế đang bị khóa.",
                Error(() => ApiClient.LoginAsync(Base, "u", "x", new Replies().Then(403, "{\"header\":{\"res_msg\":\"khác\"}}"))));
            Assert.Equal("Đăng nhập không được: Bảo trì", Error(() => ApiClient.LoginAsync(Base, "u", "p", new Replies().Then(500, "{\"header\":{\"res_msg\":\"Bảo trì\"}}"))));
            Assert.Equal("Đăng nhập không được: Máy chủ trả HTTP 200.", Error(() => ApiClient.LoginAsync(Base, "u", "p", new Replies().Then(200, "{\"data\":{}}"))));
            Assert.Equal("Đăng nhập không được: Không kết nối được máy chủ: mất mạng", Error(() => ApiClient.LoginAsync(Base, "u", "p", new Replies().Fail("mất mạng"))));
        }

        [Fact]
        public void RefreshWhenDueAndRetriedAfterFailures()
        {
            var replies = new Replies();
            var c = Login(replies);
            var now = DateTime.UtcNow;
            c.Clock = () => now;
            bool refreshed = false;
            c.Refreshed = () => { refreshed = true; return Task.FromResult<string>(null); };

            // At 44 minutes refreshing is not yet due, so only the login request has been sent.
            now = now.AddMinutes(44);
            c.RefreshIfDueAsync().Wait();
            Assert.Single(replies.Sent);
            now = now.AddMinutes(2);
            replies.Then(200, Session("T2"));
            c.RefreshIfDueAsync().Wait();
            // At 46 minutes the refresh posts the refresh token from login, takes T2, stamps
            // LastRefreshUtc from the injected clock and runs the Refreshed callback.
            Assert.Equal("R-T1", Json(replies.Sent[1].body)["refresh_token"]);
            Assert.Equal(new object[] { "T2", now, true }, new object[] { c.Token, c.LastRefreshUtc, refreshed });

            // Failures are tried again after 5 seconds, then every minute.
            now = now.AddMinutes(46);
            // The T2 session was refreshed at the previous now, so 46 more minutes makes it due
            // again; the 500 and 502 serve the two failing attempts.
            replies.Then(500).Then(502);
            c.RefreshIfDueAsync().Wait();
            Assert.Equal(new object[] { now.AddSeconds(5), "Máy chủ trả HTTP 500." }, new object[] { c.RefreshDueUtc, c.RefreshError });
            now = now.AddSeconds(5);
            c.RefreshIfDueAsync().Wait();
            Assert.Equal(now.AddMinutes(1), c.RefreshDueUtc);
            // A forgotten refresh token stops refreshing; a denied session ends.
            now = now.AddMinutes(1);
            replies.Then(404);
            c.RefreshIfDueAsync().Wait();
            // A 404 on refresh only turns CanRefresh off; the session is not ended.
            Assert.Equal(new object[] { false, false }, new object[] { c.CanRefresh, c.SessionExpired });

            var deniedReplies = new Replies();
            var denied = Login(deniedReplies, 10);
            // A CM_PERMISSION_DENY 403 on refresh ends the session, unlike the 404 above.
            deniedReplies.Then(403, "{\"header\":{\"res_code\":\"CM_PERMISSION_DENY\"}}");
            denied.RefreshIfDueAsync().Wait();
            Assert.True(denied.SessionExpired);
        }

        [Fact]
        public void ARejectedTokenEndsTheSessionUnlessARefreshFailedBefore()
        {
            var file = Samples.Kcb(Samples.NewDir(), "a.xml");
            const string rejected = "{\"header\":{\"res_code\":\"CM_PERMISSION_DENY\",\"res_msg\":\"Token hết hạn\"}}";

            var replies = new Replies();
            var c = Login(replies);
            // This CM_PERMISSION_DENY reply is expected only to mark the pushed entry, with its
            // status and message, and the session goes on.
            replies.Then(403, "{\"header\":{\"res_code\":\"CM_PERMISSION_DENY\",\"res_msg\":\"Cơ sở bị khóa\"}}");
            var e = new HistoryEntry { FilePath = file, TxnType = Kinds.Bhyt };
            c.PushAsync(e).Wait();
            Assert.Equal(new object[] { 403, "Cơ sở bị khóa", false }, new object[] { e.HttpStatus, e.ResMsg, c.SessionExpired });

            // The reply with the other res_msg ends the session: the entry takes
            // SessionExpiredMessage and any later status look-up throws SessionExpiredException.
            replies.Then(403, rejected);
            c.PushAsync(e).Wait();
            Assert.Equal(new object[] { ApiClient.SessionExpiredMessage, true }, new object[] { e.ResMsg, c.SessionExpired });
            Assert.Throws<SessionExpiredException>(() => { try { c.StatusAsync(e).Wait(); } catch (AggregateException x) { throw x.InnerException; } });

            // After a failed refresh the client refreshes instead, and the push is to be repeated.
            replies = new Replies();
            c = Login(replies);
            var now = DateTime.UtcNow.AddMinutes(46);
            c.Clock = () => now;
            // The 500 fails the scheduled refresh, the 403 rejects the push, and the 200 serves
            // the refresh the rejection triggers.
            replies.Then(500).Then(403, rejected).Then(200, Session("T2"));
            c.RefreshIfDueAsync().Wait();
            // One second is less than the 5-second retry, so the refresh with T2 comes from the
            // rejected push and not from the schedule; the entry is left unsent with HttpStatus 0.
            now = now.AddSeconds(1);
            c.PushAsync(e).Wait();
            Assert.Equal(new object[] { 0, "Chưa gửi: phiên đăng nhập vừa được làm mới lại sau khi mất kết nối.", "T2", false },
                new object[] { e.HttpStatus, e.ResMsg, c.Token, c.SessionExpired });
        }

        [Fact]
        public void RateLimitedPushesWaitAndKeepTheirMsgId()
        {
            var file = Samples.Kcb(Samples.NewDir(), "a.xml");
            var replies = new Replies();
            var c = Login(replies);
            var waits = new List<TimeSpan>();
            // Waits are recorded instead of slept, so the back-off is checked without delay.
            c.Delay = d => { waits.Add(d); return Task.CompletedTask; };
            // Expected waits: a 429 with no Retry-After waits 4 seconds, a Retry-After of 45 waits
            // 47, and one of 150 is held to 120.
            replies.Then(429).Then(429, "", 45).Then(429, "", 150)
                .Then(200, "{\"header\":{\"res_code\":\"PS_SYNC_SUCCESS\",\"res_msg\":\"ok\"},\"data\":{\"submission_id\":\"S1\",\"hoso_total\":1}}");
            var e = new HistoryEntry { FilePath = file, TxnType = Kinds.Bhyt };
            c.PushAsync(e).Wait();
            Assert.Equal(new[] { 4, 47, 120 }, waits.Select(w => (int)w.TotalSeconds));
            // Skip(1) drops the login request; every push attempt must carry one and the same
            // msg_id.
            Assert.Single(replies.Sent.Skip(1).Select(s => ((Dictionary<string, object>)Json(s.body)["header"])["msg_id"]).Distinct());
            Assert.Equal(new object[] { 200, "PS_SYNC_SUCCESS", "S1", 1 }, new object[] { e.HttpStatus, e.ResCode, e.SubmissionId, e.HosoTotal });

            // The tenth retry's 429 is the result.
            replies = new Replies();
            c = Login(replies);
            c.Delay = d => Task.CompletedTask;
            // Twelve requests are expected: login, the first push and ten retries, the last 429
            // being kept as the entry's result.
            for (int i = 0; i < 12; i++) replies.Then(429);
            c.PushAsync(e).Wait();
            Assert.Equal(12, replies.Sent.Count);
            Assert.Equal(new object[] { 429, "Quá nhiều yêu cầu, thử lại sau ít phút." }, new object[] { e.HttpStatus, e.ResMsg });
        }

        [Fact]
        public void PushKeepsTheMsgIdOnlyForTheSameFileAndSender()
        {
            var dir = Samples.NewDir();
            var file = Samples.Kcb(dir, "a.xml");
            var replies = new Replies();
            var c = Login(replies);
            var e = new HistoryEntry { FilePath = file, TxnType = Kinds.DichVu };
            // One 503 for each of the three pushes below, so every push gets a reply and none is
            // retried by the back-off.
            replies.Then(503).Then(503).Then(503);
            c.PushAsync(e).Wait();
            var first = e.MsgId;
            var sent = replies.Sent.Last();
            var envelope = Json(sent.body);
            var header = (Dictionary<string, object>)envelope["header"];
            // The sender_id is expected to equal the SenderId the entry takes, and the data field
            // to be the file's bytes in base64.
            Assert.Equal(new object[] { "/api/platform/kcb-3176/push", "Bearer T1", "100", "79001", Kinds.DichVu, first },
                new object[] { sent.path, sent.auth, sent.serviceType, header["sender_id"], header["txn_type"], header["msg_id"] });
            Assert.Equal(File.ReadAllBytes(file), Convert.FromBase64String((string)envelope["data"]));
            Assert.Equal(new object[] { 503, "Máy chủ trả HTTP 503.", "79001" }, new object[] { e.HttpStatus, e.ResMsg, e.SenderId });

            // Pushing the unchanged file again keeps the msg_id, but after the file is written
            // again a new one is made.
            c.PushAsync(e).Wait();
            Assert.Equal(first, e.MsgId);
            Samples.Kcb(dir, "a.xml");
            c.PushAsync(e).Wait();
            Assert.NotEqual(first, e.MsgId);

            // File problems stop the push before anything is sent.
            int count = replies.Sent.Count;
            var missing = new HistoryEntry { FilePath = Path.Combine(dir, "none.xml"), TxnType = Kinds.Bhyt };
            c.PushAsync(missing).Wait();
            Assert.StartsWith("Không mở được file: ", missing.ResMsg);
            var noCode = new HistoryEntry { FilePath = Samples.Write(dir, "b.xml", "<GIAMDINHHS/>"), TxnType = Kinds.Bhyt };
            c.PushAsync(noCode).Wait();
            Assert.StartsWith("Không đọc được THONGTINDONVI/MACSKCB", noCode.ResMsg);
            var notSigned = new HistoryEntry { FilePath = file, TxnType = Kinds.Gksk };
            c.PushAsync(notSigned).Wait();
            Assert.StartsWith("Không đúng mẫu XML GKSK lái xe: đây là file KCB", notSigned.ResMsg);
            // A Sending callback that returns text stops the push and that text becomes the
            // entry's ResMsg.
            c.Sending = x => Task.FromResult("Không lưu được lịch sử");
            c.PushAsync(e).Wait();
            Assert.Equal("Không lưu được lịch sử", e.ResMsg);
            Assert.Equal(count, replies.Sent.Count);
        }

        [Fact]
        public void StatusReadsKcbResultsAndSettlesCertificates()
        {
            var replies = new Replies();
            var c = Login(replies);
            // The plus sign is expected to be escaped in the query as %2B.
            var kcb = new HistoryEntry { MsgId = "M+1", TxnType = Kinds.Bhyt };
            replies.Then(200, "{\"data\":{\"status\":\"completed\",\"hoso_total\":3,\"hoso_accepted\":1,\"hoso_rejected\":1,\"hoso_skipped\":1," +
                "\"hoso_superseded\":0,\"processed_at\":\"2026-06-01 10:00:00\",\"items\":[{\"ma_lk\":\"A\"},{\"ma_lk\":\"B\"},5]}}");
            var items = c.StatusAsync(kcb).Result;
            Assert.Equal("/api/platform/kcb-3176/status?msg_id=M%2B1", replies.Sent.Last().path);
            Assert.Equal(new object[] { "A", "B" }, items.Select(i => i["ma_lk"]));
            Assert.Equal(new object[] { "completed", 3, 1, 1, 1, "2026-06-01 10:00:00" },
                new object[] { kcb.Status, kcb.HosoTotal, kcb.Accepted, kcb.Rejected, kcb.Skipped, kcb.ProcessedAt });
            Assert.NotNull(kcb.LastCheckedAt);
            // A failed look-up throws with the server's res_msg after a fixed prefix.
            replies.Then(404, "{\"header\":{\"res_msg\":\"Không có lần gửi này.\"}}");
            Assert.Equal("Tra cứu không được: Không có lần gửi này.", Error(() => c.StatusAsync(kcb)));

            var gksk = new HistoryEntry { MsgId = "G1", TxnType = Kinds.Gksk };
            // A rejected certificate is expected to settle as completed, with one record rejected
            // and none accepted, and one row whose ma_lk is the certificate's so; errors with an
            // empty or missing code are dropped, leaving only SO_DA_GUI.
            replies.Then(200, "{\"data\":{\"status\":\"rejected\",\"so\":\"KSK-1\",\"errors\":[{\"code\":\"SO_DA_GUI\",\"field\":\"SO\"}," +
                "{\"code\":\"\",\"field\":\"X\"},{\"field\":\"Y\"}],\"warnings\":[]}}");
            var row = c.StatusAsync(gksk).Result.Single();
            Assert.Equal("/api/platform/gksk-lai-xe/status?msg_id=G1", replies.Sent.Last().path);
            Assert.Equal(new object[] { "completed", 1, 0, 1, "KSK-1" }, new object[] { gksk.Status, gksk.HosoTotal, gksk.Accepted, gksk.Rejected, gksk.So });
            Assert.Equal(new object[] { "KSK-1", "rejected" }, new[] { row["ma_lk"], row["status"] });
            Assert.Equal("SO_DA_GUI", ((Dictionary<string, object>)((List<object>)row["errors"]).Single())["code"]);
        }
    }
}
