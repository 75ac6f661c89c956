/*
 * Holds the checks behind folder watching, settings, session reminders and help links.
 * FolderScanner lists one watched folder without recursing and tags each entry with a reason or
 * skip code. It reads and SHA-256-hashes new XML files, keeping a per-instance cache so later
 * scans reuse the results. SettingsRules normalises folder paths and validates the scan interval
 * and folder choices. It accepts a folder only if it was picked through the tool this time or was
 * already saved. SessionRules decides when an expiry reminder is due, and GuideRules maps a help
 * topic to a page under a base URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace SysaRio
{
    /// <summary>
    /// One instance should be reused across scans, since the cache and ReadCount live on it.
    /// </summary>
    public class FolderScanner
    {
        // Keyed by path, size, write time and kind, so an unchanged file is read and hashed only once.
        private readonly Dictionary<string, Hashed> cache = new Dictionary<string, Hashed>();
        /// <summary>
        /// Counts successful file reads, meaning cache misses, so it shows how many files one or
        /// more scans actually hashed.
        /// </summary>
        public int ReadCount;

        /// <summary>
        /// The outcome of reading one version of one file, including a bad-XML verdict, so an
        /// unchanged bad file is not re-read either.
        /// </summary>
        private class Hashed
        {
            public string Sha;
            public int[] Cards;
            public bool BadXml;
            public string Detail;
        }

        /// <summary>
        /// sinceLocalDate and nowLocal are local times compared with each entry's in-folder time,
        /// while the returned times are UTC; an unlistable folder becomes an IOException carrying a
        /// readable reason.
        /// </summary>
        public List<WatchedFile> Scan(string folder, string txnType,
            DateTime sinceLocalDate, DateTime nowLocal)
        {
            List<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(folder).EnumerateFileSystemInfos().ToList();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is ArgumentException || e is System.Security.SecurityException)
            {
                throw new IOException(AutoRules.FolderReason(e), e);
            }
            // This transaction type changes the size limit, skips card counting, uses a different
            // validity check and gets its own cache key suffix.
            bool gksk = txnType == Kinds.Gksk;
            var files = new List<WatchedFile>();
            var seen = new HashSet<string>();
            foreach (var fsi in entries)
            {
                bool isDir;
                DateTime write;
                DateTime inFolder;
                long size;
                try
                {
                    isDir = fsi is DirectoryInfo;
                    // Hidden/System entries are skipped, except hidden XML files.
                    if ((fsi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0
                        && (isDir || !AutoRules.IsXml(fsi.FullName)))
                        continue;
                    write = fsi.LastWriteTime;
                    // The in-folder time from AutoRules.InFolder, not the raw write time, drives
                    // the age cutoff, the writing test and the final sort order.
                    inFolder = AutoRules.InFolder(write, fsi.CreationTime);
                    size = isDir ? 0L : ((FileInfo)fsi).Length;
                }
                catch (IOException)
                {
                    // gone between enumerate and stat — routine, not an error to surface
                    continue;
                }
                string path = fsi.FullName;
                // Every entry is returned, including skipped ones; Reason marks a permanent
                // exclusion and Skip marks one retried on a later scan.
                var f = new WatchedFile { Path = path, TxnType = txnType, Size = size, IsFolder = isDir,
                    LastWriteUtc = write.ToUniversalTime(), InFolderUtc = inFolder.ToUniversalTime() };
                files.Add(f);
                if (isDir)
                {
                    f.Reason = AutoRules.ReasonSubfolder;
                    // Only XML files directly inside the subfolder are counted; -1 flags a
                    // subfolder that could not be listed.
                    try { f.XmlCount = Directory.EnumerateFiles(path).Count(AutoRules.IsXml); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                        || e is System.Security.SecurityException)
                    { f.XmlCount = -1; f.Detail = "không đọc được thư mục con"; }
                    continue;
                }
                // The first failing test decides the outcome, so a 2 MB file of the gksk type is
                // reported as badgksk, not toolarge.
                if (!AutoRules.IsXml(path)) { f.Reason = AutoRules.ReasonNotXml; continue; }
                if (inFolder < sinceLocalDate) { f.Reason = AutoRules.ReasonOld; continue; }
                if (AutoRules.IsWriting(inFolder, nowLocal)) { f.Skip = AutoRules.Writing; continue; }
                if (gksk && size > Envelope.GkskMaxBytes) { f.Reason = AutoRules.ReasonBadGksk; f.Detail = "file quá 1 MB"; continue; }
                if (Envelope.TooLarge(size)) { f.Reason = AutoRules.ReasonTooLarge; continue; }
                // For example, C:\In\a.xml of 2048 bytes gives "C:\In\a.xml|2048|<ticks>|g" for
                // gksk; an edit that changes size or write time makes a new key.
                var key = path + "|" + size + "|" + f.LastWriteUtc.Ticks + (gksk ? "|g" : "");
                // Recorded before the read, so the key counts as seen even when the read below
                // fails this time.
                seen.Add(key);
                Hashed h;
                if (!cache.TryGetValue(key, out h))
                {
                    byte[] data;
                    try
                    {
                        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The length is taken once; if the file shrinks mid-read the loop
                            // stops at end of file and the array is trimmed, so the hash covers
                            // only the bytes actually read.
                            data = new byte[s.Length];
                            int off = 0;
                            while (off < data.Length)
                            {
                                int r = s.Read(data, off, data.Length - off);
                                if (r <= 0)
                                    break;
                                off += r;
                            }
                            if (off < data.Length)
                                Array.Resize(ref data, off);
                        }
                    }
                    catch (IOException)
                    {
                        // still being written; next scan picks it up once the size settles
                        f.Skip = AutoRules.Writing; continue;
                    }
                    catch (UnauthorizedAccessException) { f.Skip = AutoRules.Writing; continue; }
                    // Incremented only after a read succeeds; failed reads are not cached and are
                    // retried next scan.
                    ReadCount++;
                    h = new Hashed
                    {
                        Cards = gksk ? null : Envelope.CountBhytCards(data),
                    };
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                        h.Sha = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
                    if (gksk)
                    {
                        // CheckGksk returns null for a valid file, so any returned text marks it
                        // bad and becomes the Detail.
                        h.Detail = Envelope.CheckGksk(data, out _);
                        h.BadXml = h.Detail != null;
                    }
                    else if (Envelope.ReadMaCskcb(data) == null)
                    {
                        h.BadXml = true;
                        // The message depends on whether CountBhytCards also failed to recognise
                        // the file, or only the MACSKCB field is missing.
                        h.Detail = h.Cards == null
                            ? "không phải file XML GIAMDINHHS"
                            : "thiếu THONGTINDONVI/MACSKCB";
                    }
                    cache[key] = h;
                }
                f.Sha256 = h.Sha;
                f.Cards = h.Cards;
                // A cached bad verdict is applied again on every scan while the file stays
                // unchanged.
                if (h.BadXml) { f.Reason = gksk ? AutoRules.ReasonBadGksk : AutoRules.ReasonBadXml; f.Detail = h.Detail; }
            }
            // Keys embed size and mtime, so every edit strands the old entry and a full scan accumulates one
            // per version. Scoped to this folder: a shared dictionary would let a live scan purge another target's.
            var prefix = folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Only keys for files directly in this folder are pruned; for prefix C:\In\, a key for
            // C:\In\Sub\b.xml has another separator after the prefix and is kept.
            foreach (var k in cache.Keys.Where(k =>
                !seen.Contains(k) && k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && k.IndexOf(Path.DirectorySeparatorChar, prefix.Length) < 0).ToList())
                cache.Remove(k);
            // Oldest in-folder time first.
            files.Sort((a, b) => a.InFolderUtc.CompareTo(b.InFolderUtc));
            return files;
        }
    }

    public static class SettingsRules
    {
        // Trims, resolves to a full path and drops a trailing separator unless the path is a root.
        public static string NormalizeFolder(string path)
        {
            // A null or blank path means no folder and returns null instead of throwing.
            if (path == null || path.Trim().Length == 0)
                return null;
            try
            {
                var full = Path.GetFullPath(path.Trim());
                // For example, " D:\Data\ " becomes "D:\Data", while "D:\" keeps its separator
                // because it is the root.
                return full.Length > Path.GetPathRoot(full).Length
                    ? full.TrimEnd('\\', '/') : full;
            }
            catch (Exception e) when (e is NotSupportedException || e is IOException)
            {
                // GetFullPath's own ArgumentException passes through unchanged, so callers only
                // need to catch ArgumentException.
                throw new ArgumentException("Đường dẫn thư mục không hợp lệ.");
            }
        }

        // null = valid.
        public static string Check(string bhyt, string dichVu, ICollection<string> offered,
            string savedBhyt, string savedDichVu, int intervalMinutes)
        {
            // The first error wins: interval range, then each non-null folder, then the
            // shared-folder test; folders are compared case-insensitively as given, so callers
            // should pass normalised paths.
            if (intervalMinutes < 1 || intervalMinutes > 120)
                return "Chu kỳ quét phải từ 1 đến 120 phút.";
            foreach (var f in new[] { bhyt, dichVu })
            {
                var err = f == null ? null : FolderError(f, offered, savedBhyt, savedDichVu);
                if (err != null)
                    return err;
            }
            return bhyt != null && dichVu != null &&
                string.Equals(bhyt, dichVu, StringComparison.OrdinalIgnoreCase)
                ? "Hai loại hồ sơ không được dùng chung một thư mục." : null;
        }

        /// <summary>
        /// saved[0] and saved[1] are the saved bhyt and dichVu folders, and the whole array can
        /// authorise the gksk folder; gksk is checked only when the first two pass.
        /// </summary>
        public static string Check(string bhyt, string dichVu, string gksk, ICollection<string> offered,
            string[] saved, int intervalMinutes)
        {
            var err = Check(bhyt, dichVu, offered, saved[0], saved[1], intervalMinutes);
            if (err != null || gksk == null)
                return err;
            return FolderError(gksk, offered, saved) ?? (string.Equals(gksk, bhyt, StringComparison.OrdinalIgnoreCase)
                || string.Equals(gksk, dichVu, StringComparison.OrdinalIgnoreCase)
                ? "Các loại hồ sơ không được dùng chung một thư mục." : null);
        }

        /// <summary>
        /// Two-type form of CheckArchives; saved passes straight through as the authorised list.
        /// </summary>
        public static string CheckArchive(string bhytArchive, string dvArchive,
            string bhyt, string dichVu, ICollection<string> offered, params string[] saved)
        {
            return CheckArchives(new[] { bhytArchive, dvArchive }, new[] { bhyt, dichVu },
                offered, saved);
        }

        // Each archive folder must be valid and differ from every watched folder.
        public static string CheckArchives(string[] archives, string[] watched,
            ICollection<string> offered, params string[] saved)
        {
            foreach (var f in archives)
            {
                if (f == null)
                    continue;
                var err = FolderError(f, offered, saved);
                if (err != null)
                    return err;
                // An archive must differ from each watched path by case-insensitive string
                // comparison; null watched entries never match.
                if (watched.Any(w => string.Equals(f, w, StringComparison.OrdinalIgnoreCase)))
                    return "Thư mục lưu trữ phải khác thư mục theo dõi: " + f;
            }
            return null;
        }

        private static string FolderError(string f, ICollection<string> offered, params string[] saved)
        {
            // A saved path was already authorised.
            var wasSaved = saved.Any(s => string.Equals(f, SafeNormalize(s),
                StringComparison.OrdinalIgnoreCase));
            // Saved entries are normalised before comparison, while f is compared as passed.
            if (!wasSaved && !offered.Contains(f, StringComparer.OrdinalIgnoreCase))
                return "Thư mục không được chọn qua công cụ. Bấm Chọn thư mục rồi lưu lại.";
            // A saved path that is unreachable right now (a network drive still connecting)
            // is not a reason to refuse.
            return !wasSaved && !Directory.Exists(f)
                ? "Thư mục không tồn tại hoặc không đọc được: " + f : null;
        }

        /// <summary>
        /// A saved path that cannot be parsed becomes null and so authorises nothing.
        /// </summary>
        private static string SafeNormalize(string p)
        {
            try
            {
                return NormalizeFolder(p);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    public static class SessionRules
    {
        /// <summary>
        /// Due when expiry is in the future, under 24 hours away, and no reminder was given for
        /// that exact expiry. For example, 22 hours left is due unless remindedFor equals that
        /// expiry; a renewed session with a new expiry becomes due again.
        /// </summary>
        public static bool ReminderDue(DateTime? expiresUtc, DateTime? remindedFor, DateTime nowUtc)
        {
            return expiresUtc.HasValue && expiresUtc.Value > nowUtc
                && expiresUtc.Value - nowUtc < TimeSpan.FromHours(24)
                && (remindedFor != expiresUtc);
        }
    }

    public static class GuideRules
    {
        /// <summary>
        /// Only these six topics are accepted, matched case-sensitively by the default comparer.
        /// </summary>
        private static readonly Dictionary<string, string> Slugs =
            new Dictionary<string, string>
            {
                { "login", "sysario-dang-nhap" },
                { "send", "sysario-gui-file" },
                { "result", "sysario-ket-qua" },
                { "history", "sysario-loc-gui-lai" },
                { "update", "sysario-cap-nhat" },
                { "auto", "sysario-tu-dong-gui" },
            };

        /// <summary>
        /// For example, topic "send" yields the normalised base followed by
        /// /huong-dan/sysario-gui-file; a null or unknown topic throws.
        /// </summary>
        public static string Url(string baseUrl, string topic)
        {
            string slug;
            if (topic == null || !Slugs.TryGetValue(topic, out slug))
                throw new ArgumentException("Chủ đề hướng dẫn không hợp lệ.");
            return Urls.NormalizeBaseUrl(baseUrl) + "/huong-dan/" + slug;
        }
    }
}
