/*
 * Holds the shared model and helpers of the uploader: the kind values of the three sources,
 * per-user settings with the saved login session, one history entry per send with its result-check
 * rules, the update manifest check, building and pre-checking the upload envelope, base URL
 * checks, and encrypted storage. Settings and HistoryData are plain property bags that SecureStore
 * turns into JSON, encrypts with DPAPI and writes through a temp file. A file passes Envelope's
 * checks (size, sender code, GKSK tags) before Build wraps it. The HistoryEntry kept for that send
 * later decides whether it is pending, due for a result check or can be resent with the same
 * MSG_ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;

namespace SysaRio
{
    /// <summary>
    /// The three constants are the kind values kept in the configuration; Of maps both these values
    /// and the short forms dv and gksk onto them.
    /// </summary>
    public static class Kinds
    {
        public const string Bhyt = "sync_kcb_qd3176_bhyt";
        public const string DichVu = "sync_kcb_qd3176_dichvu";
        public const string Gksk = "sync_gksk_lai_xe";

        /// <summary>Đưa về giá trị trong cấu hình; giá trị lạ coi là BHYT.</summary>
        public static string Of(string s)
        {
            if (s == DichVu || s == "dv") return DichVu;
            if (s == Gksk || s == "gksk") return Gksk;
            // Null, empty and any unknown text, including a different case such as DV, fall
            // through to Bhyt.
            return Bhyt;
        }
    }

    // ============================================================
    // Cấu hình
    // ============================================================

    public class Settings
    {
        public string BaseUrl { get; set; }
        public string Username { get; set; }

        // Phiên đăng nhập đã lưu. Hết hạn thì phải đăng nhập lại.
        public string Token { get; set; }
        /// <summary>
        /// HasSession compares this with a UTC now; a null expiry counts as not live even when
        /// Token is set.
        /// </summary>
        public DateTime? TokenExpiresUtc { get; set; }
        public DateTime? TokenIssuedUtc { get; set; }

        // Refresh token và hạn cứng của cả phiên đăng nhập.
        public string RefreshToken { get; set; }
        public DateTime? RefreshExpiresUtc { get; set; }
        /// <summary>
        /// Caps the refresh path in HasSession: a live refresh token is not enough once this limit
        /// has passed, and a null value also fails, because a lifted comparison with null is false.
        /// </summary>
        public DateTime? SessionExpiresUtc { get; set; }

        /// <summary>Không dùng nữa. Giữ thuộc tính để settings.dat cũ còn đọc được.</summary>
        public string Password { get; set; }

        // Tự động gửi
        public bool AutoSend { get; set; }
        /// <summary>Tài khoản (máy chủ + tên đăng nhập) đang hẹn gửi tự động.</summary>
        public string AutoSendAccount { get; set; }
        /// <summary>Máy chủ của tài khoản đang hẹn gửi tự động.</summary>
        public string AutoSendBaseUrl { get; set; }
        public string BhytFolder { get; set; }
        public string DichVuFolder { get; set; }
        /// <summary>
        /// Raw stored value; read Interval instead, which turns anything outside 1 to 120,
        /// including the 0 of a fresh Settings, into 15.
        /// </summary>
        public int IntervalMinutes { get; set; } // 1-120

        // Nguồn thứ ba - giấy khám sức khoẻ lái xe.
        public string GkskFolder { get; set; }
        public string GkskArchiveFolder { get; set; }

        /// <summary>Chỉ gom file từ ngày này trở đi (dd/MM/yyyy). Bỏ trống thì lấy hết.</summary>
        public string SinceDate { get; set; }
        public bool DeleteAfterDone { get; set; }
        public bool MoveAfterDone { get; set; }
        public string BhytArchiveFolder { get; set; }
        public string DichVuArchiveFolder { get; set; }

        // Đóng cửa sổ thì thu xuống khay; chưa đặt thì mặc định có.
        public bool? CloseToTray { get; set; }

        /// <summary>
        /// ScriptIgnore keeps these computed values out of the JSON that SecureStore writes, so
        /// only the raw fields are saved. Example: IntervalMinutes 0 gives 15, 120 gives 120, 121
        /// gives 15.
        /// </summary>
        [ScriptIgnore]
        public int Interval => IntervalMinutes >= 1 && IntervalMinutes <= 120 ? IntervalMinutes : 15;

        /// <summary>
        /// A null value means never set and counts as true.
        /// </summary>
        [ScriptIgnore]
        public bool ToTray => CloseToTray ?? true;

        /// <summary>
        /// True when the access token is still valid, or when it has expired but the refresh token
        /// is valid and the hard session limit still lies ahead. Example: access expired, refresh
        /// valid, SessionExpiresUtc null gives false.
        /// </summary>
        public bool HasSession(DateTime utcNow)
        {
            return Live(Token, TokenExpiresUtc, utcNow)
                || (Live(RefreshToken, RefreshExpiresUtc, utcNow) && utcNow < SessionExpiresUtc);
        }

        static bool Live(string token, DateTime? expires, DateTime utcNow)
        {
            return !string.IsNullOrEmpty(token) && expires.HasValue && utcNow < expires.Value;
        }

        /// <summary>Đổi máy chủ/tài khoản thì phiên cũ phải đi theo, không thì gửi nhầm chỗ.</summary>
        public void SetAccount(string baseUrl, string username)
        {
            BaseUrl = baseUrl;
            Username = username;
            // The session is cleared even when the same server and user are set again.
            ClearSession();
        }

        /// <summary>Tự gửi đang hẹn có đúng tài khoản hiện tại không. Khác (hoặc chưa rõ) thì phải hỏi lại.</summary>
        public bool PauseIfAccountChanged()
        {
            // Returns false when auto send is off or both the saved auto-send account and server
            // equal the current ones, ignoring case; otherwise switches AutoSend off and returns
            // true. A null AutoSendAccount against a set Username counts as changed, two nulls
            // count as equal.
            if (!AutoSend || (StringComparer.OrdinalIgnoreCase.Equals(AutoSendAccount, Username)
                && StringComparer.OrdinalIgnoreCase.Equals(AutoSendBaseUrl, BaseUrl))) return false;
            AutoSend = false;
            return true;
        }

        /// <summary>Xoá mật khẩu cũ còn lưu. Trả true nếu có xoá.</summary>
        public bool DropPassword()
        {
            // The result tells whether the settings object changed.
            if (Password == null) return false;
            Password = null;
            return true;
        }

        /// <summary>
        /// Clears all six session fields together, so HasSession finds no live token through either
        /// path; account, folders and auto-send settings stay.
        /// </summary>
        public void ClearSession()
        {
            Token = null;
            TokenExpiresUtc = null;
            TokenIssuedUtc = null;
            RefreshToken = null;
            RefreshExpiresUtc = null;
            SessionExpiresUtc = null;
        }
    }

    // ============================================================
    // Lịch sử gửi
    // ============================================================

    public class HistoryData
    {
        /// <summary>
        /// Created on first read, so Entries is never null, even after JSON that lacks the list or
        /// sets it to null.
        /// </summary>
        List<HistoryEntry> entries;
        public List<HistoryEntry> Entries { get => entries ?? (entries = new List<HistoryEntry>()); set => entries = value; }
    }

    /// <summary>
    /// One send of one file: the request identity, the HTTP reply and the result counts filled in
    /// by later checks.
    /// </summary>
    public class HistoryEntry
    {
        public string Id { get; set; }
        public string Account { get; set; }
        public string BaseUrl { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string TxnType { get; set; }
        public string SenderId { get; set; }
        public string MsgId { get; set; }
        public string Sha256 { get; set; }
        /// <summary>
        /// DueForCheck compares this with a UTC now, so it must hold UTC.
        /// </summary>
        public DateTime SentAt { get; set; }

        /// <summary>
        /// ResendKeepsMsgId treats 0 the same as 429 and 5xx replies.
        /// </summary>
        public int HttpStatus { get; set; }
        public string ResCode { get; set; }   // PS_SYNC_SUCCESS
        public string ResMsg { get; set; }

        // Kiểm tra kết quả
        public string SubmissionId { get; set; }
        public int HosoTotal { get; set; }
        /// <summary>
        /// Only completed and failed end the waiting in IsPending; any other value, null included,
        /// keeps a received entry pending.
        /// </summary>
        public string Status { get; set; } // queued/processing/completed/failed
        public int Accepted { get; set; }
        public int Rejected { get; set; }
        public int Skipped { get; set; }
        public int Superseded { get; set; }
        public string ProcessedAt { get; set; }
        /// <summary>
        /// Paces result checks: DueForCheck waits at least 9 seconds after this time.
        /// </summary>
        public DateTime? LastCheckedAt { get; set; }

        // File do việc gửi tự động gom đưa tới.
        public bool Auto { get; set; }

        // Số lần gửi tự động đã thử và lúc được thử lại.
        public int AutoAttempts { get; set; }
        public DateTime? NextAttemptUtc { get; set; }

        public DateTime? DeletedAt { get; set; }

        /// <summary>Số giấy GKSK.</summary>
        public string So { get; set; }

        // Từ kết quả tải về, tách theo hồ sơ trong file (thường chỉ một).
        public List<Dictionary<string, string>> Errors { get; set; }   // danh mục lỗi
        public List<Dictionary<string, string>> Warnings { get; set; } // cảnh báo

        /// <summary>Kết quả GKSK đưa vào bảng. Bỏ các mục có giá trị null.</summary>
        public List<Dictionary<string, object>> GkskItems()
        {
            // Before the status is completed the table gets an empty list rather than partial
            // data.
            if (Status != "completed") return new List<Dictionary<string, object>>();
            // Copies each error or warning dictionary without its null values, boxing the rest as
            // objects; a null list becomes empty.
            var clean = new Func<List<Dictionary<string, string>>, List<object>>(l =>
                (l ?? new List<Dictionary<string, string>>()).Select(d =>
                    (object)d.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => (object)kv.Value)).ToList());
            // Always exactly one row, with hoso_index 1 and the certificate number as ma_lk; any
            // Rejected above zero marks it rejected, so Rejected 0 with Accepted 0 still shows
            // accepted.
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "hoso_index", 1 }, { "ma_lk", So },
                    { "status", Rejected > 0 ? "rejected" : "accepted" },
                    { "errors", clean(Errors) }, { "warnings", clean(Warnings) }
                }
            };
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the Errors and Warnings lists, so changing
        /// them in place changes both entries.
        /// </summary>
        public HistoryEntry Copy() { return (HistoryEntry)MemberwiseClone(); }

        /// <summary>Mục gửi mới từ một file trang gửi xuống: {path, txnType}.</summary>
        public static HistoryEntry Prepared(Dictionary<string, object> file)
        {
            file.TryGetValue("path", out object path);
            file.TryGetValue("txnType", out object txn);
            return new HistoryEntry { FilePath = path as string, TxnType = Kinds.Of(txn as string) };
        }
        public bool IsReceived() { return ResCode == "PS_SYNC_SUCCESS"; }

        /// <summary>Đã tiếp nhận mà chưa có kết quả cuối cùng.</summary>
        public bool IsPending()
        {
            // Example: ResCode PS_SYNC_SUCCESS with Status processing or null is pending; with
            // completed or failed it is not; any other ResCode is never pending.
            return IsReceived() && Status != "completed" && Status != "failed";
        }

        /// <summary>
        /// Có thể gửi lại MSG_ID cũ: lỗi mạng/429/5xx, hoặc máy chủ đã ghi nhận lỗi (status=failed).
        /// </summary>
        public bool ResendKeepsMsgId()
        {
            // Without a MsgId this is always false. Example: a recorded status 0, 429 or 503 gives
            // true; 400 gives false unless a later result check set Status to failed.
            return MsgId != null && (HttpStatus == 0 || HttpStatus == 429 || HttpStatus >= 500 || Status == "failed");
        }

        /// <summary>Phải kiểm tra kết quả: gửi chưa quá 24 giờ, lần kiểm tra trước cách ít nhất 9 giây.</summary>
        public bool DueForCheck(DateTime utcNow)
        {
            // Example: sent 23 hours ago and last checked 10 seconds ago is due; checked 5 seconds
            // ago waits; sent 25 hours ago is never due again by this rule, whatever its status.
            return IsPending() && SentAt > utcNow.AddHours(-24)
                && (LastCheckedAt == null || utcNow - LastCheckedAt.Value >= TimeSpan.FromSeconds(9));
        }
    }

    // ============================================================
    // HTTP
    // ============================================================

    public class ApiException : Exception { public ApiException(string message) : base(message) { } }

    // ============================================================
    // Cập nhật
    // ============================================================

    /// <summary>Thông tin cập nhật lấy từ Updates.ManifestPath.</summary>
    public class UpdateInfo
    {
        /// <summary>
        /// Parse sets Minimum to 0.0.0 when the manifest gives none, so Required is then false.
        /// </summary>
        public Version Latest, Minimum;
        public string Url, Notes;
        /// <summary>Bản đang chạy dưới sàn tối thiểu thì không dùng tiếp cho tới khi cập nhật.</summary>
        public bool Required => Updates.Current < Minimum;
        /// <summary>
        /// Both sides are normalized to major, minor and build, so a revision difference alone
        /// never makes an update available or required.
        /// </summary>
        public bool Available => Updates.Current < Latest;
    }

    public static class Updates
    {
        /// <summary>
        /// Appended straight to the base URL, so the base must not end in a slash.
        /// </summary>
        public const string ManifestPath = "/downloads/sysario/latest.json";

        /// <summary>Kiểm tra chỉ đọc, không bao giờ tự ghi đè. Hỏng máy chủ hoặc mạng coi như chưa có bản mới.</summary>
        public static async Task<UpdateInfo> CheckAsync(string baseUrl, HttpMessageHandler handler = null)
        {
            // Any failure here, such as timeout, DNS or TLS errors, becomes null, the same as
            // having no update information.
            try
            {
                // With a caller's handler the client is told not to dispose it, so the caller
                // keeps owning it; the default handler made here is disposed with the client.
                using (var http = new HttpClient(handler ?? ApiClient.DefaultHandler(), handler == null))
                {
                    http.Timeout = TimeSpan.FromSeconds(8);
                    // Luôn lấy bản mới nhất, không dùng bản đệm.
                    http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    http.DefaultRequestHeaders.UserAgent.ParseAdd(ApiClient.UserAgent);
                    using (var res = await http.GetAsync(baseUrl + ManifestPath))
                    {
                        // Non-200 replies and a declared length over 64 KB give null; without
                        // Content-Length the length is null, the comparison is false and the body
                        // is read anyway.
                        if (res.StatusCode != HttpStatusCode.OK
                            || res.Content.Headers.ContentLength > 64 * 1024) return null;
                        return Parse(baseUrl, await res.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Taken once from this assembly's version when the type is first used.
        /// </summary>
        public static readonly Version Current = Normalize(typeof(Updates).Assembly.GetName().Version);

        /// <summary>
        /// Drops the revision and turns a missing build (-1) into 0, so Version(1, 2) becomes 1.2.0
        /// and compares equal to 1.2.0 from a manifest.
        /// </summary>
        static Version Normalize(Version v) { return new Version(v.Major, v.Minor, Math.Max(v.Build, 0)); }

        public static UpdateInfo Parse(string baseUrl, string json)
        {
            Dictionary<string, object> o;
            // Malformed JSON throws ArgumentException here; valid JSON that is not an object, such
            // as an array, gives null through the as cast.
            try { o = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            object raw;
            // version is required and must be a string; a numeric JSON value fails the as string
            // cast and the whole manifest is dropped.
            if (o == null || !o.TryGetValue("version", out raw) || !Version.TryParse(raw as string, out var latest))
                return null;
            // min_version is optional; missing or unparseable means no floor.
            if (!o.TryGetValue("min_version", out raw) || !Version.TryParse(raw as string, out var minimum))
                minimum = new Version(0, 0, 0);
            // Tuyệt đối hoá, rồi chỉ chấp nhận https cùng host - kẻo manifest bị sửa đưa người ta sang nơi khác.
            var origin = new Uri(baseUrl + "/");
            // u stays or becomes null, and so Url is null, when url is missing, not a string,
            // cannot be resolved, or leaves the origin's scheme, host or port. A relative path
            // resolves against the base URL plus slash.
            Uri u = null;
            if (o.TryGetValue("url", out raw) && raw is string s && Uri.TryCreate(origin, s, out u)
                && (u.Scheme != Uri.UriSchemeHttps || !StringComparer.OrdinalIgnoreCase.Equals(u.Host, origin.Host)
                    // Lệch cổng cũng là đưa sang nơi khác.
                    || u.Port != origin.Port))
                u = null;
            // Notes is null when missing or not a string; Latest and Minimum are normalized like
            // Current.
            return new UpdateInfo
            {
                Latest = Normalize(latest),
                Minimum = Normalize(minimum),
                Url = u?.AbsoluteUri,
                Notes = o.TryGetValue("notes", out raw) ? raw as string : null
            };
        }
    }

    /// <summary>
    /// Đóng gói bản tin gửi theo QĐ 3176: header JSON, data là file XML dạng base64,
    /// ô chữ ký để "CHUA-KY".
    /// </summary>
    public static class Envelope
    {
        /// <summary>
        /// Used only by TooLarge, through its size estimate.
        /// </summary>
        const long MaxBodyBytes = 32L * 1024 * 1024; // giới hạn yêu cầu của máy chủ

        /// <summary>Giấy GKSK lớn hơn mức này thì không nhận.</summary>
        public const long GkskMaxBytes = 1L * 1024 * 1024;
        const string DsigNs = "http://www.w3.org/2000/09/xmldsig#";

        public static string NewMsgId(string senderId, DateTime utcNow)
        {
            // The date part comes from UTC shifted by seven hours, so at 20:00 UTC it already
            // shows the next day.
            var vn = utcNow.AddHours(7);
            // Sender code, then yyMMdd, then a 32-digit hex GUID without dashes, so every call
            // gives a new id.
            return senderId + vn.ToString("yyMMdd", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N");
        }

        public static string Build(string senderId, string txnType, string msgId, long sendDatetime, string base64)
        {
            var header = new Dictionary<string, object>
            {
                { "version", "1.0.6" },
                { "sender_id", senderId },
                { "receiver_id", "TTYQG" },
                { "txn_type", txnType },
                { "msg_id", msgId },
                { "msg_type", "101" },
                { "data_type", "xml/base64" },
                { "send_datetime", sendDatetime }
            };
            // Base64 uses only letters, digits, +, / and =, none of which need escaping in a JSON
            // string, so it is joined in directly; the header values go through the serializer.
            return "{\"header\":" + new JavaScriptSerializer().Serialize(header)
                 + ",\"data\":\"" + base64 + "\",\"signature\":\"CHUA-KY\"}";
        }

        /// <summary>Mã cơ sở KCB trong XML, đọc bằng thư viện XML để không vướng ký tự đặc biệt. Không biết thì null.</summary>
        public static string ReadMaCskcb(byte[] xml)
        {
            // DTDs are prohibited and no resolver is set, so no external entity is fetched; a
            // DOCTYPE raises XmlException and gives null.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            try
            {
                using (var r = XmlReader.Create(new MemoryStream(xml), settings))
                {
                    // The root must be GIAMDINHHS; then the first THONGTINDONVI and the first
                    // MACSKCB inside it are taken.
                    if (r.MoveToContent() != XmlNodeType.Element || r.LocalName != "GIAMDINHHS") return null;
                    if (!r.ReadToDescendant("THONGTINDONVI") || !r.ReadToDescendant("MACSKCB")) return null;
                    var s = r.ReadElementContentAsString().Trim();
                    // Mã này đi vào header; ngoài mẫu thì máy chủ từ chối, nên bỏ luôn.
                    return SenderPattern.IsMatch(s) ? s : null;
                }
            }
            catch (XmlException) { return null; }
        }

        /// <summary>
        /// Đếm {hồ sơ, hồ sơ có thẻ BHYT} trong gói. Không mở được gói thì null.
        /// </summary>
        public static int[] CountBhytCards(byte[] xml)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            // hoso counts every HOSO element, withCard those whose XML1 part has a non-empty
            // MA_THE_BHYT.
            int hoso = 0, withCard = 0;
            try
            {
                using (var r = XmlReader.Create(new MemoryStream(xml), settings))
                {
                    if (r.MoveToContent() != XmlNodeType.Element || r.LocalName != "GIAMDINHHS") return null;
                    // ReadToFollowing finds each HOSO in document order at any depth.
                    while (r.ReadToFollowing("HOSO"))
                    {
                        hoso++;
                        bool hasCard = false;
                        string loai = null;
                        // ReadSubtree keeps the inner loop inside one HOSO; disposing it leaves
                        // the outer reader at that HOSO's end, so the next search starts after it.
                        using (var hosoReader = r.ReadSubtree())
                        {
                            // The first Read puts the subtree reader on the HOSO element itself.
                            hosoReader.Read();
                            while (!hosoReader.EOF)
                            {
                                // A new FILEHOSO resets the type, so a NOIDUNGFILE is tied only to
                                // a LOAIHOSO read earlier in its own FILEHOSO.
                                if (hosoReader.NodeType == XmlNodeType.Element && hosoReader.LocalName == "FILEHOSO") loai = null;
                                else if (hosoReader.NodeType == XmlNodeType.Element && hosoReader.LocalName == "LOAIHOSO")
                                {
                                    // ReadElementContentAsString already moves past the element,
                                    // so continue skips the Read that would jump over the next
                                    // node.
                                    loai = hosoReader.ReadElementContentAsString().Trim();
                                    continue;
                                }
                                else if (hosoReader.NodeType == XmlNodeType.Element && hosoReader.LocalName == "NOIDUNGFILE")
                                {
                                    // Base64 là nội dung XML1 thật.
                                    var inner = hosoReader.ReadElementContentAsString();
                                    // Only XML1 parts are decoded. Example: a HOSO whose XML1 has
                                    // an empty card number counts toward hoso but not withCard.
                                    if (loai == "XML1" && HasCard(inner, settings)) hasCard = true;
                                    continue;
                                }
                                hosoReader.Read();
                            }
                        }
                        if (hasCard) withCard++;
                    }
                    // Example: three HOSO, two with a card in XML1, gives {3, 2}; a GIAMDINHHS
                    // root without HOSO gives {0, 0}.
                    return new[] { hoso, withCard };
                }
            }
            catch (XmlException) { return null; }
        }

        /// <summary>Giải base64 nội dung XML1 của một hồ sơ rồi tìm số thẻ. Nội dung lỗi thì false.</summary>
        static bool HasCard(string base64, XmlReaderSettings settings)
        {
            try
            {
                // The same settings apply, so the decoded inner document is also read without DTD.
                var bytes = Convert.FromBase64String(base64);
                using (var inner = XmlReader.Create(new MemoryStream(bytes), settings))
                    return inner.ReadToFollowing("MA_THE_BHYT")
                        && inner.ReadElementContentAsString().Trim().Length > 0;
            }
            catch (FormatException) { return false; }
            catch (XmlException) { return false; }
        }

        /// <summary>
        /// Ước body request theo cỡ file: base64 nở 4/3, cộng thêm 1 KB cho phần JSON bao ngoài.
        /// Body quá 32 MB thì máy chủ từ chối.
        /// </summary>
        public static bool TooLarge(long fileBytes)
        {
            // (n + 2) / 3 * 4 is the padded base64 length. Example: 3 bytes give 4; a 24 MiB file
            // gives 33,554,432 characters, plus 1024 passes the 32 MiB limit, so the largest
            // accepted file is 25,165,056 bytes.
            return (fileBytes + 2) / 3 * 4 + 1024 > MaxBodyBytes;
        }

        /// <summary>
        /// Kiểm tra giấy khám sức khoẻ lái xe trước khi gửi: phải có thẻ SO, thẻ Signature (đã ký số)
        /// và IDBENHVIEN (mã CSYT, gửi ở header.sender_id). Đạt thì trả null và đưa ra mã CSYT;
        /// không đạt thì nói rõ là thiếu gì.
        /// </summary>
        public static string CheckGksk(byte[] xml, out string sender)
        {
            // Cleared first, so every failing return leaves it null.
            sender = null;
            // The size check comes before parsing, so a file over 1 MiB is refused without reading
            // it.
            if (xml.LongLength > GkskMaxBytes) return "file quá 1 MB";
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            bool haveSo = false, haveSignature = false;
            string csyt = null;
            try
            {
                using (var r = XmlReader.Create(new MemoryStream(xml), settings))
                {
                    if (r.MoveToContent() != XmlNodeType.Element) return "không đọc được XML";
                    // A KCB bundle dropped into the GKSK folder gets its own message instead of a
                    // missing-tag one.
                    if (r.LocalName == "GIAMDINHHS") return "đây là file KCB GIAMDINHHS, không phải giấy KSK lái xe";
                    // Walks every node: Signature counts only in the XML-DSig namespace and is
                    // skipped whole so its content is not scanned; SO only has to exist at any
                    // depth; the first IDBENHVIEN wins.
                    while (!r.EOF)
                    {
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "Signature" && r.NamespaceURI == DsigNs) { haveSignature = true; r.Skip(); }
                        else if (r.NodeType == XmlNodeType.Element && r.LocalName == "SO" && !haveSo) { haveSo = true; r.Read(); }
                        else if (r.NodeType == XmlNodeType.Element && r.LocalName == "IDBENHVIEN" && csyt == null) csyt = r.ReadElementContentAsString().Trim();
                        else r.Read();
                    }
                }
            }
            catch (XmlException) { return "không đọc được XML"; }
            // The check order sets the message: missing SO first, then missing signature, then a
            // missing or malformed IDBENHVIEN; a value with a space or over 128 characters counts
            // as missing.
            if (!haveSo) return "thiếu thẻ SO (số giấy)";
            if (!haveSignature) return "chưa ký số (thiếu thẻ Signature)";
            if (csyt == null || !SenderPattern.IsMatch(csyt)) return "thiếu IDBENHVIEN (mã CSYT)";
            sender = csyt;
            return null;
        }

        // Mã gửi ở header.sender_id: chỉ chữ, số và . _ -, tối đa 128 ký tự.
        static readonly Regex SenderPattern = new Regex(@"\A[A-Za-z0-9._-]{1,128}\z");
    }

    // ============================================================
    // Tiện ích
    // ============================================================

    public static class Urls
    {
        /// <summary>
        /// Bỏ dấu / cuối. Từ chối địa chỉ không phải https - ứng dụng gửi mật khẩu đi,
        /// gõ http:// trần là lộ.
        /// </summary>
        public static string NormalizeBaseUrl(string input)
        {
            // Trailing slashes are removed before parsing, so paths such as ManifestPath can be
            // appended directly.
            var s = (input ?? "").Trim().TrimEnd('/');
            Uri u;
            if (!Uri.TryCreate(s, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps
                || u.Host.Length == 0 || u.Query.Length > 0 || u.Fragment.Length > 0 || u.UserInfo.Length > 0)
                throw new ArgumentException("Địa chỉ máy chủ phải bắt đầu bằng https://, ví dụ https://maychu.example");
            // Returns the trimmed text, not Uri's normalized form, so case and path stay as typed.
            return s;
        }
    }

    /// <summary>
    /// Lưu file nhị phân, mã hoá DPAPI gắn với tài khoản Windows. Cùng người dùng cùng máy
    /// mới đọc lại được, kẻ trộm file sang máy khác thì không. Cấu hình và lịch sử giờ có cả
    /// mã hồ sơ, nên ghi đĩa phải được bảo vệ như mật khẩu.
    /// Ghi qua .tmp rồi đổi tên: hai ứng dụng lưu cùng lúc hay mất điện giữa chừng thì file cũ
    /// vẫn còn nguyên, không bị ghi dở thành file hỏng mất luôn lịch sử.
    /// </summary>
    public class SecureStore<T> where T : class, new()
    {
        /// <summary>
        /// Part of the encryption input: changing it makes every earlier file undecryptable, and
        /// Load would then move it aside as damaged.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SysaRio/v1");
        readonly string path;
        public SecureStore(string path) { this.path = path; }
        public string FilePath => path;

        /// <summary>File không giải mã được thì đổi tên giữ lại ở đây, không ghi đè. Lỗi I/O tạm thời không đụng vào file.</summary>
        public string RecoveredFrom { get; private set; }

        public T Load()
        {
            RecoveredFrom = null;
            // A missing file is no error: a default T comes back and RecoveredFrom stays null.
            if (!File.Exists(path)) return new T();
            // Máy yếu còn Defender/Search/Sync giữ file là lỗi tạm, không phải file hỏng.
            byte[] cipher = null;
            // Read errors left after the retries propagate; only decryption or parse failures lead
            // to the rename below.
            Retry(() => cipher = File.ReadAllBytes(path));
            byte[] plain = null;
            try
            {
                plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                var value = Serializer().Deserialize<T>(Encoding.UTF8.GetString(plain));
                // JSON null deserializes to null and is handled as damaged too.
                if (value != null) return value;
            }
            catch (Exception) { /* rơi xuống bên dưới: lưu sang một tên khác rồi trả mặc định */ }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); } // không để dữ liệu rõ nằm trong RAM tới khi GC thu
            RecoveredFrom = path + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // The damaged file is kept under the time-stamped name, so the next Save writes a
            // fresh file at the original path.
            File.Move(path, RecoveredFrom);
            return new T();
        }

        public void Save(T value)
        {
            // Serialize, encrypt, clear the plain bytes, write the temp file with Flush(true),
            // then swap it into place.
            var plain = Encoding.UTF8.GetBytes(Serializer().Serialize(value));
            byte[] cipher;
            try { cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); } // không để dữ liệu rõ nằm trong RAM tới khi GC thu
            // Creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file sits next to the target, so File.Replace works within one volume.
            var tmp = path + ".tmp";
            // Ghi tay để có Flush(true): Replace là thao tác trên thư mục, dữ liệu file lần trước còn nằm trong bộ đệm thì gãy vẫn hỏng cả hai.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            { fs.Write(cipher, 0, cipher.Length); fs.Flush(true); }
            // Only the swap is retried; a lock while writing the temp file fails at once.
            Retry(() =>
            {
                // null as the backup argument means no backup copy of the old file is made.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path); // lần đầu: chưa có file để thay
            });
        }

        // Thử lại khi file bị khoá tạm thời (máy yếu còn antivirus + Windows Search + OneDrive cùng giữ).
        // Sau ba lần vẫn khoá thì ném ngoại lệ như cũ.
        static void Retry(Action action)
        {
            // At most three tries with 200 ms pauses, so a lock costs up to 400 ms before the
            // third IOException is rethrown; other exception types are not retried.
            for (int i = 1; ; i++)
            {
                try { action(); return; }
                catch (IOException) { if (i == 3) throw; Thread.Sleep(200); }
            }
        }

        /// <summary>Bản gắng sức: lỗi ghi đĩa trả về thông báo thay vì ném ngoại lệ.</summary>
        public string TrySave(T value)
        {
            // Returns null on success or the error text; other exceptions, such as a
            // CryptographicException from DPAPI, still propagate.
            try { Save(value); return null; }
            catch (IOException e) { return e.Message; }
            catch (UnauthorizedAccessException e) { return e.Message; }
        }

        // MaxJsonLength mặc định nhỏ; lịch sử nhiều kết quả (danh mục lỗi) vượt trần thì Load
        // không đọc nổi, lại chuyển file sang .bad mất.
        static JavaScriptSerializer Serializer()
        {
            // A new serializer per call with the length limit raised to int.MaxValue, used for
            // both reading and writing.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }
    }
}
