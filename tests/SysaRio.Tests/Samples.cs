/*
 * Test files: GIAMDINHHS bundles whose HOSO carry their XML1 in Base64, and signed-looking driver
 * certificates (GKSK), written with their write time in the past so no scan takes them as still
 * being written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SysaRio.Tests
{
    static class Samples
    {
        public static string NewDir() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sysario-" + Guid.NewGuid().ToString("N"))).FullName;

        public static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();

        /// <summary>Each record is (MA_LK, MA_THE_BHYT); a null MA_LK gives a HOSO whose XML1 cannot be read.</summary>
        public static string KcbXml(string macskcb, params (string maLk, string card)[] records) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><GIAMDINHHS><THONGTINDONVI><MACSKCB>" + macskcb +
            "</MACSKCB></THONGTINDONVI><THONGTINHOSO><DANHSACHHOSO>" + string.Concat(records.Select(r =>
                "<HOSO><FILEHOSO><LOAIHOSO>XML1</LOAIHOSO><NOIDUNGFILE>" + (r.maLk == null ? "bm90IHhtbA==" :
                Convert.ToBase64String(Encoding.UTF8.GetBytes("<TONG_HOP><MA_LK>" + r.maLk + "</MA_LK><MA_THE_BHYT>" +
                    r.card + "</MA_THE_BHYT></TONG_HOP>"))) + "</NOIDUNGFILE></FILEHOSO></HOSO>")) +
            "</DANHSACHHOSO></THONGTINHOSO></GIAMDINHHS>";

        public static string GkskXml(string so, string facility) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><GIAYKSKLAIXE><SO>" + so + "</SO><IDBENHVIEN>" + facility +
            "</IDBENHVIEN><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignatureValue>AA==</SignatureValue>" +
            "</Signature></GIAYKSKLAIXE>";

        public static string Write(string dir, string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-5));
            return path;
        }

        public static string Kcb(string dir, string name, string macskcb = "79001") =>
            Write(dir, name, KcbXml(macskcb, (Unique(), "DN479" + Unique())));

        public static string Gksk(string dir, string name, string facility = "79001") =>
            Write(dir, name, GkskXml("KSK-" + Unique(), facility));
    }
}
