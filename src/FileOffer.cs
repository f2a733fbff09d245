/*
 * Plain data types describe a file transfer: an offer of hashed, sized files and folders from a
 * sender, progress counts, and a receipt of where an accepted offer was saved.
 */
using System.Linq;

namespace VelvoRo
{
    public class OfferedFile
    {
        public string name;
        public string sha256;
        public long size;
        [System.Web.Script.Serialization.ScriptIgnore]
        public string Source;      // lokaler Pfad niemals Teil des Wire-Vertrags
    }

    public class FileOffer
    {
        public string id;
        public string Sender;
        public string Name;
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool UserPrompted;
        public string RootFolder;
        public bool Voice;
        public OfferedFile[] files;
        public string[] directories = new string[0];
        /// <summary>
        /// Sums every file size, so an empty files array gives 0 and a null one throws.
        /// </summary>
        public long Total { get { return files.Sum(f => f.size); } }
    }

    public class FileProgress
    {
        public string Transfer;
        public string Peer;
        public string Text;
        public long Bytes;
        public long Total;
    }

    public class FileReceipt
    {
        public FileOffer Offer;
        public string Folder;
        public string[] Paths;
    }
}
