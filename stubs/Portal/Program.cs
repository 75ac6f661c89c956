/*
 * STAND-IN for the clinic's upload portal, not the real service: a small ASP.NET Core program that
 * serves, over HTTPS on localhost, only the endpoints that SysaRio's ApiClient and Updates call.
 * Every answer comes from what it receives and what it holds in memory: the accounts of
 * accounts.json, the sessions of its logins, and the submissions of its pushes, judged from their
 * XML. Settings, as --name=value on the command line or PORTAL_NAME in the environment:
 *   port (5443); cert, key: PEM files (certs/cert.pem, certs/key.pem);
 *   token_minutes (60), refresh_minutes (1440), session_minutes (10080);
 *   delay_seconds: how long a KCB submission stays "processing" (20);
 *   push_limit: pushes a minute per account before 429 (0: off);
 *   manifest: the update manifest file served at /downloads/sysario/latest.json (none: 404).
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("PORTAL_");
builder.Configuration.AddCommandLine(args);
var cfg = builder.Configuration;
int Setting(string name, int fallback) => int.TryParse(cfg[name], out var v) ? v : fallback;

int port = Setting("port", 5443);
var tokenLife = TimeSpan.FromMinutes(Setting("token_minutes", 60));
var refreshLife = TimeSpan.FromMinutes(Setting("refresh_minutes", 1440));
var sessionLife = TimeSpan.FromMinutes(Setting("session_minutes", 10080));
var delay = TimeSpan.FromSeconds(Setting("delay_seconds", 20));
int pushLimit = Setting("push_limit", 0);
var cert = X509Certificate2.CreateFromPemFile(cfg["cert"] ?? "certs/cert.pem", cfg["key"] ?? "certs/key.pem");
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = 32L * 1024 * 1024;
    k.ListenLocalhost(port, l => l.UseHttps(cert));
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")),
    new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, PropertyNameCaseInsensitive = true })!;
var gate = new object();
var tokens = new Dictionary<string, Session>();
var refreshTokens = new Dictionary<string, Session>();
var kcb = new Dictionary<string, Submission>();
var gksk = new Dictionary<string, Submission>();
// Per facility: MA_LK → hash of the accepted XML1, and the accepted certificate numbers.
var acceptedRecords = new Dictionary<string, string>();
var acceptedSo = new HashSet<string>();
var pushes = new Dictionary<string, Queue<DateTime>>();

var app = builder.Build();

app.MapPost("/api/auth/login", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    var account = accounts.FirstOrDefault(a => a.Username == Str(body, "username") && a.Password == Str(body, "password"));
    if (account == null) return Reply(403, "CM_PERMISSION_DENY", "Sai tài khoản hoặc mật khẩu.");
    lock (gate) return Reply(200, "OK", "Đăng nhập thành công.", Issue(new Session(account, DateTime.UtcNow + sessionLife)));
});

app.MapPost("/api/auth/refresh", async (HttpContext ctx) =>
{
    var refresh = Str(await ReadJson(ctx), "refresh_token");
    lock (gate)
    {
        if (refresh == null || !refreshTokens.TryGetValue(refresh, out var s) || s.RefreshEndsUtc <= DateTime.UtcNow)
            return Reply(404, "NOT_FOUND", "Không có refresh token này.");
        if (s.EndsUtc <= DateTime.UtcNow) return Reply(403, "CM_PERMISSION_DENY", "Phiên đăng nhập đã hết hạn.");
        tokens.Remove(s.Token);
        refreshTokens.Remove(s.Refresh);
        return Reply(200, "OK", "Đã làm mới phiên.", Issue(s));
    }
});

app.MapPost("/api/auth/logout", async (HttpContext ctx) =>
{
    var refresh = Str(await ReadJson(ctx), "refresh_token");
    lock (gate)
    {
        if (BearerOf(ctx) is string token) tokens.Remove(token);
        if (refresh != null) refreshTokens.Remove(refresh);
    }
    return Reply(200, "OK", "Đã đăng xuất.");
});

app.MapPost("/api/platform/kcb-3176/push", async (HttpContext ctx) =>
{
    var (s, early, env) = await BeginPush(ctx, kcb);
    if (early != null) return early;
    var header = Get(env, "header");
    string? sender = Str(header, "sender_id"), msgId = Str(header, "msg_id");
    var doc = LoadXml(Decode(Str(env, "data")));
    if (doc?.DocumentElement?.LocalName != "GIAMDINHHS")
        return Reply(400, "PS_INVALID_DATA", "Dữ liệu không phải file XML GIAMDINHHS.");
    var macskcb = doc.SelectSingleNode("/GIAMDINHHS/THONGTINDONVI/MACSKCB")?.InnerText.Trim();
    if (macskcb != sender)
        return Reply(400, "PS_INVALID_SENDER", "THONGTINDONVI/MACSKCB (" + macskcb + ") khác header.sender_id (" + sender + ").");
    if (macskcb != s!.Account.Macskcb)
        return Reply(400, "PS_INVALID_SENDER", "MACSKCB " + macskcb + " không thuộc tài khoản " + s.Account.Username + ".");
    // Each HOSO is judged later from its XML1, kept here as sent (null when it has none).
    var xml1 = doc.GetElementsByTagName("HOSO").Cast<XmlElement>().Select(h => h.GetElementsByTagName("FILEHOSO").Cast<XmlElement>()
        .Where(f => Text(f, "LOAIHOSO") == "XML1").Select(f => Text(f, "NOIDUNGFILE")).FirstOrDefault()).ToList();
    var sub = new Submission(s.Account, Str(header, "txn_type"), DateTime.UtcNow) { Xml1 = xml1 };
    sub.Data = new Dictionary<string, object?> { ["submission_id"] = sub.Id, ["hoso_total"] = xml1.Count };
    lock (gate) kcb[msgId ?? sub.Id] = sub;
    return Reply(200, "PS_SYNC_SUCCESS", "Đã tiếp nhận hồ sơ.", sub.Data);
});

app.MapGet("/api/platform/kcb-3176/status", (HttpContext ctx) =>
{
    var s = Authorize(ctx);
    if (s == null) return TokenDenied();
    lock (gate)
    {
        if (!kcb.TryGetValue(ctx.Request.Query["msg_id"].ToString(), out var sub) || sub.Account != s.Account)
            return Reply(404, "NOT_FOUND", "Không có lần gửi này.");
        if (DateTime.UtcNow - sub.PushedUtc < delay)
            return Reply(200, "OK", "Đang xử lý.", new Dictionary<string, object?>
                { ["status"] = "processing", ["submission_id"] = sub.Id, ["hoso_total"] = sub.Xml1.Count });
        return Reply(200, "OK", "Đã xử lý.", sub.Result ??= Judge(sub));
    }
});

app.MapPost("/api/platform/gksk-lai-xe/push", async (HttpContext ctx) =>
{
    var (s, early, env) = await BeginPush(ctx, gksk);
    if (early != null) return early;
    var doc = LoadXml(Decode(Str(env, "data")));
    string? so = doc == null ? null : Text(doc.DocumentElement!, "SO"), facility = s!.Account.Macskcb;
    var errors = new List<object>();
    lock (gate)
    {
        if (doc == null) errors.Add(Code("XML_KHONG_DOC_DUOC", "XML"));
        else if (Text(doc.DocumentElement!, "IDBENHVIEN") != facility) errors.Add(Code("IDBENHVIEN_KHAC_CSYT", "IDBENHVIEN"));
        if (doc != null && string.IsNullOrEmpty(so)) errors.Add(Code("THIEU_SO", "SO"));
        else if (doc != null && acceptedSo.Contains(facility + "|" + so)) errors.Add(Code("SO_DA_GUI", "SO"));
        if (errors.Count == 0) acceptedSo.Add(facility + "|" + so);
        var sub = new Submission(s.Account, Kind: "sync_gksk_lai_xe", DateTime.UtcNow);
        sub.Data = new Dictionary<string, object?>
        {
            ["submission_id"] = sub.Id, ["hoso_total"] = 1, ["status"] = errors.Count == 0 ? "accepted" : "rejected",
            ["so"] = so, ["errors"] = errors, ["warnings"] = new List<object>()
        };
        gksk[Str(Get(env, "header"), "msg_id") ?? sub.Id] = sub;
        return Reply(200, "PS_SYNC_SUCCESS", "Đã xử lý giấy khám sức khỏe.", sub.Data);
    }
});

app.MapGet("/api/platform/gksk-lai-xe/status", (HttpContext ctx) =>
{
    var s = Authorize(ctx);
    if (s == null) return TokenDenied();
    lock (gate)
        return gksk.TryGetValue(ctx.Request.Query["msg_id"].ToString(), out var sub) && sub.Account == s.Account
            ? Reply(200, "OK", "Đã xử lý.", sub.Data)
            : Reply(404, "NOT_FOUND", "Không có lần gửi này.");
});

app.MapGet("/downloads/sysario/latest.json", () =>
    cfg["manifest"] is string path && File.Exists(path)
        ? Results.Text(File.ReadAllText(path), "application/json")
        : Results.NotFound());

app.Run();

// Token checks, the service-type header, the body, a repeated msg_id (answered as at first) and
// the push limit, shared by both pushes; early is the reply that ends the push.
async Task<(Session? s, IResult? early, JsonElement? env)> BeginPush(HttpContext ctx, Dictionary<string, Submission> store)
{
    var s = Authorize(ctx);
    if (s == null) return (null, TokenDenied(), null);
    if (ctx.Request.Headers["service-type"] != "100") return (s, Reply(400, "PS_INVALID_SERVICE", "Thiếu header service-type 100."), null);
    JsonElement? env;
    try { env = await ReadJson(ctx); }
    catch (BadHttpRequestException e) { return (s, Reply(e.StatusCode, "PS_TOO_LARGE", "Yêu cầu quá 32 MB."), null); }
    var msgId = Str(Get(env, "header"), "msg_id");
    lock (gate)
    {
        if (msgId != null && store.TryGetValue(msgId, out var first) && first.Account == s.Account)
            return (s, Reply(200, "PS_SYNC_SUCCESS", "Lần gửi này đã được tiếp nhận trước đó.", first.Data), env);
        var now = DateTime.UtcNow;
        if (!pushes.TryGetValue(s.Account.Username, out var times)) pushes[s.Account.Username] = times = new Queue<DateTime>();
        while (times.Count > 0 && now - times.Peek() >= TimeSpan.FromMinutes(1)) times.Dequeue();
        if (pushLimit > 0 && times.Count >= pushLimit)
        {
            ctx.Response.Headers.RetryAfter = ((int)Math.Ceiling((times.Peek().AddMinutes(1) - now).TotalSeconds)).ToString();
            return (s, Reply(429, "CM_TOO_MANY_REQUESTS", "Quá nhiều lần gửi trong một phút."), env);
        }
        times.Enqueue(now);
    }
    return (s, null, env);
}

Dictionary<string, object?> Judge(Submission sub)
{
    var items = new List<object>();
    int accepted = 0, rejected = 0, skipped = 0, superseded = 0, readable = 0;
    for (int i = 0; i < sub.Xml1.Count; i++)
    {
        var errors = new List<object>();
        var warnings = new List<object>();
        var xml1 = LoadXml(Decode(sub.Xml1[i]));
        string? maLk = xml1 == null ? null : Text(xml1.DocumentElement!, "MA_LK");
        if (xml1 == null) errors.Add(Code("XML1_KHONG_DOC_DUOC", "XML1"));
        else
        {
            readable++;
            if (string.IsNullOrEmpty(maLk)) errors.Add(Code("THIEU_MA_LK", "MA_LK"));
            if (sub.Kind != "sync_kcb_qd3176_dichvu" && string.IsNullOrEmpty(Text(xml1.DocumentElement!, "MA_THE_BHYT")))
                errors.Add(Code("THIEU_MA_THE_BHYT", "MA_THE_BHYT"));
        }
        if (errors.Count > 0) rejected++;
        else
        {
            var key = sub.Account.Macskcb + "|" + maLk;
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml1!.OuterXml)));
            if (acceptedRecords.TryGetValue(key, out var before) && before == hash)
            {
                skipped++;
                warnings.Add(Code("HOSO_DA_CO", "MA_LK"));
            }
            else
            {
                if (before != null) { superseded++; warnings.Add(Code("HOSO_THAY_THE_BAN_TRUOC", "MA_LK")); }
                else accepted++;
                acceptedRecords[key] = hash;
            }
        }
        items.Add(new Dictionary<string, object?>
        {
            ["hoso_index"] = i + 1, ["ma_lk"] = maLk, ["status"] = errors.Count > 0 ? "rejected" : "accepted",
            ["errors"] = errors, ["warnings"] = warnings
        });
    }
    return new Dictionary<string, object?>
    {
        ["status"] = readable == 0 ? "failed" : "completed", ["submission_id"] = sub.Id,
        ["hoso_total"] = sub.Xml1.Count, ["hoso_accepted"] = accepted, ["hoso_rejected"] = rejected,
        ["hoso_skipped"] = skipped, ["hoso_superseded"] = superseded,
        ["processed_at"] = DateTime.UtcNow.AddHours(7).ToString("yyyy-MM-dd HH:mm:ss"), ["items"] = items
    };
}

Dictionary<string, object?> Issue(Session s)
{
    var now = DateTime.UtcNow;
    s.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    s.Refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    s.TokenEndsUtc = now + tokenLife;
    s.RefreshEndsUtc = now + refreshLife;
    tokens[s.Token] = s;
    refreshTokens[s.Refresh] = s;
    return new Dictionary<string, object?>
    {
        ["token"] = s.Token, ["duration"] = (int)tokenLife.TotalMinutes, ["refresh_token"] = s.Refresh,
        ["refresh_duration"] = (int)refreshLife.TotalMinutes,
        ["session_expires_at"] = new DateTimeOffset(s.EndsUtc).ToUnixTimeMilliseconds()
    };
}

Session? Authorize(HttpContext ctx)
{
    lock (gate)
        return BearerOf(ctx) is string token && tokens.TryGetValue(token, out var s)
            && s.TokenEndsUtc > DateTime.UtcNow && s.EndsUtc > DateTime.UtcNow ? s : null;
}

static string? BearerOf(HttpContext ctx)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
}

static IResult TokenDenied() => Reply(403, "CM_PERMISSION_DENY", "Token không hợp lệ hoặc đã hết hạn.");

static IResult Reply(int status, string code, string message, object? data = null) =>
    Results.Json(new Dictionary<string, object?>
    {
        ["header"] = new Dictionary<string, object?> { ["res_code"] = code, ["res_msg"] = message }, ["data"] = data
    }, statusCode: status);

static Dictionary<string, object?> Code(string code, string field) => new() { ["code"] = code, ["field"] = field };

static async Task<JsonElement?> ReadJson(HttpContext ctx)
{
    try { return await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body); }
    catch (JsonException) { return null; }
}

static JsonElement? Get(JsonElement? e, string name) =>
    e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) ? v : null;

static string? Str(JsonElement? e, string name) => Get(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

static byte[]? Decode(string? base64)
{
    try { return base64 == null ? null : Convert.FromBase64String(base64.Trim()); }
    catch (FormatException) { return null; }
}

static XmlDocument? LoadXml(byte[]? bytes)
{
    if (bytes == null) return null;
    try
    {
        var doc = new XmlDocument { XmlResolver = null };
        using var r = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        doc.Load(r);
        return doc;
    }
    catch (XmlException) { return null; }
}

static string? Text(XmlElement e, string name) => e.GetElementsByTagName(name).Cast<XmlElement>().FirstOrDefault()?.InnerText.Trim();

record Account(string Username, string Password, string Macskcb);

class Session(Account account, DateTime endsUtc)
{
    public Account Account { get; } = account;
    public DateTime EndsUtc { get; } = endsUtc;
    public string Token = "", Refresh = "";
    public DateTime TokenEndsUtc, RefreshEndsUtc;
}

record Submission(Account Account, string? Kind, DateTime PushedUtc)
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public List<string?> Xml1 { get; init; } = new();
    public Dictionary<string, object?> Data { get; set; } = new();
    public Dictionary<string, object?>? Result { get; set; }
}
