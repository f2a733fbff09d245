/*
 * Runs whole file transfers between two live engines on loopback and checks the helpers around
 * them. It covers offer preparation, approval through ApproveFiles, name collisions, folders
 * including empty ones, declining, cancelling, checksum failure, path containment, offer
 * validation, free-space checks and the multi-frame offer encoding. The receiver accepts by
 * returning a target folder from ApproveFiles, or declines by returning null; one test drives the
 * real Window dialogs instead. After a failure, the tests wait until the receiver's non-public
 * ReceivingFiles flag clears before checking that the target folder holds nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VelvoRo.Tests
{
    public class FileTests
    {
        /// <summary>
        /// Writes size pseudo-random bytes seeded with size itself, so equal sizes give equal
        /// content and comparisons repeat exactly; missing parent folders are created for nested
        /// names.
        /// </summary>
        static string Write(string folder, string name, int size)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// ReceivingFiles is non-public, so it is read by reflection; renaming that property makes
        /// this call throw.
        /// </summary>
        static bool Receiving(Engine engine) { return (bool)typeof(Engine).GetProperty("ReceivingFiles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(engine); }

        static Engine Receiver(string target)
        {
            // Every offer is approved into target; with null, the receiver declines every offer.
            var engine = new Engine(Support.Options("Bernd"), Support.Second, false) { ApproveFiles = offer => target };
            engine.Start();
            return engine;
        }

        [Fact]
        public void FilesAndAFolderArriveIdenticalAndAnExistingNameIsKept()
        {
            Support.NewRoot();
            string source = Support.Folder(), target = Support.Folder();
            string first = Write(source, "eins.bin", 200000), second = Write(source, "zwei.txt", 12);
            Write(source, "Fotos/a.jpg", 3000); Write(source, "Fotos/Urlaub/b.jpg", 70000); Directory.CreateDirectory(Path.Combine(source, "Fotos/leer"));
            // A file with the second name already exists in the target with other content; the
            // transfer must keep it and save the incoming file as zwei (2).txt.
            File.WriteAllText(Path.Combine(target, "zwei.txt"), "alt");
            using (Engine receiver = Receiver(target))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                var peer = new Peer { Address = "127.0.0.1", Port = receiver.Port };
                // Prepare takes the paths, a token and a progress callback; the empty delegate
                // ignores progress.
                var offer = TransferFiles.Prepare(new[] { first, second }, CancellationToken.None, delegate { });
                // SendFiles returns the number of files delivered, here 2, and sets offer.Sender
                // to the receiver's id.
                Assert.Equal(2, sender.SendFiles(peer, offer, CancellationToken.None).Result);
                Assert.Equal(receiver.Id, offer.Sender);
                Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Path.Combine(target, "eins.bin")));
                Assert.Equal("alt", File.ReadAllText(Path.Combine(target, "zwei.txt")));
                Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(target, "zwei (2).txt")));
                // Sending the Fotos folder counts its two files, a.jpg and Urlaub/b.jpg; the empty
                // folder leer adds nothing to the count but must still be created.
                Assert.Equal(2, sender.SendFiles(peer, TransferFiles.Prepare(new[] { Path.Combine(source, "Fotos") }, CancellationToken.None, delegate { }), CancellationToken.None).Result);
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, "Fotos/Urlaub/b.jpg")), File.ReadAllBytes(Path.Combine(target, "Fotos/Urlaub/b.jpg")));
                Assert.True(Directory.Exists(Path.Combine(target, "Fotos/leer")));
                // No partial files with the transfer's temporary prefix may remain in the target.
                Assert.Empty(Directory.GetFileSystemEntries(target, ".belbetra-chat-*"));
            }
        }

        [Fact]
        public void DeclinedOfferSavesNothingAndCancelledSendLeavesNoPartialFile()
        {
            Support.NewRoot();
            string source = Support.Folder(), target = Support.Folder();
            // 64 MiB keeps the transfer running well past the one million bytes at which the
            // cancel below fires.
            string big = Write(source, "gross.bin", 64 * 1024 * 1024);
            using (Engine receiver = Receiver(null))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                var peer = new Peer { Address = "127.0.0.1", Port = receiver.Port };
                // With ApproveFiles returning null, the send fails and the base exception's
                // message says the offer was declined.
                var declined = Assert.Throws<AggregateException>(() => sender.SendFiles(peer, TransferFiles.Prepare(new[] { big }, CancellationToken.None, delegate { }), CancellationToken.None).Wait());
                Assert.Contains("abgelehnt", declined.GetBaseException().Message);
                receiver.ApproveFiles = offer => target;
                using (var cancel = new CancellationTokenSource())
                {
                    // The progress handler cancels once more than 1,000,000 bytes are reported, in
                    // the middle of the transfer.
                    sender.TransferProgress += progress => { if (progress.Bytes > 1000000) cancel.Cancel(); };
                    Assert.Throws<AggregateException>(() => sender.SendFiles(peer, TransferFiles.Prepare(new[] { big }, CancellationToken.None, delegate { }), cancel.Token).Wait());
                }
                // Waits for the receiver to stop receiving; the target must then be empty, with no
                // partial file left.
                Support.WaitFor(() => !Receiving(receiver));
                Assert.Empty(Directory.GetFileSystemEntries(target));
            }
        }

        [Fact]
        public void ReceiverAcceptsPicksTheFolderAndSeesTheResult()
        {
            Support.NewRoot();
            // The chosen folder Neu does not exist yet, so saving must create it.
            string source = Support.Folder(), target = Path.Combine(Support.Folder(), "Neu");
            string file = Write(source, "bericht.pdf", 5000);
            // A full Window is the receiver here; its dialogs are answered by title, first
            // accepting the offer and then choosing the folder.
            using (var window = new Window(Support.Options("Bernd"), Support.Second))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                var sent = sender.SendFiles(new Peer { Address = "127.0.0.1", Port = window.Engine.Port }, TransferFiles.Prepare(new[] { file }, CancellationToken.None, delegate { }), CancellationToken.None);
                window.Answer("Dateien empfangen", form => Window.Click(form, "Yes"));
                // The target folder box is found by its accessible name and filled in before
                // Speichern is pressed.
                window.Answer("Dateien speichern", form => { Window.Find<TextBox>(form, box => box.AccessibleName == "Zielordner").Text = target; Window.Click(form, "Speichern"); });
                Assert.Equal(1, sent.Result);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(target, "bericht.pdf")));
                // Waits for the success report without acting on it; its text box must name the
                // target folder.
                Form report = window.Answer("Übertragung erfolgreich", form => { });
                Assert.Contains(target, window.Ui(() => Window.Find<TextBox>(report).Text));
                window.Ui(() => report.Close());
                // The message log records the save location; JSON may escape slashes as \/, so
                // they are unescaped before the search.
                Assert.Contains("Gespeichert in: " + target, File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")).Replace("\\/", "/"));
            }
        }

        [Fact]
        public void InsideRefusesNamesThatLeaveTheRoot()
        {
            string root = Support.Folder();
            // A relative name with backslashes maps to nested folders under the root.
            Assert.Equal(Path.Combine(root, "a", "b.txt"), TransferFiles.Inside(root, "a\\b.txt"));
            // Each of these names is refused: parent steps, a rooted path, a drive path, an empty
            // name and an empty segment.
            foreach (string name in new[] { "..\\x.txt", "a/../../x", "/etc/passwd", "C:\\x", "", "a//b" })
                Assert.Throws<InvalidDataException>(() => TransferFiles.Inside(root, name));
        }

        [Fact]
        public void ValidateAndCheckSpaceRefuseBadOffers()
        {
            // Builds a one-file offer with a 64-character hash, varying only the name.
            Func<string, FileOffer> offer = name => new FileOffer { id = "1", files = new[] { new OfferedFile { name = name, size = 10, sha256 = new string('a', 64) } } };
            TransferFiles.Validate(offer("a.txt"));
            // Without a RootFolder, a name with a folder part is refused.
            Assert.Throws<InvalidDataException>(() => TransferFiles.Validate(offer("sub/a.txt")));
            var badHash = offer("a.txt"); badHash.files[0].sha256 = "xyz";
            Assert.Throws<InvalidDataException>(() => TransferFiles.Validate(badHash));
            // An offer with no files is refused.
            Assert.Throws<InvalidDataException>(() => TransferFiles.Validate(new FileOffer { id = "1", files = new OfferedFile[0] }));
            // A RootFolder that steps out of the target is refused.
            var folder = offer("sub/a.txt"); folder.RootFolder = "..";
            Assert.Throws<InvalidDataException>(() => TransferFiles.Validate(folder));
            // CheckSpace is given the bytes available: exactly RequiredSpace passes and one byte
            // less throws IOException, so the bound is inclusive.
            TransferFiles.CheckSpace(offer("a.txt"), TransferFiles.RequiredSpace(offer("a.txt")));
            Assert.Throws<IOException>(() => TransferFiles.CheckSpace(offer("a.txt"), TransferFiles.RequiredSpace(offer("a.txt")) - 1));
        }

        [Fact]
        public void ChangedSourceIsRefusedByTheChecksum()
        {
            Support.NewRoot();
            string source = Support.Folder(), target = Support.Folder();
            string file = Write(source, "a.bin", 5000);
            using (Engine receiver = Receiver(target))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                FileOffer offer = TransferFiles.Prepare(new[] { file }, CancellationToken.None, delegate { });
                // Flipping one bit of the first byte after Prepare keeps the size but changes the
                // SHA-256, so the transfer fails and the sender reports that delivery was not
                // fully confirmed.
                var bytes = File.ReadAllBytes(file); bytes[0] ^= 1; File.WriteAllBytes(file, bytes);
                var error = Assert.Throws<AggregateException>(() => sender.SendFiles(new Peer { Address = "127.0.0.1", Port = receiver.Port }, offer, CancellationToken.None).Wait());
                Assert.Contains("Dateiversand nicht vollständig bestätigt", error.GetBaseException().Message);
                Support.WaitFor(() => !Receiving(receiver));
                Assert.Empty(Directory.GetFileSystemEntries(target));
            }
        }

        [Fact]
        public void LongOfferSpansSeveralFramesAndLeavesLocalFieldsOff()
        {
            // 3000 entries with long non-ASCII names make the offer too large for one frame;
            // Source is a local field, filled in here to prove it is not sent.
            var offer = new FileOffer { id = Guid.NewGuid().ToString(), RootFolder = "Viele", files = Enumerable.Range(0, 3000).Select(i => new OfferedFile { name = "ordner/datei-" + i + "-ä.txt", size = i, sha256 = new string('b', 64), Source = "/geheim/" + i }).ToArray() };
            var frames = new MemoryStream();
            OfferWire.Write(frames, offer, "Anna");
            frames.Position = 0;
            int count = 0; string text = "";
            // Each frame carries a piece of the offer in its data field; joining the pieces gives
            // the whole transmitted text.
            while (frames.Position < frames.Length) { var frame = Engine.Read(frames); text += frame["data"]; count++; }
            Assert.True(count > 1);
            Assert.DoesNotContain("geheim", text);
            frames.Position = 0;
            // The caller reads the first frame itself and hands it to OfferWire.Read, which reads
            // the rest from the stream.
            var first = Engine.Read(frames);
            FileOffer read = OfferWire.Read(frames, "absender", first);
            Assert.Equal(3000, read.files.Length);
            // Sender comes from the argument given to Read, not from the name passed to Write.
            Assert.Equal("absender", read.Sender);
            Assert.Null(read.files[5].Source);
        }
    }
}
