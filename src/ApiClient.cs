/*
 * Acts for one signed-in account on the upload portal. It logs in, keeps the bearer token fresh,
 * pushes claim or driver-certificate XML files and looks up their results. Every authenticated
 * call and every token refresh runs under one semaphore, so one client sends requests one at a
 * time, and a due refresh always runs just before the request that found it due. CopySessionTo
 * saves the session state and Resume restores it. SendAsync never throws for transport failures:
 * they come back as a Reply with status 0 and an error text, which PushAsync stores on the history
 * entry and StatusAsync turns into exceptions.
 */
using System;
using System.Collections;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace SysaRio {
    // Client Cổng tải lên: TLS 1.2, proxy hệ thống, không tự chuyển hướng,
    // không dùng cookie, thời gian chờ máy chủ 10 phút.
    public class ApiClient
    {
        /// <summary>
        /// PushAsync puts this text on the entry whenever it finds the session over, whether before
        /// reading the file or between send attempts.
        /// </summary>
        public const string SessionExpiredMessage = "Phiên đăng nhập đã hết hạn. Đăng nhập lại để gửi tiếp.";
        private const string PushPath = "/api/platform/kcb-3176/push";
        private const string GkskPushPath = "/api/platform/gksk-lai-xe/push";
        /// <summary>
        /// A push makes one first attempt plus at most this many retries on HTTP 429, so eleven
        /// requests in all, and the last 429 is the result that gets recorded.
        /// </summary>
        public const int MaxRateLimitRetries = 10;

        private readonly HttpClient http;
        private readonly string baseUrl;
        private readonly string username;
        /// <summary>
        /// Null both before a login succeeds and after EndSession, and SessionExpired treats null
        /// as over.
        /// </summary>
        private string token;
        private string refreshToken;
        private string refreshError;
        /// <summary>
        /// Take sets the expiry one minute short of the server's stated lifetime; refreshDueUtc is
        /// when RefreshInGateAsync next tries, and failed refreshes push it forward.
        /// </summary>
        private DateTime tokenExpiresUtc;
        private DateTime refreshDueUtc;
        private DateTime? tokenIssuedUtc;
        /// <summary>
        /// These stay null when the login or refresh reply carried no usable refresh token; a
        /// comparison with a null DateTime? is false, so CanRefresh is then false.
        /// </summary>
        private DateTime? refreshExpiresUtc;
        private DateTime? sessionExpiresUtc;
        private DateTime? lastRefreshUtc;
        /// <summary>
        /// Held for the whole of each authenticated request and each refresh, including uploads
        /// that may take minutes; SemaphoreSlim is not reentrant, so code running under it must not
        /// wait on it again.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Counts consecutive failed refreshes since the last successful Take; AuthorizedAsync
        /// reads it to decide whether a rejected token ends the session.
        /// </summary>
        private int refreshFailures;
        /// <summary>
        /// Set by EndSession and never cleared here, so once the session is ended a late refresh
        /// cannot bring it back.
        /// </summary>
        private bool closed;

        /// <summary>
        /// Awaited once per push, after the file checks and before any request; a non-null return
        /// stops the push and becomes the entry's message.
        /// </summary>
        public Func<HistoryEntry, Task<string>> Sending;
        /// <summary>
        /// Awaited after each successful refresh while the gate is still held, so it must not call
        /// an authenticated method of this client, or it would wait on itself.
        /// </summary>
        public Func<Task<string>> Refreshed;

        public string Username { get { return username; } }
        public string BaseUrl { get { return baseUrl; } }
        public string Token { get { return token; } }
        public DateTime TokenExpiresUtc { get { return tokenExpiresUtc; } }
        public DateTime? SessionExpiresUtc { get { return sessionExpiresUtc; } }
        public DateTime? LastRefreshUtc { get { return lastRefreshUtc; } }
        public DateTime RefreshDueUtc { get { return refreshDueUtc; } }
        public string RefreshError { get { return refreshError; } }
        public bool CanRefresh
        {
            get
            {
                var now = Clock();
                // Example: a refresh token whose limit passed a minute ago gives false, so no
                // refresh is tried and SessionExpired then depends only on the access token.
                return refreshToken != null && now < refreshExpiresUtc && now < sessionExpiresUtc;
            }
        }
        /// <summary>
        /// A token past its expiry that can still be refreshed counts as alive, because the next
        /// authenticated call refreshes it before sending.
        /// </summary>
        public bool SessionExpired { get { return token == null || (Clock() >= tokenExpiresUtc && !CanRefresh); } }

        // Seam cho kiểm thử: hai hàm này quyết định nhịp làm mới và cách chờ
        // trong lúc bị chặn lượt gửi, nên phải thay được không-đợi và đồng hồ
        // ảo trong bộ kiểm thử.
        public Func<DateTime> Clock = () => DateTime.UtcNow;
        public Func<TimeSpan, Task> Delay = Task.Delay;
        // Hạn thở lúc đăng xuất: khi máy chủ không nhả lượt gửi, đăng xuất
        // vẫn xong ngay — vô hiệu phiên cục bộ mới là việc thật sự.
        internal TimeSpan LogoutTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Only LoginAsync and Resume create clients, so every client starts from either a fresh
        /// login reply or a saved session; a null handler means DefaultHandler.
        /// </summary>
        private ApiClient(string baseUrl, string username, HttpMessageHandler handler)
        {
            this.baseUrl = baseUrl;
            this.username = username;
            this.http = new HttpClient(handler ?? DefaultHandler());
            this.http.Timeout = TimeSpan.FromMinutes(10);
            this.http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        }

        // User-agent lấy theo phiên bản đang chạy.
        public static readonly string UserAgent = "SysaRio/" + Updates.Current.ToString(3);

        /// <summary>
        /// Restores the saved fields without contacting the server. Take stored the expiry one
        /// minute short, so adding 1 recovers the server duration: issued 08:00 and expiry 08:59
        /// give 60 minutes and a refresh due at 08:45. If either time is missing, refreshDueUtc
        /// stays DateTime.MinValue, so a refresh is due at once whenever CanRefresh allows.
        /// </summary>
        public static ApiClient Resume(Settings saved, HttpMessageHandler handler = null)
        {
            var c = new ApiClient(saved.BaseUrl, saved.Username, handler);
            c.token = saved.Token;
            c.tokenExpiresUtc = saved.TokenExpiresUtc ?? DateTime.MinValue;
            c.tokenIssuedUtc = saved.TokenIssuedUtc;
            c.refreshToken = saved.RefreshToken;
            c.refreshExpiresUtc = saved.RefreshExpiresUtc;
            c.sessionExpiresUtc = saved.SessionExpiresUtc;
            if (saved.TokenIssuedUtc != null && saved.TokenExpiresUtc != null) {
                c.refreshDueUtc = DueAt(saved.TokenIssuedUtc.Value,
                    (saved.TokenExpiresUtc.Value - saved.TokenIssuedUtc.Value).TotalMinutes + 1);
            }
            return c;
        }

        /// <summary>
        /// The counterpart of Resume; lastRefreshUtc, the failure count and closed are not written.
        /// </summary>
        public void CopySessionTo(Settings s)
        {
            s.Token = token;
            s.TokenExpiresUtc = tokenExpiresUtc;
            s.TokenIssuedUtc = tokenIssuedUtc;
            s.RefreshToken = refreshToken;
            s.RefreshExpiresUtc = refreshExpiresUtc;
            s.SessionExpiresUtc = sessionExpiresUtc;
        }

        // Mốc làm mới: 15 phút trước hạn token, với hạn tính tối đa 120 phút.
        private static DateTime DueAt(DateTime issued, double durationMinutes)
        {
            // Example: duration 60 gives issued+45 min; duration 240 is capped to 120 and gives
            // issued+105 min; a duration under 15 minutes puts the due time before issue, so the
            // next authenticated call refreshes at once.
            return issued.AddMinutes(Math.Min(durationMinutes, 120) - 15);
        }

        // TLS 1.2 trên Windows cũ, proxy hệ thống kèm thông tin đăng nhập Windows.
        internal static HttpMessageHandler DefaultHandler()
        {
            // On Windows older than version 6.2 this forces TLS 1.2 through a process-wide
            // setting, so it also applies to every other ServicePointManager connection in the
            // process.
            if (Environment.OSVersion.Version < new Version(6, 2)) {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            var proxy = WebRequest.DefaultWebProxy;
            if (proxy != null) {
                // The credentials go on the shared default proxy object, so other users of
                // WebRequest.DefaultWebProxy get them as well.
                proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            // Redirects are not followed, so a 3xx reply reaches Reply.Message as its own error
            // text; cookies are off because authentication uses only the bearer header.
            return new HttpClientHandler() {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                Proxy = proxy,
                UseProxy = proxy != null,
                UseCookies = false
            };
        }

        /// <summary>
        /// Sends the credentials without a token and throws ApiException unless the reply is 200
        /// with a non-empty data.token. A 403 gets a fixed message about a wrong account or a
        /// locked facility; anything else gets the server message or the transport error.
        /// </summary>
        public static async Task<ApiClient> LoginAsync(string baseUrl, string username, string password,
            HttpMessageHandler handler = null)
        {
            var c = new ApiClient(baseUrl, username, handler);
            var body = new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                { "username", username }, { "password", password }
            });
            var r = await c.SendAsync(HttpMethod.Post, "/api/auth/login", body, false);
            var token = r.Str("data", "token");
            if (r.Status != 200 || string.IsNullOrEmpty(token)) {
                c.http.Dispose();
                throw new ApiException("Đăng nhập không được: " +
                    (r.Status == 403 ? "Sai tài khoản hoặc mật khẩu, hoặc cơ sở y tế đang bị khóa."
                                     : r.Message()));
            }
            c.Take(r);
            return c;
        }

        /// <summary>
        /// Loads the token times from a login or refresh reply, measured from the local clock on
        /// receipt. Example: duration 60 gives expiry now+59 min and a refresh due at now+45; a
        /// missing or zero duration counts as 60; duration 1 still gives one minute because of
        /// Math.Max. The refresh token is kept only with a positive refresh_duration and
        /// session_expires_at.
        /// </summary>
        private void Take(Reply r)
        {
            var now = Clock();
            var duration = r.Long("data", "duration");
            var refreshDuration = r.Long("data", "refresh_duration");
            var sessionExpiresMs = r.Long("data", "session_expires_at");
            if (duration <= 0) duration = 60;
            token = r.Str("data", "token");
            tokenIssuedUtc = now;
            tokenExpiresUtc = now.AddMinutes(Math.Max(1, duration - 1));
            refreshDueUtc = DueAt(now, duration);
            var refresh = r.Str("data", "refresh_token");
            var hasRefresh = !string.IsNullOrEmpty(refresh) && refreshDuration > 0 && sessionExpiresMs > 0;
            refreshToken = hasRefresh ? refresh : null;
            refreshExpiresUtc = hasRefresh ? now.AddMinutes(refreshDuration - 1) : (DateTime?)null;
            // session_expires_at is an absolute time in milliseconds since the Unix epoch, unlike
            // the relative durations in minutes.
            sessionExpiresUtc = hasRefresh ? Epoch.AddMilliseconds(sessionExpiresMs) : (DateTime?)null;
            // Resetting the count lets AuthorizedAsync again treat the next rejected token as
            // final.
            refreshFailures = 0;
            refreshError = null;
        }

        /// <summary>
        /// Public way to refresh ahead of a request; it waits behind any request in progress,
        /// because the gate is held for whole requests.
        /// </summary>
        public async Task RefreshIfDueAsync()
        {
            await gate.WaitAsync();
            try { await RefreshInGateAsync(); }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Callers must hold gate. It does nothing before refreshDueUtc or while CanRefresh is
        /// false.
        /// </summary>
        private async Task RefreshInGateAsync()
        {
            if (!CanRefresh || Clock() < refreshDueUtc) return;
            // Hạn thở cho nghi thức làm mới: máy chủ không trả lời thì chịu
            // thua để lượt gửi phía sau dùng tiếp phiên cũ (còn hợp lệ) thay
            // vì kẹt cả tiếng ở đây rồi mới thấy "phiên đã hết hạn".
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20))) {
            var r = await SendAsync(HttpMethod.Post, "/api/auth/refresh", RefreshBody(), false, cancel.Token);
            // After its timeout LogoutAsync can end the session without taking the gate; checking
            // closed after the await keeps a late refresh reply from restoring the session.
            if (closed) return;
            if (r.Status == 200 && !string.IsNullOrEmpty(r.Str("data", "token"))) {
                Take(r);
                lastRefreshUtc = tokenIssuedUtc;
                if (Refreshed != null) await Refreshed();
                return;
            }
            // A 404 drops the refresh token, so CanRefresh stays false and the current token is
            // used until it expires.
            if (r.Status == 404) { refreshToken = null; return; }
            // CM_PERMISSION_DENY on refresh ends the session at once, and every later call sees
            // SessionExpired.
            if (r.Status == 403 && r.Str("header", "res_code") == "CM_PERMISSION_DENY") {
                EndSession();
                return;
            }
            // Any other failure, a timeout included, is retried 5 seconds later the first time and
            // every minute after that. Two failures in a row set the due time to now+5s, then
            // now+1min. refreshError is what AuthorizedAsync reports once the token itself has
            // lapsed.
            refreshDueUtc = Clock() + (refreshFailures++ == 0 ? TimeSpan.FromSeconds(5) : TimeSpan.FromMinutes(1));
            refreshError = r.Message();
            }
        }

        private string RefreshBody()
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                { "refresh_token", refreshToken }
            });
        }

        /// <summary>
        /// With token null SessionExpired becomes true, and closed stops any refresh already in
        /// flight from keeping its result.
        /// </summary>
        private void EndSession() { closed = true; token = null; refreshToken = null; }

        // Máy chủ có thể giữ chặt lượt gửi đang mang token: chờ tối đa
        // LogoutTimeout, còn vô hiệu phiên cục bộ vẫn xong ngay.
        public async Task LogoutAsync()
        {
            // One cancellation source bounds both the wait for the gate and the logout request, so
            // a server that holds the upload slot cannot stall logout beyond LogoutTimeout.
            using (var timeout = new CancellationTokenSource(LogoutTimeout)) {
            try { await gate.WaitAsync(timeout.Token); }
            catch (OperationCanceledException) { EndSession(); return; }
            try {
                // The logout request goes out only while a token remains, and its result is
                // ignored; the finally block ends the session locally even when the request fails
                // or is cancelled.
                if (token != null) {
                    await SendAsync(HttpMethod.Post, "/api/auth/logout",
                        refreshToken == null ? null : RefreshBody(), true, timeout.Token);
                }
            } finally { EndSession(); gate.Release(); }
            }
        }

        /// <summary>
        /// Wraps every authenticated call: refresh if due, then send. A null result means the
        /// session is over. A Reply with only Error set means nothing usable was sent. Anything
        /// else is the server's reply.
        /// </summary>
        private async Task<Reply> AuthorizedAsync(HttpMethod method, string path, string json)
        {
            await gate.WaitAsync();
            try {
                await RefreshInGateAsync();
                if (SessionExpired) return null;
                // The token has lapsed but CanRefresh still holds, which means the refresh just
                // tried has failed; instead of sending with a dead token, the refresh error is
                // returned.
                if (Clock() >= tokenExpiresUtc) {
                    return new Reply { Error = refreshError };
                }
                var reply = await SendAsync(method, path, json, true);
                if (!TokenRejected(reply)) return reply;
                // A rejected token with no refresh failure on record, or with no way to refresh,
                // ends the session.
                if (refreshFailures == 0 || !CanRefresh) {
                    EndSession();
                    return null;
                }
                // After earlier refresh failures, forcing both the expiry and the due time to now
                // makes the next refresh run at once. The original request is not sent again, so
                // the caller gets an error reply either way and has to repeat it.
                tokenExpiresUtc = refreshDueUtc = Clock();
                await RefreshInGateAsync();
                if (SessionExpired) return null;
                return new Reply { Error = refreshError ??
                    "Chưa gửi: phiên đăng nhập vừa được làm mới lại sau khi mất kết nối." };
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Only a 403 with CM_PERMISSION_DENY whose message starts with "Token" counts; other 403
        /// replies go back to the caller as ordinary replies. Header fields are read first, then
        /// the top-level code and message.
        /// </summary>
        private static bool TokenRejected(Reply r)
        {
            return r.Status == 403 &&
                   (r.Str("header", "res_code") ?? r.Str("code")) == "CM_PERMISSION_DENY" &&
                   (r.Str("header", "res_msg") ?? r.Str("message") ?? "").StartsWith("Token", StringComparison.Ordinal);
        }

        // Gửi một file: đọc và băm trên luồng phụ, đóng khung thông điệp,
        // gắn service-type 100 rồi nộp Cổng tải lên.
        public async Task PushAsync(HistoryEntry e)
        {
            // The Id is created once and then kept, so a resend updates the same history entry.
            // Every result field is cleared first, so a push that stops early never leaves the
            // previous attempt's outcome on the entry.
            if (e.Id == null) e.Id = Guid.NewGuid().ToString("N");
            e.Account = Username; e.BaseUrl = baseUrl; e.FileName = Path.GetFileName(e.FilePath);
            e.SentAt = DateTime.UtcNow; e.HttpStatus = 0; e.ResCode = e.ResMsg = e.SubmissionId =
                e.Status = e.ProcessedAt = null;
            e.HosoTotal = e.Accepted = e.Rejected = e.Skipped = e.Superseded = 0;
            e.LastCheckedAt = null;
            e.So = null; e.Errors = e.Warnings = null;
            // Session and file problems are reported only through ResMsg, and the session is
            // checked before any file is read.
            if (SessionExpired) { e.ResMsg = SessionExpiredMessage; return; }
            // --- đọc file XML và băm trên luồng phụ ---
            var path = e.FilePath; string error = null, sender = null, sha = null, data = null;
            bool gksk = e.TxnType == Kinds.Gksk;
            // The file is read, hashed and Base64-encoded off the calling thread, and the results
            // come back through the captured locals. A non-null error means every later step is
            // skipped.
            await Task.Run(() => {
                byte[] raw;
                try {
                    long bytes = new FileInfo(path).Length;
                    // Driver certificates have their own limit of 1,048,576 bytes, checked before
                    // the general size limit and before the file is read.
                    if (gksk && bytes > Envelope.GkskMaxBytes) {
                        error = "File quá 1 MB: mỗi file là một giấy KSK lái xe, tối đa 1 MB. " +
                            "Chọn đúng file XML giấy đã ký.";
                        return;
                    }
                    if (Envelope.TooLarge(bytes)) {
                        error = "File quá lớn: cổng web nhận tối đa 32 MB mỗi lần gửi " +
                            "(file XML khoảng 24 MB). Chia nhỏ file rồi gửi lại.";
                        return;
                    }
                    raw = File.ReadAllBytes(path);
                } catch (Exception ex) {
                    // Any failure to measure or read the file, such as a missing or locked file,
                    // becomes a message instead of an exception.
                    error = "Không mở được file: " + ex.Message;
                    return;
                }
                if (gksk) {
                    // CheckGksk returns an error text or null and puts out the sender code; a null
                    // error without a sender still falls through to the check below.
                    string gkskError = Envelope.CheckGksk(raw, out sender);
                    if (gkskError != null) { error = "Không đúng mẫu XML GKSK lái xe: " + gkskError + "."; return; }
                }
                else { sender = Envelope.ReadMaCskcb(raw); }
                if (sender == null) {
                    error = "Không đọc được THONGTINDONVI/MACSKCB. " +
                        "Chọn đúng file XML GIAMDINHHS đã gửi Cổng giám định BHYT.";
                    return;
                }
                // Upper-case hex without dashes, 64 characters, compared with the stored Sha256 to
                // decide whether the existing msg_id is kept.
                using (var sha256 = SHA256.Create()) {
                    sha = BitConverter.ToString(sha256.ComputeHash(raw)).Replace("-", "");
                }
                data = Convert.ToBase64String(raw);
            });
            if (error != null) { e.ResMsg = error; return; }
            // --- giữ msg_id cũ khi file và nơi gửi không đổi ---
            if (e.MsgId != null && (e.Sha256 != sha || e.SenderId != sender)) e.MsgId = null;
            e.Sha256 = sha; e.SenderId = sender;
            // Sending the same bytes from the same sender again keeps the msg_id; a changed file
            // or sender had it cleared just above, and it gets a new one from Envelope.NewMsgId.
            if (e.MsgId == null) e.MsgId = Envelope.NewMsgId(sender, DateTime.UtcNow);
            e.ResMsg = "Đang gửi…";
            if (Sending != null) {
                var refusal = await Sending(e);
                if (refusal != null) { e.ResMsg = refusal; return; }
            }
            // --- gửi, chờ rồi thử lại khi bị giới hạn lượt gửi (HTTP 429) ---
            Reply reply = null; int rateLimitRetries = 0;
            while (true) {
                // Checked again on each pass, because the waits between attempts can outlast the
                // token.
                if (SessionExpired) { e.ResMsg = SessionExpiredMessage; return; }
                // The envelope is rebuilt for every attempt with a fresh millisecond timestamp,
                // but the msg_id and data stay the same.
                reply = await AuthorizedAsync(HttpMethod.Post,
                    gksk ? GkskPushPath : PushPath,
                    Envelope.Build(sender, e.TxnType, e.MsgId, UnixMs(DateTime.UtcNow), data));
                if (reply == null) { e.ResMsg = SessionExpiredMessage; return; }
                // Any reply other than 429 ends the loop, a status 0 transport error included; so
                // does the tenth retry, which leaves that 429 as the result.
                if (reply.Status != 429 || rateLimitRetries >= MaxRateLimitRetries) break;
                var hinted = reply.RetryAfter ?? TimeSpan.Zero;
                var own = TimeSpan.FromSeconds(RateLimitBackoffSeconds[
                    Math.Min(rateLimitRetries, RateLimitBackoffSeconds.Length - 1)]);
                // Waits for the larger of Retry-After and the table value, plus 2 seconds, capped
                // at 2 minutes. First retry without a hint: 2+2=4s. Fourth retry with a 45s hint:
                // 45 beats 20, so 47s. Seventh retry with a 150s hint: 152s, cut to 120s.
                var wait = (hinted > own ? hinted : own) + TimeSpan.FromSeconds(2);
                await Delay(wait > MaxRetryWait ? MaxRetryWait : wait);
                rateLimitRetries++;
            }
            // Only the immediate receipt is stored here; StatusAsync fills in the processing
            // counts later, except for driver certificates, which are settled in this same call.
            e.HttpStatus = reply.Status;
            e.ResCode = reply.Str("header", "res_code");
            e.ResMsg = reply.Message();
            e.SubmissionId = reply.Str("data", "submission_id");
            e.HosoTotal = (int)reply.Long("data", "hoso_total");
            if (gksk && e.IsReceived()) TakeGksk(e, reply);
        }

        private static readonly TimeSpan MaxRetryWait = TimeSpan.FromMinutes(2);

        /// <summary>
        /// The index is the retry count, clamped to the last element, so the sixth and later
        /// retries wait at least 60 seconds plus the extra 2.
        /// </summary>
        public static readonly int[] RateLimitBackoffSeconds = { 2, 5, 10, 20, 30, 60 };

        // Giấy KSK lái xe xử lý xong ngay trong cùng một lời gọi: chấp nhận
        // hoặc từ chối, không có trạng thái trung gian và không có hồ sơ
        // "bị thay thế".
        private static void TakeGksk(HistoryEntry e, Reply r)
        {
            // Any other status leaves the entry's result fields as they are.
            var status = r.Str("data", "status");
            if (status != "accepted" && status != "rejected") return;
            e.Status = "completed";
            e.HosoTotal = 1;
            // Each file holds exactly one certificate, so the counts are either 1/0 or 0/1.
            e.Accepted = status == "accepted" ? 1 : 0;
            e.Rejected = 1 - e.Accepted;
            e.So = r.Str("data", "so");
            e.Errors = Codes(r.Get("data", "errors"));
            e.Warnings = Codes(r.Get("data", "warnings"));
            e.ProcessedAt = DateTime.UtcNow.AddHours(7).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            e.LastCheckedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Keeps only object entries with a non-empty code; code or field values that are not
        /// strings become null, and a missing or non-list value gives an empty list.
        /// </summary>
        private static List<Dictionary<string, string>> Codes(object list)
        {
            return (list as IEnumerable ?? new object[0])
                .OfType<Dictionary<string, object>>()
                .Select(d => { object c, f; d.TryGetValue("code", out c); d.TryGetValue("field", out f);
                    return new Dictionary<string, string> { { "code", c as string }, { "field", f as string } }; })
                .Where(d => !string.IsNullOrEmpty(d["code"])).ToList();
        }

        // Tra kết quả xử lý theo msg_id.
        public async Task<List<Dictionary<string, object>>> StatusAsync(HistoryEntry e)
        {
            // Unlike PushAsync, this method throws. It raises SessionExpiredException when the
            // session is over, and ApiException for a non-200 reply, for a transport error, or for
            // a data field that is not an object. MsgId must be set, because Uri.EscapeDataString
            // throws on null.
            if (SessionExpired) throw new SessionExpiredException();
            bool gksk = e.TxnType == Kinds.Gksk;
            var r = await AuthorizedAsync(HttpMethod.Get,
                (gksk ? "/api/platform/gksk-lai-xe/status" : "/api/platform/kcb-3176/status")
                + "?msg_id=" + Uri.EscapeDataString(e.MsgId), null);
            if (r == null) throw new SessionExpiredException();
            if (r.Status != 200 || !(r.Get("data") is Dictionary<string, object>)) {
                throw new ApiException("Tra cứu không được: " + r.Message());
            }
            // Driver certificates reuse TakeGksk and return e.GkskItems() instead of server items.
            if (gksk) {
                TakeGksk(e, r);
                return e.GkskItems();
            }
            // Reply.Long turns counts missing from the reply into 0.
            e.Status = r.Str("data", "status");
            e.HosoTotal = (int)r.Long("data", "hoso_total");
            e.Accepted = (int)r.Long("data", "hoso_accepted");
            e.Rejected = (int)r.Long("data", "hoso_rejected");
            e.Skipped = (int)r.Long("data", "hoso_skipped");
            e.Superseded = (int)r.Long("data", "hoso_superseded");
            e.ProcessedAt = r.Str("data", "processed_at");
            e.LastCheckedAt = DateTime.UtcNow;
            // Items that are not JSON objects are dropped.
            var items = r.Get("data", "items");
            return (items as IEnumerable ?? new object[0])
                .OfType<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// Never throws for connection errors or timeouts; both return a Reply with Status 0 and
        /// Error set. A caller's cancellation and the 10-minute HttpClient timeout both arrive as
        /// TaskCanceledException, and cancel.IsCancellationRequested tells them apart.
        /// </summary>
        private async Task<Reply> SendAsync(HttpMethod method, string path, string json, bool auth,
            CancellationToken cancel = default(CancellationToken))
        {
            var reply = new Reply();
            try {
                using (var req = new HttpRequestMessage(method, baseUrl + path)) {
                    req.Headers.Accept.ParseAdd("*/*");
                    // The token is read at send time, so a refresh completed earlier under the
                    // same gate hold is used.
                    if (auth) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (json != null)
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    // Only the two push paths get this header, matched by exact string.
                    if (path == PushPath || path == GkskPushPath) req.Headers.Add("service-type", "100");
                    using (var res = await http.SendAsync(req, cancel)) {
                        reply.Status = (int)res.StatusCode;
                        // Only the delta form of Retry-After is read; a date form leaves
                        // RetryAfter null, and PushAsync then uses its own backoff.
                        if (res.Headers.RetryAfter != null) reply.RetryAfter = res.Headers.RetryAfter.Delta;
                        string body = res.Content == null ? "" : await res.Content.ReadAsStringAsync();
                        // Thân không phải JSON thì Json để trống; Message() dựa vào mã HTTP.
                        try { reply.Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                            .DeserializeObject(body) as Dictionary<string, object>; }
                        catch (ArgumentException) {}
                    }
                }
            }
            catch (HttpRequestException ex) {
                // Walks the whole InnerException chain and shows the innermost message.
                Exception inner = ex; while (inner.InnerException != null) inner = inner.InnerException;
                reply.Error = "Không kết nối được máy chủ: " + inner.Message;
            }
            catch (TaskCanceledException) {
                reply.Error = cancel.IsCancellationRequested
                    ? "Máy chủ không phản hồi."
                    : "Máy chủ không phản hồi trong 10 phút.";
            }
            return reply;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, truncated; the argument must be UTC for the value to
        /// be right.
        /// </summary>
        private static long UnixMs(DateTime utc)
        {
            return (long)(utc - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// A parsed HTTP reply. Status 0 means no response arrived, and Error says why. Json is
        /// null when the body was empty, was not JSON, or was not an object.
        /// </summary>
        private class Reply
        {
            public int Status;
            public Dictionary<string, object> Json;
            public string Error;
            public TimeSpan? RetryAfter;
            public object Get(params string[] keys)
            {
                // Walks nested objects key by key; a missing key or a step that is not an object
                // gives null, so callers can read deep paths without checking each level.
                object cur = Json;
                foreach (var k in keys) {
                    var d = cur as Dictionary<string, object>;
                    if (d == null || !d.TryGetValue(k, out cur)) return null;
                }
                return cur;
            }
            public string Str(params string[] keys)
            {
                var o = Get(keys);
                return o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
            }
            public long Long(params string[] keys)
            {
                long n;
                // Missing, non-numeric or fractional values give 0; for example 1.5 reads as 0.
                return long.TryParse(Str(keys), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
            }
            public string Message()
            {
                // Server text wins over the transport error and the status texts: a 429 with a
                // res_msg shows the server text, and a 429 with an empty body shows the fixed
                // retry message.
                var msg = Str("header", "res_msg") ?? Str("message");
                if (!string.IsNullOrEmpty(msg)) return msg;
                if (Error != null) return Error;
                if (Status == 413) return "File quá lớn: cổng web nhận tối đa 32 MB mỗi lần gửi. Chia nhỏ file rồi gửi lại.";
                if (Status == 429) return "Quá nhiều yêu cầu, thử lại sau ít phút.";
                if (Status >= 300 && Status < 400) return "Máy chủ chuyển hướng (HTTP " + Status + "): kiểm tra lại địa chỉ máy chủ.";
                return "Máy chủ trả HTTP " + Status + ".";
            }
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
