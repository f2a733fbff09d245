/*
 * Prepares, checks and stores file offers. Prepare walks the chosen paths, hashes every file and
 * passes the result through Validate, which uses Inside to refuse any name that would leave a
 * folder. On the receiving side, a stage folder is listed in a pending file on disk before it
 * exists. CommitFolder or ForgetPartial removes that entry once the data is in place, and
 * CleanupPending clears leftovers on a later start. OfferWire splits an offer's JSON across
 * several Engine frames and joins them again, taking the sender and the voice flag from the frames
 * rather than from the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace VelvoRo
{
    public static class TransferFiles
    {
        /// <summary>
        /// Serializes every read-modify-write of the pending list within this process;
        /// RegisterPartial, ForgetPartial and CleanupPending all take it.
        /// </summary>
        static readonly object PendingGate = new object();
        static string PendingList => Path.Combine(Store.Root, "Zwischendateien.json");

        public static string Size(long bytes)
        {
            var german = CultureInfo.GetCultureInfo("de-DE");
            // Values under 1024 print whole, so 512 gives "512 Bytes". Larger values use a German
            // decimal comma, so 1536 gives "1,5 KB" and 1073741824 gives "1,00 GB".
            if (bytes < 1024) return bytes + " Bytes";
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.0", german) + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1048576.0).ToString("0.0", german) + " MB";
            return (bytes / 1073741824.0).ToString("0.00", german) + " GB";
        }

        /// <summary>
        /// The payload plus a twentieth of it and 16 MiB, so the disk is never filled to the last
        /// byte.
        /// </summary>
        public static long RequiredSpace(FileOffer offer)
        {
            // Total / 20 is integer division, so a 100 MiB offer needs 100 + 5 + 16 = 121 MiB.
            return offer.Total + offer.Total / 20 + 16L * 1024 * 1024;
        }

        public static long FreeSpace(string folder)
        {
            // Finds the drive through the root of the full path, so a relative folder is first
            // resolved against the current directory.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace;
        }

        public static void CheckSpace(FileOffer offer, long free)
        {
            if (free < RequiredSpace(offer))
                throw new IOException("Nicht genügend Speicherplatz. Benötigt: " + Size(RequiredSpace(offer)) + ", frei: " + Size(free) + ".");
        }

        /// <summary>
        /// Joins a relative name under root. Rooted names, empty parts, "." and ".." are refused,
        /// so the result never leaves root.
        /// </summary>
        public static string Inside(string root, string relative)
        {
            // A colon is refused anywhere in the name, which rules out drive-qualified names; a
            // NUL character is refused as well.
            if (string.IsNullOrWhiteSpace(relative) || relative.Contains(":") || relative.IndexOf('\0') >= 0)
                throw new InvalidDataException("Ungültiger Dateiname: " + relative);
            // Splitting on both separators checks names from either system part by part. A leading
            // separator or a doubled one produces an empty part, which the next check refuses.
            string[] parts = relative.Split('/', '\\');
            if (parts.Any(p => p.Trim() == "" || p == "." || p == ".."))
                throw new InvalidDataException("Ungültiger Dateiname: " + relative);
            // Each part is combined as its own segment and the result is normalized, so the prefix
            // test below sees the real final path.
            string full = Path.GetFullPath(Path.Combine(new[] { Path.GetFullPath(root) }.Concat(parts).ToArray()));
            // The root gets exactly one trailing separator before the comparison, so "C:\Recv2\a"
            // does not pass as lying under "C:\Recv". The comparison ignores case, as Windows
            // paths do.
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ungültiger Dateiname: " + relative);
            return full;
        }

        public static void Validate(FileOffer offer)
        {
            // A null directories array is refused here, so callers must set it, even to an empty
            // array as OfferWire.Read does.
            if (offer == null || string.IsNullOrWhiteSpace(offer.id) || offer.files == null || offer.files.Length == 0 || offer.directories == null)
                throw new InvalidDataException("Die Dateianfrage ist unvollständig.");
            // The root folder name must be a single component, because CommitFolder places it
            // directly under the target.
            if (offer.RootFolder != null && offer.RootFolder.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new InvalidDataException("Ungültiger Ordnername: " + offer.RootFolder);
            // The temp path serves only as a root for the Inside check; the joined path is thrown
            // away.
            if (offer.RootFolder != null) Inside(Path.GetTempPath(), offer.RootFolder);
            foreach (string directory in offer.directories) Inside(Path.GetTempPath(), directory);
            foreach (OfferedFile file in offer.files)
            {
                // The hash must be exactly 64 hex characters in either case; a null entry or a
                // negative size makes the whole offer invalid.
                if (file == null || file.size < 0 || file.sha256 == null || file.sha256.Length != 64 || !file.sha256.All(Uri.IsHexDigit))
                    throw new InvalidDataException("Die Dateianfrage ist unvollständig.");
                // Loose files carry a bare name; only folder offers may name subfolders.
                if (offer.RootFolder == null && file.name != null && file.name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                    throw new InvalidDataException("Ungültiger Dateiname: " + file.name);
                Inside(Path.GetTempPath(), file.name);
            }
        }

        /// <summary>
        /// Returns an offer with every file's size and SHA-256 filled in. A token cancelled between
        /// files throws OperationCanceledException, and errors from opening or reading a file pass
        /// through.
        /// </summary>
        public static FileOffer Prepare(string[] paths, CancellationToken token, Action<string> progress)
        {
            var offer = new FileOffer { id = Guid.NewGuid().ToString() };
            var files = new List<OfferedFile>();
            // Exactly one existing folder becomes a folder offer with names relative to it; any
            // other selection is treated as loose files named by their bare names.
            if (paths.Length == 1 && Directory.Exists(paths[0]))
            {
                // Trimming the trailing separator makes GetFileName return the folder's own name
                // and makes root.Length + 1 skip exactly the separator that follows it.
                string root = Path.GetFullPath(paths[0]).TrimEnd(Path.DirectorySeparatorChar);
                offer.RootFolder = Path.GetFileName(root);
                // Both lists are sorted ordinally, so the same folder always yields the same
                // order. Subfolders are listed on their own, so that folders without any files are
                // named in the offer too.
                offer.directories = Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Select(d => d.Substring(root.Length + 1)).OrderBy(d => d, StringComparer.Ordinal).ToArray();
                foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    files.Add(new OfferedFile { name = path.Substring(root.Length + 1), Source = path });
            }
            else
                foreach (string path in paths)
                    files.Add(new OfferedFile { name = Path.GetFileName(path), Source = Path.GetFullPath(path) });
            foreach (OfferedFile file in files)
            {
                token.ThrowIfCancellationRequested();
                progress("Prüfe " + file.name);
                // FileShare.Read lets other readers open the file but keeps writers out while it
                // is measured and hashed, so size and hash describe the same content.
                using (var input = new FileStream(file.Source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    file.size = input.Length;
                    file.sha256 = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                }
            }
            offer.files = files.ToArray();
            // Validate runs on the sending side too, so Prepare throws rather than returning an
            // offer with a name that Inside refuses.
            Validate(offer);
            return offer;
        }

        public static string CreateStageFolder(string target)
        {
            // The stage lies inside the target under a random name, so the final Directory.Move in
            // CommitFolder stays on the same volume.
            string stage = Path.Combine(target, ".belbetra-chat-" + Guid.NewGuid().ToString("N") + ".part");
            // Registering before creating means a crash in between leaves only a list entry.
            // CleanupPending later drops entries whose path no longer exists.
            RegisterPartial(stage);
            Directory.CreateDirectory(stage);
            return stage;
        }

        /// <summary>
        /// Existing files are kept; the new one gets " (2)", " (3)" … before its extension.
        /// </summary>
        public static string UniqueMove(string source, string folder, string name)
        {
            string destination = Inside(folder, name);
            // If "report.pdf" already exists, the tries are "report (2).pdf", then "report
            // (3).pdf" and so on; a folder with the same name also counts as taken.
            for (int i = 2; File.Exists(destination) || Directory.Exists(destination); i++)
                destination = Inside(folder, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            File.Move(source, destination);
            return destination;
        }

        public static string CommitFolder(string stage, string target, string rootFolder)
        {
            string destination = Inside(target, rootFolder);
            for (int i = 2; File.Exists(destination) || Directory.Exists(destination); i++)
                destination = Inside(target, rootFolder + " (" + i + ")");
            Directory.Move(stage, destination);
            // The entry is removed only after the move succeeded; if Directory.Move throws, the
            // stage stays listed for CleanupPending.
            ForgetPartial(stage);
            return destination;
        }

        static List<string> ReadPending()
        {
            // A missing file and JSON that parses to null both give an empty list; every caller
            // holds PendingGate.
            return File.Exists(PendingList) ? Store.Parse<List<string>>(File.ReadAllText(PendingList)) ?? new List<string>() : new List<string>();
        }

        public static void RegisterPartial(string path)
        {
            // Adding does not check for duplicates, and ForgetPartial removes only one occurrence
            // per call.
            lock (PendingGate) { var list = ReadPending(); list.Add(path); Store.Atomic("Zwischendateien.json", Store.Json(list)); }
        }

        public static void ForgetPartial(string path)
        {
            lock (PendingGate) { var list = ReadPending(); if (list.Remove(path)) Store.Atomic("Zwischendateien.json", Store.Json(list)); }
        }

        public static bool DeletePartial(string path)
        {
            // Returns false if deleting or updating the list throws, which leaves the entry in
            // place; a path that no longer exists still has its entry removed.
            try { if (File.Exists(path)) File.Delete(path); ForgetPartial(path); return true; }
            catch { return false; }
        }

        public static bool DeleteStageFolder(string stage)
        {
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); ForgetPartial(stage); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Removes the .part files and stage folders that an earlier run left behind; what cannot
        /// be deleted now stays listed for the next start.
        /// </summary>
        public static void CleanupPending()
        {
            lock (PendingGate)
            {
                List<string> left = ReadPending().Where(path =>
                {
                    // The filter deletes as it goes. It returns false, dropping the entry, after a
                    // deletion or when nothing is at the path any more; it returns true, keeping
                    // the entry, when deletion threw.
                    try { if (Directory.Exists(path)) Directory.Delete(path, true); else if (File.Exists(path)) File.Delete(path); return false; }
                    catch { return true; }
                }).ToList();
                Store.Atomic("Zwischendateien.json", Store.Json(left));
            }
        }
    }

    /// <summary>
    /// The offer travels as its JSON text cut into parts of 8000 characters, one Engine frame
    /// each, so a long file list fits the 64 KiB frame limit even when every character is escaped.
    /// </summary>
    public static class OfferWire
    {
        /// <summary>
        /// With at most 512 parts of 8000 characters, an offer's JSON can be at most 4,096,000
        /// characters long.
        /// </summary>
        const int Part = 8000, MaximumParts = 512;

        public static void Write(Stream ssl, FileOffer offer, string name)
        {
            offer.Name = name;
            string text = Store.Json(offer);
            // Rounds up, so a 20000-character text gives 3 parts of 8000, 8000 and 4000
            // characters.
            int parts = (text.Length + Part - 1) / Part;
            for (int i = 0; i < parts; i++)
            {
                string data = text.Substring(i * Part, Math.Min(Part, text.Length - i * Part));
                // Only the first frame carries the part count and the type that tells file offers
                // from voice offers; later frames carry just the id and their slice.
                if (i == 0) Engine.Write(ssl, new { type = offer.Voice ? "voice-offer" : "file-offer", id = offer.id, parts = parts, data = data });
                else Engine.Write(ssl, new { type = "offer-part", id = offer.id, data = data });
            }
        }

        public static FileOffer Read(Stream ssl, string sender, Dictionary<string, object> first)
        {
            // The count is checked before the loop, so at most 511 further frames are read.
            int parts = Convert.ToInt32(first["parts"]);
            if (parts < 1 || parts > MaximumParts) throw new InvalidDataException("Ungültige Dateianfrage.");
            var text = new System.Text.StringBuilder(Convert.ToString(first["data"]));
            for (int i = 1; i < parts; i++)
            {
                Dictionary<string, object> next = Engine.Read(ssl);
                // Every further frame must be an offer-part with the first frame's id; any other
                // frame in between aborts the whole offer.
                if (Convert.ToString(next["type"]) != "offer-part" || Convert.ToString(next["id"]) != Convert.ToString(first["id"]))
                    throw new InvalidDataException("Ungültige Dateianfrage.");
                text.Append(Convert.ToString(next["data"]));
            }
            FileOffer offer = Store.Parse<FileOffer>(text.ToString());
            // The id inside the JSON must also match the id the frames carried.
            if (offer == null || offer.id != Convert.ToString(first["id"])) throw new InvalidDataException("Ungültige Dateianfrage.");
            // The sender and the voice flag come from the caller and the first frame's type,
            // overriding whatever the JSON held; Name is passed through Store.Clean with 60.
            offer.Sender = sender;
            offer.Name = Store.Clean(offer.Name, 60);
            offer.Voice = Convert.ToString(first["type"]) == "voice-offer";
            // An offer without directories gets an empty array, so it passes Validate's check for
            // one.
            offer.directories = offer.directories ?? new string[0];
            return offer;
        }
    }
}
