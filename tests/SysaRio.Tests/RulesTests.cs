/*
 * Rules of Rules.cs: the folder scan, the settings checks, the session reminder and the guide links.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SysaRio.Tests
{
    public class RulesTests
    {
        [Fact]
        public void FolderScannerTagsEveryEntry()
        {
            var dir = Samples.NewDir();
            var good = Samples.Kcb(dir, "good.xml");
            Samples.Write(dir, "note.txt", "x");
            Samples.Write(dir, ".hidden.txt", "x");
            Samples.Write(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, "1.xml", "x");
            Samples.Write(Path.Combine(dir, "sub"), "2.XML", "x");
            File.SetLastWriteTimeUtc(Samples.Kcb(dir, "old.xml"), DateTime.UtcNow.AddDays(-10));
            File.WriteAllText(Path.Combine(dir, "fresh.xml"), Samples.KcbXml("79001"));
            Samples.Write(dir, "other.xml", "<KHAC/>");
            Samples.Write(dir, "nocode.xml", "<GIAMDINHHS/>");

            var scanner = new FolderScanner();
            // The range runs from five days back to now. Files written earlier are tagged "old".
            // fresh.xml keeps the time it was just written, unlike the backdated Samples files, so
            // it gets Skip "writing" while its Reason stays null.
            var files = scanner.Scan(dir, Kinds.Bhyt, DateTime.Now.AddDays(-5), DateTime.Now);
            var by = files.ToDictionary(f => Path.GetFileName(f.Path));
            // Hidden files are left out of the result, not tagged.
            Assert.False(by.ContainsKey(".hidden.txt"));
            Assert.Equal(new[] { null, "notxml", "subfolder", "old", null, "badxml", "badxml" },
                new[] { "good.xml", "note.txt", "sub", "old.xml", "fresh.xml", "other.xml", "nocode.xml" }.Select(n => by[n].Reason));
            // A subfolder is reported as one entry. Its XmlCount includes both 1.xml and 2.XML, so
            // the extension is matched regardless of case.
            Assert.Equal(2, by["sub"].XmlCount);
            Assert.Equal("writing", by["fresh.xml"].Skip);
            Assert.Equal(new[] { "không phải file XML GIAMDINHHS", "thiếu THONGTINDONVI/MACSKCB" }, new[] { by["other.xml"].Detail, by["nocode.xml"].Detail });
            Assert.Equal(new[] { 1, 1 }, by["good.xml"].Cards);
            // The hash is expected as 64 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{64}$", by["good.xml"].Sha256);
            // old.xml has the oldest write time and comes first, though it is not first by name.
            Assert.Equal("old.xml", Path.GetFileName(files.First().Path));

            // An unchanged file is read once; a changed one again.
            int reads = scanner.ReadCount;
            scanner.Scan(dir, Kinds.Bhyt, DateTime.Now.AddDays(-5), DateTime.Now);
            Assert.Equal(reads, scanner.ReadCount);
            Samples.Write(dir, "good.xml", Samples.KcbXml("79001", ("LK", "")));
            scanner.Scan(dir, Kinds.Bhyt, DateTime.Now.AddDays(-5), DateTime.Now);
            Assert.Equal(reads + 1, scanner.ReadCount);

            // A driver-certificate folder judges by CheckGksk.
            var gksk = Samples.NewDir();
            Samples.Kcb(gksk, "kcb.xml");
            // 1048577 bytes is one byte more than 1048576, which is 1 MiB.
            Samples.Write(gksk, "big.xml", new string('x', 1048577));
            var g = scanner.Scan(gksk, Kinds.Gksk, DateTime.Now.AddDays(-5), DateTime.Now).ToDictionary(f => Path.GetFileName(f.Path));
            Assert.Equal(new[] { "badgksk", "badgksk" }, new[] { g["kcb.xml"].Reason, g["big.xml"].Reason });
            Assert.StartsWith("đây là file KCB", g["kcb.xml"].Detail);
            Assert.Equal("file quá 1 MB", g["big.xml"].Detail);

            // A missing folder throws an exception instead of giving an empty list.
            var e = Assert.Throws<IOException>(() => scanner.Scan(Path.Combine(dir, "gone"), Kinds.Bhyt, DateTime.Now, DateTime.Now));
            Assert.StartsWith("không tìm thấy thư mục", e.Message);
        }

        [Fact]
        public void SettingsAcceptOnlyFoldersChosenOrSaved()
        {
            var a = Samples.NewDir();
            var b = Samples.NewDir();
            var gone = Path.Combine(a, "gone");
            var offered = new[] { a, b, gone };
            var none = new string[3];
            // Check returns null when the values are accepted and a message otherwise. The last
            // argument is the scan period: 15 passes and 121 is refused.
            Assert.Null(SettingsRules.Check(a, b, null, offered, none, 15));
            Assert.StartsWith("Chu kỳ quét", SettingsRules.Check(a, b, null, offered, none, 121));
            Assert.StartsWith("Thư mục không được chọn qua công cụ", SettingsRules.Check(Samples.NewDir(), null, null, offered, none, 15));
            // gone is among the offered folders but does not exist on disk, so being offered is
            // not enough.
            Assert.StartsWith("Thư mục không tồn tại", SettingsRules.Check(gone, null, null, offered, none, 15));
            // A saved folder stands even while it cannot be reached.
            var saved = Path.Combine(b, "network");
            // The saved value carries a trailing slash yet still matches, and nothing was offered.
            // Saved folders are therefore compared without their trailing separator and are not
            // checked on disk.
            Assert.Null(SettingsRules.Check(saved, null, null, new string[0], new[] { saved + "/", null, null }, 15));
            Assert.StartsWith("Hai loại hồ sơ", SettingsRules.Check(a, a, null, offered, none, 15));
            Assert.StartsWith("Các loại hồ sơ", SettingsRules.Check(a, null, a, offered, none, 15));

            // Null archive entries are skipped. An archive folder equal to any watched folder is
            // refused, and the message names that folder.
            Assert.Null(SettingsRules.CheckArchives(new[] { b, null }, new[] { a }, offered));
            Assert.Equal("Thư mục lưu trữ phải khác thư mục theo dõi: " + a, SettingsRules.CheckArchives(new[] { a }, new[] { null, a }, offered));
            Assert.StartsWith("Thư mục không được chọn", SettingsRules.CheckArchives(new[] { Samples.NewDir() }, new[] { a }, offered, b));

            // NormalizeFolder trims the whitespace and the trailing separator, keeps the root "/"
            // as it is, and gives null for a blank value.
            Assert.Equal(a, SettingsRules.NormalizeFolder("  " + a + "/ "));
            Assert.Equal("/", SettingsRules.NormalizeFolder("/"));
            Assert.Null(SettingsRules.NormalizeFolder("  "));
        }

        [Fact]
        public void ReminderOncePerExpiry()
        {
            var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
            var expiry = now.AddHours(22);
            // A reminder is due only when the expiry lies ahead, 22 hours counting as soon enough
            // and 25 hours as too far, and no reminder was recorded for that exact expiry. A later
            // expiry is therefore reminded again, while a past or null expiry never is.
            Assert.True(SessionRules.ReminderDue(expiry, null, now));
            Assert.False(SessionRules.ReminderDue(expiry, expiry, now));
            Assert.True(SessionRules.ReminderDue(expiry.AddHours(1), expiry, now));
            Assert.False(SessionRules.ReminderDue(now.AddHours(25), null, now));
            Assert.False(SessionRules.ReminderDue(now.AddHours(-1), null, now));
            Assert.False(SessionRules.ReminderDue(null, null, now));
        }

        [Fact]
        public void GuideLinksOnlyKnownTopics()
        {
            // A trailing slash on the base URL is dropped. Topics must match exactly, so "Send"
            // and null both throw, and an http base URL is refused.
            Assert.Equal("https://portal.example/huong-dan/sysario-gui-file", GuideRules.Url("https://portal.example/", "send"));
            Assert.Equal("https://portal.example/huong-dan/sysario-tu-dong-gui", GuideRules.Url("https://portal.example", "auto"));
            foreach (var topic in new[] { "Send", "khac", null })
                Assert.Throws<ArgumentException>(() => GuideRules.Url("https://portal.example", topic));
            Assert.Throws<ArgumentException>(() => GuideRules.Url("http://portal.example", "send"));
        }
    }
}
