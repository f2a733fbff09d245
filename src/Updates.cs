/*
 * Checks for and downloads signed releases. Check fetches the release envelope from the address in
 * the settings, and Parse verifies its RSA signature with PublicKey before reading any field.
 * DownloadTo then fetches the package, compares it with the signed size and hash, and hands the
 * resulting EXE to SelfUpdate.Validate together with the kept envelope. Error turns the exceptions
 * of these steps into German messages, and Log appends failures to a file under Store.Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VelvoRo
{
    /// <summary>
    /// The signed fields of one release. The envelope is {"release": text, "signature": base64},
    /// the signature being RSA/SHA-256 (PKCS#1) over the UTF-8 bytes of the release text.
    /// </summary>
    public sealed class ReleaseInfo
    {
        public string version, notes, package, sha256, exe_sha256, url;
        public long size, exe_size;
        /// <summary>
        /// Holds the raw signed envelope so it can be passed on with the EXE; ScriptIgnore keeps it
        /// out of serialized JSON.
        /// </summary>
        [ScriptIgnore] public string Envelope;
        /// <summary>
        /// The same value as version; the serializer matches names without regard to case, so it
        /// may fill either.
        /// </summary>
        [ScriptIgnore] public string Version { get { return version; } set { version = value; } }
        [ScriptIgnore] public System.Version Number => Normalize(version);

        public bool NewerThan(string other) { return Number > Normalize(other); }

        /// <summary>
        /// Pads to four parts, so "0.6.16" and the assembly version "0.6.16.0" compare equal.
        /// </summary>
        public static System.Version Normalize(string value)
        {
            // Parse throws on text that is not a version. "1.2" yields Build and Revision of -1,
            // which Max turns into 0, giving 1.2.0.0.
            var v = System.Version.Parse(value.Trim());
            return new System.Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }
    }

    public static class Updates
    {
        public const string CurrentVersion = AppInfo.Version;

        /// <summary>
        /// The test key of the update stand-in (stubs/update-server); a release build embeds the
        /// maker's public key here instead.
        /// </summary>
        public static string PublicKey()
        {
            // Returns an RSA public key in the XML form that FromXmlString reads; Parse accepts
            // only envelopes whose signature verifies against it.
            return "<RSAKeyValue><Modulus>0lWsl44nHmylTRNAeqMkyuZrI+6lXeZhJ12vAWHJ3xTqbvnfD8dP+/HNzdaO5Jzq+m7tMaHXBL3BXMXyQ7FNurfpp1pxHBYoJ+PCsF0MbYbDvPk6JGrGt7xUKqkh7ITabMkDW/pFxpMDLMCTviGjdvrvOsVrsZDcrVBcNpTUZe+RWUvmtlJFdGcP4GLvqTeST71EHLz7GyiwfbcYqV9l0QqrWVrp9sHtE+a0TlVUJRFDakN03p7w8HhmGRdaDOiWOU4IPPOj6MdwUtB+z3LQTVTW5rRbKHCdD6f9MjRLxcjMlsbhcNOXw1WK/38FNqImmBhUq4Oe9i6DwZyw4z7oqw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        }

        public static bool IsNewer(string candidate, string current)
        {
            return ReleaseInfo.Normalize(candidate) > ReleaseInfo.Normalize(current);
        }

        public static string DownloadFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        public static ReleaseInfo Parse(string envelope, string publicKey)
        {
            var outer = Store.Parse<Dictionary<string, object>>(envelope);
            // The signature covers this exact text, so the text is verified before it is parsed
            // and no unsigned field reaches ReleaseInfo.
            string text = Convert.ToString(outer["release"]);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                // A missing envelope key throws KeyNotFoundException and bad base64 throws
                // FormatException; Error reports both as invalid data.
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(Convert.ToString(outer["signature"])), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CryptographicException("Die Signatur der Updateangaben ist ungültig.");
            }
            var release = Store.Parse<ReleaseInfo>(text);
            release.Envelope = envelope;
            // The result is discarded; the call only makes a missing or malformed version throw
            // here, instead of at a later comparison.
            ReleaseInfo.Normalize(release.version);
            return release;
        }

        static byte[] Fetch(string address, CancellationToken token, Action<int> percent)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            // Timeout bounds the wait for the response and ReadWriteTimeout bounds each read of
            // the body, both at 20 seconds.
            request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            // Cancelling aborts the request, so a blocked GetResponse or Read ends with an
            // exception instead of waiting out the timeout.
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[65536]; int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    memory.Write(buffer, 0, n);
                    // Progress stops at 99 until DownloadTo reports 100 after validation; 50 of
                    // 100 bytes gives 50 * 99 / 100 = 49. With an unknown length of -1, no
                    // progress is reported.
                    if (percent != null && response.ContentLength > 0) percent((int)(memory.Length * 99 / response.ContentLength));
                }
                token.ThrowIfCancellationRequested();
                return memory.ToArray();
            }
        }

        public static ReleaseInfo Check(CancellationToken token)
        {
            // The address is read from the settings on every call.
            return Parse(Encoding.UTF8.GetString(Fetch(Store.Load().UpdateAddress, token, null)), PublicKey());
        }

        public static Task<ReleaseInfo> CheckLatestAsync(CancellationToken token)
        {
            // Passing the token to Task.Run also cancels the task if it has not started yet.
            return Task.Run(() => Check(token), token);
        }

        /// <summary>
        /// Downloads the package into stage, checks its signed size and hash, unpacks a "zip-exe"
        /// and returns the path of the EXE after SelfUpdate.Validate accepted it.
        /// </summary>
        public static string DownloadTo(ReleaseInfo release, string stage, CancellationToken token, Action<int> percent)
        {
            byte[] data = Fetch(release.url, token, percent);
            using (var sha = SHA256.Create())
                if (data.Length != release.size || !string.Equals(BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""), release.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Die heruntergeladene Datei stimmt nicht mit den signierten Angaben überein.");
            string exe = Path.Combine(stage, "BelbeTra-Chat.exe");
            if (release.package == "zip-exe")
                using (var archive = new ZipArchive(new MemoryStream(data)))
                {
                    // Entries are matched by a name ending in .exe. Other files in the archive are
                    // ignored, and zero or several EXEs abort the update.
                    var entries = archive.Entries.Where(e => e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (entries.Length != 1) throw new IOException("Das Updatepaket muss genau eine EXE enthalten.");
                    // ExtractToFile does not overwrite, so an EXE already in the stage makes it
                    // throw; the plain-EXE branch overwrites.
                    entries[0].ExtractToFile(exe);
                }
            else File.WriteAllBytes(exe, data);
            SelfUpdate.Validate(exe, release.Envelope, PublicKey());
            if (percent != null) percent(100);
            return exe;
        }

        public static string Error(Exception exception)
        {
            // GetBaseException yields the innermost exception, so a failure wrapped by a Task is
            // classified by its real type.
            exception = exception is AggregateException ? exception.GetBaseException() : exception;
            if (exception is WebException) return "Die Updatequelle ist nicht erreichbar: " + exception.Message;
            if (exception is CryptographicException) return "Die Updateangaben sind nicht vertrauenswürdig: " + exception.Message;
            if (exception is FormatException || exception is ArgumentException || exception is KeyNotFoundException || exception is InvalidOperationException)
                return "Die Updateangaben sind unvollständig oder ungültig.";
            return exception.Message;
        }
    }

    public static class CrashReporting
    {
        public static string LogFile => Path.Combine(Store.Root, "Fehlerprotokoll.txt");
    }

    public static class Log
    {
        static readonly object Gate = new object();
        public static void Write(string area, Exception exception)
        {
            // Each record is the UTC time in round-trip format, the area, and the exception with
            // its stack trace, followed by a blank line. Any failure is swallowed, so logging
            // never throws to the caller.
            try { lock (Gate) { Directory.CreateDirectory(Store.Root); File.AppendAllText(CrashReporting.LogFile, DateTimeOffset.UtcNow.ToString("o") + "\r\n" + area + ": " + exception + "\r\n\r\n"); } }
            catch { }
        }
    }
}
