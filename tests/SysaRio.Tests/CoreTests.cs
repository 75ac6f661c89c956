/*
 * Rules of Core.cs: the envelope's reading and checks, settings and history-entry rules, the update
 * manifest, base URLs and the encrypted store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace SysaRio.Tests
{
    public class CoreTests
    {
        static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);
        /// <summary>
        /// This is an empty Signature element in the XML digital signature namespace. The bare
        /// Signature used in the unsigned case has no namespace and does not count.
        /// </summary>
        const string Sig = "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"/>";

        [Fact]
        public void EnvelopeReadsTheBundle()
        {
            // Three records are built under code 79001, and only the first card is filled. A blank
            // card and a whitespace-only card do not count.
            var xml = Bytes(Samples.KcbXml("79001", ("LK1", "DN4790000000001"), ("LK2", ""), ("LK3", "  ")));
            // The result lists the record count, then the card count.
            Assert.Equal(new[] { 3, 1 }, Envelope.CountBhytCards(xml));
            Assert.Equal("79001", Envelope.ReadMaCskcb(xml));
            // Only XML1 is read for the card, and each FILEHOSO has its own LOAIHOSO.
            var card = Convert.ToBase64String(Bytes("<X><MA_THE_BHYT>DN4</MA_THE_BHYT></X>"));
            // There is one HOSO whose XML1 part has no content, and the card sits in an XML2 part,
            // giving 1 record and 0 cards.
            Assert.Equal(new[] { 1, 0 }, Envelope.CountBhytCards(Bytes("<GIAMDINHHS><HOSO><FILEHOSO><LOAIHOSO>XML1</LOAIHOSO></FILEHOSO>" +
                "<FILEHOSO><NOIDUNGFILE>" + card + "</NOIDUNGFILE></FILEHOSO><FILEHOSO><LOAIHOSO>XML2</LOAIHOSO><NOIDUNGFILE>" + card +
                "</NOIDUNGFILE></FILEHOSO></HOSO></GIAMDINHHS>")));
            // An empty bundle yields zero counts, not null.
            Assert.Equal(new[] { 0, 0 }, Envelope.CountBhytCards(Bytes("<GIAMDINHHS/>")));
            // Not a bundle, a DTD, or a code outside the header's pattern: nothing is read.
            Assert.Null(Envelope.CountBhytCards(Bytes("<KHAC/>")));
            // A DTD is refused even though the root element is GIAMDINHHS.
            Assert.Null(Envelope.CountBhytCards(Bytes("<!DOCTYPE GIAMDINHHS [<!ENTITY e 'x'>]><GIAMDINHHS/>")));
            // A space inside the code fails the pattern.
            Assert.Null(Envelope.ReadMaCskcb(Bytes("<GIAMDINHHS><THONGTINDONVI><MACSKCB>79 001</MACSKCB></THONGTINDONVI></GIAMDINHHS>")));
            // A MACSKCB outside THONGTINDONVI is not read.
            Assert.Null(Envelope.ReadMaCskcb(Bytes("<GIAMDINHHS><MACSKCB>79001</MACSKCB></GIAMDINHHS>")));
        }

        [Fact]
        public void CheckGkskSaysWhatIsMissing()
        {
            // This helper returns only the message, and null means the file passed.
            string Check(string xml) => Envelope.CheckGksk(Bytes(xml), out _);
            // The sender comes back as the sample's hospital code.
            Assert.Null(Envelope.CheckGksk(Bytes(Samples.GkskXml("S1", "79001")), out var sender));
            Assert.Equal("79001", sender);
            // The order of the checks sets the message.
            Assert.Equal("thiếu thẻ SO (số giấy)", Check("<G>" + Sig + "</G>"));
            // SO and the ID are valid here, but the Signature has no signature namespace.
            Assert.Equal("chưa ký số (thiếu thẻ Signature)", Check("<G><SO>1</SO><IDBENHVIEN>79001</IDBENHVIEN><Signature/></G>"));
            // The ID with a space fails only after the signature check passed.
            Assert.Equal("thiếu IDBENHVIEN (mã CSYT)", Check("<G><SO>1</SO><IDBENHVIEN>79 001</IDBENHVIEN>" + Sig + "</G>"));
            // A KCB bundle is recognised and named instead of being checked as GKSK.
            Assert.StartsWith("đây là file KCB GIAMDINHHS", Check(Samples.KcbXml("79001")));
            Assert.Equal("không đọc được XML", Check("<G><SO>"));
            // One byte over GkskMaxBytes is refused before parsing, and the sender stays null.
            Assert.Equal("file quá 1 MB", Envelope.CheckGksk(new byte[Envelope.GkskMaxBytes + 1], out sender));
            Assert.Null(sender);
        }

        [Fact]
        public void EnvelopeSizeAndShape()
        {
            // The largest file whose Base64 body, with 1 KB of JSON, stays within 32 MiB.
            Assert.False(Envelope.TooLarge(25165056));
            Assert.True(Envelope.TooLarge(25165057));
            // The arguments are the sender, the kind, the message id, the send time in Unix
            // milliseconds and the Base64 body.
            var o = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                Envelope.Build("79001", Kinds.DichVu, "M1", 1767225600000, "QUJD"));
            var header = (Dictionary<string, object>)o["header"];
            // The receiver, message type and data type are fixed. The send time is converted to
            // Int64 so the comparison does not depend on the numeric type the serializer returns.
            Assert.Equal(new object[] { "79001", "TTYQG", Kinds.DichVu, "M1", "101", "xml/base64", 1767225600000L },
                new[] { header["sender_id"], header["receiver_id"], header["txn_type"], header["msg_id"], header["msg_type"],
                    header["data_type"], Convert.ToInt64(header["send_datetime"]) });
            // The body goes in unchanged, and the signature is a fixed placeholder.
            Assert.Equal(new object[] { "QUJD", "CHUA-KY" }, new[] { o["data"], o["signature"] });
            // The MSG_ID's date is Vietnam's: 20:00 UTC is already the next day.
            var id = Envelope.NewMsgId("79001", new DateTime(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc));
            // The id is the sender, six date digits and 32 lowercase hex digits.
            Assert.Matches("^79001260102[0-9a-f]{32}$", id);
            // Two ids made at the same instant differ, so the hex part does not come from the
            // time.
            Assert.NotEqual(id, Envelope.NewMsgId("79001", new DateTime(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc)));
        }

        [Fact]
        public void SettingsSessionAndAccount()
        {
            var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
            var s = new Settings { Token = "t", TokenExpiresUtc = now.AddMinutes(1) };
            // A token still valid a minute ahead counts as a session.
            Assert.True(s.HasSession(now));
            s.TokenExpiresUtc = now;
            s.RefreshToken = "r";
            s.RefreshExpiresUtc = now.AddHours(1);
            Assert.False(s.HasSession(now));            // no hard session limit known
            s.SessionExpiresUtc = now.AddHours(1);
            // The refresh token counts once a hard session limit lies ahead.
            Assert.True(s.HasSession(now));
            // The session ends exactly at that limit.
            Assert.False(s.HasSession(now.AddHours(1)));
            s.SetAccount("https://b", "u");
            // Switching to another base and user ends the session.
            Assert.False(s.HasSession(now));

            // Username and BaseUrl differ from the recorded account only in case, so there is no
            // pause and auto sending stays on.
            var auto = new Settings { AutoSend = true, Username = "U", BaseUrl = "https://A", AutoSendAccount = "u", AutoSendBaseUrl = "https://a" };
            Assert.False(auto.PauseIfAccountChanged());
            Assert.True(auto.AutoSend);
            auto.Username = "other";
            // A different username pauses and turns auto sending off.
            Assert.True(auto.PauseIfAccountChanged());
            Assert.False(auto.AutoSend);
            // Auto sending with no recorded account also pauses.
            Assert.True(new Settings { AutoSend = true, Username = "u" }.PauseIfAccountChanged());
            // With auto sending off nothing is paused and false comes back.
            Assert.False(new Settings { Username = "u" }.PauseIfAccountChanged());
        }

        [Fact]
        public void HistoryEntryRules()
        {
            var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            HistoryEntry E(int http, string status = null, string code = "PS_SYNC_SUCCESS") =>
                new HistoryEntry { MsgId = "M", HttpStatus = http, Status = status, ResCode = code, SentAt = now.AddHours(-23) };
            // A 200 stays pending until its status is completed or failed, and a refused 400 is
            // not pending.
            Assert.True(E(200).IsPending());
            Assert.True(E(200, "processing").IsPending());
            Assert.False(E(200, "completed").IsPending());
            Assert.False(E(200, "failed").IsPending());
            Assert.False(E(400, null, "PS_INVALID").IsPending());

            // Statuses 0, 429 and 503 resend under the same message id. A plain 400 does not, but
            // a 400 with status failed does. Without a message id there is nothing to keep.
            Assert.All(new[] { 0, 429, 503 }, h => Assert.True(E(h, null, null).ResendKeepsMsgId()));
            Assert.False(E(400, null, null).ResendKeepsMsgId());
            Assert.True(E(400, "failed", null).ResendKeepsMsgId());
            Assert.False(new HistoryEntry { HttpStatus = 503 }.ResendKeepsMsgId());

            var due = E(200);
            // An entry never checked is due, while one checked 5 seconds ago is not yet due and
            // one checked 10 seconds ago is due again.
            Assert.True(due.DueForCheck(now));
            due.LastCheckedAt = now.AddSeconds(-5);
            Assert.False(due.DueForCheck(now));
            due.LastCheckedAt = now.AddSeconds(-10);
            Assert.True(due.DueForCheck(now));
            // Two hours on, the entry is 25 hours old and no longer checked.
            Assert.False(due.DueForCheck(now.AddHours(2)));
            // A completed entry is not checked.
            Assert.False(E(200, "completed").DueForCheck(now));
        }

        [Fact]
        public void UpdateManifest()
        {
            const string base_ = "https://portal.example:8443/api";
            // A relative url is resolved against the base's scheme, host and port, and the base's
            // path is dropped. Version 1.2 reads as 1.2.0, and a missing min_version reads as
            // 0.0.0.
            var u = Updates.Parse(base_, "{\"version\":\"1.2\",\"url\":\"/tai/SysaRio.zip\",\"notes\":\"n\"}");
            Assert.Equal(new object[] { new Version(1, 2, 0), new Version(0, 0, 0), true, false, "https://portal.example:8443/tai/SysaRio.zip", "n" },
                new object[] { u.Latest, u.Minimum, u.Available, u.Required, u.Url, u.Notes });
            // A revision alone is no update; a floor above the running version is required.
            Assert.False(Updates.Parse(base_, "{\"version\":\"1.0.0.9\"}").Available);
            Assert.True(Updates.Parse(base_, "{\"version\":\"2.0.0\",\"min_version\":\"1.0.1\"}").Required);
            // A min_version that cannot be parsed requires nothing.
            Assert.False(Updates.Parse(base_, "{\"version\":\"2.0.0\",\"min_version\":\"x\"}").Required);
            // The download stays on the portal's https origin.
            foreach (var url in new[] { "https://other.example/a.zip", "https://portal.example/a.zip", "http://portal.example:8443/a.zip" })
                Assert.Null(Updates.Parse(base_, "{\"version\":\"2.0\",\"url\":\"" + url + "\"}").Url);
            // Broken or strange manifests are none.
            Assert.Null(Updates.Parse(base_, "{\"version\":"));
            Assert.Null(Updates.Parse(base_, "[1]"));
            // A numeric version is not accepted.
            Assert.Null(Updates.Parse(base_, "{\"version\":2}"));
        }

        [Fact]
        public void BaseUrlMustBeHttps()
        {
            // Whitespace and trailing slashes are removed, and case is kept.
            Assert.Equal("https://Portal.example/API", Urls.NormalizeBaseUrl("  https://Portal.example/API// "));
            // Plain http, a query, user info, a missing scheme, an empty string and null all
            // throw.
            foreach (var bad in new[] { "http://portal.example", "https://portal.example/?a=1", "https://u:p@portal.example", "portal.example", "", null })
                Assert.Throws<ArgumentException>(() => Urls.NormalizeBaseUrl(bad));
        }

        [Fact]
        public void SecureStoreSavesLoadsAndSetsDamageAside()
        {
            // The sub folder does not exist yet, so Save has to create it.
            var path = Path.Combine(Samples.NewDir(), "sub", "settings.dat");
            var store = new SecureStore<Settings>(path);
            // With no file, Load gives default settings rather than null.
            Assert.Null(store.Load().Username);
            store.Save(new Settings { Username = "phongkham1" });
            store.Save(new Settings { Username = "phongkham2", IntervalMinutes = 30 });
            // The later save replaces the earlier one, and the username is not stored as plain
            // text.
            Assert.DoesNotContain("phongkham2", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            var back = store.Load();
            // RecoveredFrom stays null after a normal load.
            Assert.Equal(new object[] { "phongkham2", 30, null }, new object[] { back.Username, back.IntervalMinutes, store.RecoveredFrom });
            // No temporary file is left behind.
            Assert.False(File.Exists(path + ".tmp"));

            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // Unreadable bytes make Load fall back to defaults. The file is moved aside under the
            // path plus .bad-, which frees the original path.
            Assert.Null(store.Load().Username);
            Assert.StartsWith(path + ".bad-", store.RecoveredFrom);
            Assert.True(File.Exists(store.RecoveredFrom));
            Assert.False(File.Exists(path));
        }
    }
}
