/*
 * Runs as a helper that reads one length-prefixed JSON request from standard input and, for a
 * "check" action, updates the extension folder beside the executable from a signed release
 * manifest. Main frames the input and output and holds a per-folder named mutex so only one check
 * runs at a time. Check verifies the manifest with the embedded RSA key and compares versions with
 * the installed manifest.json. It then downloads, hashes and extracts the package into a fresh
 * stage folder and swaps that folder in, keeping the old one as a backup. Every outcome,
 * exceptions included, goes back as one JSON object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

class TorvovexUpdater {
 static JavaScriptSerializer Json = new JavaScriptSerializer();
 static Dictionary<string, object> Obj(string s) {
  return Json.Deserialize<Dictionary<string, object>>(s);
 }
 static string Home = AppDomain.CurrentDomain.BaseDirectory;
 static string Target = Path.Combine(Home, "extension");
 static string PublicKey = "<RSAKeyValue><Modulus>psIO3uciWzt5gEJH8jEDHiN8Jj9aUvoiLn79PJ8Dvb9OFCfYUQlTvno/ljb1It0YHSlwpB+m/0m11Ul31UPNR8dPG9+vTBxHJPZiRtCXwp12XRnRmyyC1+scxVtrmK6OAYdLZ45j9vNS9ZZx5Vs68qYa1tysT5WHNCl0OVJr9cjfC/buBL/8G44FxCkVD9B3UdqFKJ8qbDsnGdUMttZ8o444MTNJD1Ur9F+utCklXsfnqZjCY0VH1nIJKto02fKL4Sc/VITRiGT955w5rjREsLHPsDGJUKdOc0N8Bpr/BWZgJ10mKPRhREKSmsjklUpZZpSMZjWaw4GE2FAKQ+FUSftjlWuK286hOkRjvZjhTS5XLXgeotLIheKBs4c6t9N6GpP0upqzqejwHZbTBXiv5t1X2xgiLtICAa1LOpjbhMxCFfhNL0h6Pe8qQyVV0PUXzylKKg6bUkFkletTssvi2AZKf5I+ELLSE7ryCGWCWefCDBVN8OqWnPnOoDrL5TnX</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 static string Origin = System.Configuration.ConfigurationManager.AppSettings["origin"] ?? "https://extension-updates.example/";
 /// <summary>
 /// Buffers a response body in memory. Any status other than 200 is rejected, and with redirects
 /// off a 3xx response fails that test. The declared ContentLength is checked first, and the
 /// running total is checked again while reading, because the header can be -1 or wrong.
 /// </summary>
 static byte[] Download(string url, int limit) {
  HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
  r.Timeout = 20000;
  r.ReadWriteTimeout = 20000;
  r.AllowAutoRedirect = false;
  using (HttpWebResponse res = (HttpWebResponse)r.GetResponse())
  {
   if (res.StatusCode != HttpStatusCode.OK || res.ContentLength > limit) throw new Exception("Download rejected");
   using (Stream s = res.GetResponseStream())
   using (MemoryStream m = new MemoryStream())
   {
    byte[] b = new byte[8192];
    int n;
    while ((n = s.Read(b, 0, b.Length)) > 0)
    {
     m.Write(b, 0, n);
     if (m.Length > limit) throw new Exception("Download too large");
    }
    return m.ToArray();
   }
  }
 }
 /// <summary>
 /// Returns ok = false with the installed version when the signed version is not newer, as with
 /// 1.2.0 against an installed 1.2.0 or 1.3.0; otherwise it installs and returns ok = true. Any
 /// failed check throws before the extension folder is moved.
 /// </summary>
 static object Check() {
  ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
  byte[] manifestBytes = Download(Origin + "releases/latest.json", 100000);
  Dictionary<string, object> signed = Obj(Encoding.UTF8.GetString(manifestBytes));
  byte[] payload = Convert.FromBase64String((string)signed["payload"]);
  byte[] signature = Convert.FromBase64String((string)signed["signature"]);
  using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
  {
   rsa.FromXmlString(PublicKey);
   // The signature covers the raw payload bytes, so the release JSON is parsed only after it
   // verifies.
   if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("Signature invalid");
  }
  Dictionary<string, object> release = Obj(Encoding.UTF8.GetString(payload));
  // RoundtripKind keeps an explicit Z or offset, so an old manifest served after its expiry time
  // is refused.
  if (DateTime.Parse((string)release["expires"], null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime() < DateTime.UtcNow) throw new Exception("Release manifest expired");
  string latest = (string)release["version"];
  Dictionary<string, object> local = Obj(File.ReadAllText(Path.Combine(Target, "manifest.json"), Encoding.UTF8));
  if ((new Version(latest)).CompareTo(new Version((string)local["version"])) <= 0) return new { ok = false, latest = (string)local["version"] };
  string fileName = (string)release["file"];
  // Only a bare file name ending in .zip is accepted, so the URL stays under releases/. Escaping
  // stops characters such as '#' from changing the URL.
  if (fileName != Path.GetFileName(fileName) || !fileName.EndsWith(".zip") || fileName.Contains("..")) throw new Exception("Invalid package name");
  string url = Origin + "releases/" + Uri.EscapeDataString(fileName);
  byte[] zip = Download(url, 20 * 1024 * 1024);
  string hash;
  using (SHA256 sha = SHA256.Create())
   hash = BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
  if (hash != (string)release["sha256"]) throw new Exception("Package checksum invalid");
  string stage = Path.Combine(Home, "stage-" + Guid.NewGuid().ToString("N"));
  // The GUID keeps two backups made within the same second from colliding.
  string backup = Path.Combine(Home, "backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(stage);
  try
  {
   using (MemoryStream ms = new MemoryStream(zip))
   using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
   {
    long total = 0;
    foreach (ZipArchiveEntry entry in archive.Entries)
    {
     string name = entry.FullName.Replace('\\', '/');
     // Backslashes are normalised first, so rooted, drive-qualified and parent-relative entries
     // are all refused under either separator.
     if (name.StartsWith("/") || name.Contains(":") || name.Split('/').Contains("..")) throw new Exception("Unsafe archive path");
     string dest = Path.GetFullPath(Path.Combine(stage, name));
     // The trailing separator stops a sibling such as "stage-<guid>x" from passing the prefix
     // test.
     if (!dest.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Unsafe archive path");
     total += entry.Length;
     // Entry lengths are the declared uncompressed sizes, and their running sum caps the whole
     // package at 40 MiB.
     if (total > 40L * 1024 * 1024) throw new Exception("Expanded package too large");
     if (name.EndsWith("/")) Directory.CreateDirectory(dest);
     else
     {
      string ext = Path.GetExtension(dest).ToLowerInvariant();
      if (!new[] { ".js", ".json", ".html", ".css", ".png", ".txt" }.Contains(ext)) throw new Exception("Unexpected file type");
      Directory.CreateDirectory(Path.GetDirectoryName(dest));
      // Without an overwrite flag, a duplicate entry name makes this throw.
      entry.ExtractToFile(dest);
     }
    }
   }
   Dictionary<string, object> next = Obj(File.ReadAllText(Path.Combine(stage, "manifest.json"), Encoding.UTF8));
   // The staged manifest must carry the signed version and the same key as the installed one.
   if ((string)next["version"] != latest || (string)next["key"] != (string)local["key"]) throw new Exception("Package identity mismatch");
   if (!File.Exists(Path.Combine(stage, "background.js"))) throw new Exception("Missing updater bootstrap");
   // The current folder moves out before the stage moves in. If the second move fails, the backup
   // is moved back. After success the stage path no longer exists, so the cleanup below skips it.
   Directory.Move(Target, backup);
   try { Directory.Move(stage, Target); }
   catch { Directory.Move(backup, Target); throw; }
   return new { ok = true, latest = latest };
  }
  finally
  {
   // Removes a partly extracted stage on every failure path.
   if (Directory.Exists(stage)) Directory.Delete(stage, true);
  }
 }
 /// <summary>
 /// Loops because Stream.Read may return fewer bytes than asked, and throws if the stream ends
 /// before the buffer fills.
 /// </summary>
 static void ReadFully(Stream stream, byte[] b) {
  int read, total = 0;
  while (total < b.Length && (read = stream.Read(b, total, b.Length - total)) > 0)
   total += read;
  if (total != b.Length) throw new EndOfStreamException();
 }
 static void Main() {
  object response;
  try {
   Stream stdin = Console.OpenStandardInput();
   byte[] lengthBytes = new byte[4];
   ReadFully(stdin, lengthBytes);
   // The prefix is read in machine byte order, and sizes from 1 to 65536 are allowed.
   int size = BitConverter.ToInt32(lengthBytes, 0);
   if (size < 1 || size > 64 * 1024) throw new Exception("Invalid message size");
   byte[] bytes = new byte[size];
   ReadFully(stdin, bytes);
   Dictionary<string, object> msg = Obj(Encoding.UTF8.GetString(bytes));
   if ((string)msg["action"] != "check") throw new Exception("Unsupported action");
   using (Mutex mutex = new Mutex(false, "Local\\TorvovexUpdater-" + Home.GetHashCode()))
   {
    // WaitOne(0) does not block, so a concurrent instance replies busy at once.
    if (!mutex.WaitOne(0)) response = new { ok = false, busy = true };
    else
    {
     try { response = Check(); }
     finally { mutex.ReleaseMutex(); }
    }
   }
  } catch (Exception e) { response = new { ok = false, error = e.Message }; }
  byte[] outBytes = Encoding.UTF8.GetBytes(Json.Serialize(response));
  Stream stdout = Console.OpenStandardOutput();
  // The reply uses the same 4-byte length framing as the request.
  stdout.Write(BitConverter.GetBytes(outBytes.Length), 0, 4);
  stdout.Write(outBytes, 0, outBytes.Length);
  stdout.Flush();
 }
}
