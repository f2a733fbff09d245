/*
 * Tests the voice path end to end: recording from a WAV file that the BELBETRA_MICROPHONE_WAV
 * variable points the recorder at, push-to-talk driven by key events written to a FIFO, and
 * receiving, saving and refusing voice offers between two engines on loopback. The tests share
 * process-wide environment variables and the Support helpers, so each test sets its variable
 * before building the recorder or window and clears it afterwards where later tests could read it.
 * Received files are checked on disk and in the stored Nachrichten.json history.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VelvoRo.Tests
{
    public class VoiceTests
    {
        [Fact]
        public void MicrophoneRecordingGivesTheSpokenSamplesAsVoiceWave()
        {
            // One second of PCM, filled from a fixed seed of 7 so the expected samples are the
            // same on every run.
            var pcm = new byte[VoiceData.BytesPerSecond];
            new Random(7).NextBytes(pcm);
            string source = Path.Combine(Support.Folder(), "mikrofon.wav");
            File.WriteAllBytes(source, VoiceData.Wave(pcm));
            Environment.SetEnvironmentVariable("BELBETRA_MICROPHONE_WAV", source);
            byte[] wave;
            using (var recorder = new VoiceRecorder())
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Poll is called every 100 ms for about 800 ms, so the take should last between
                // 0.5 and 1.0 seconds, which the InRange check below expects.
                while (watch.ElapsedMilliseconds < 800) { recorder.Poll(); Thread.Sleep(100); }
                wave = recorder.Finish();
            }
            // Cleared here so later tests do not record from this file.
            Environment.SetEnvironmentVariable("BELBETRA_MICROPHONE_WAV", null);
            double seconds = VoiceData.Validate(new MemoryStream(wave));
            Assert.InRange(seconds, 0.5, 1.0);
            // The first 44 bytes of the result are skipped as the header, and the rest must equal
            // the start of the source PCM, so the recorder neither drops nor reorders samples.
            Assert.Equal(pcm.Take(wave.Length - 44), wave.Skip(44));
        }

        [Fact]
        public void HoldingControlRecordsAndReleasingSendsToTheSelectedPeer()
        {
            Support.NewRoot();
            string target = Support.Folder();
            Options options = Support.Options("Anna");
            // With VoiceDelay at 300, recording should begin only after Control has been held
            // longer than 300 ms.
            options.VoiceDelay = 300;
            // The user32 stand-in hands each key written to this FIFO to the hook from its own thread.
            string keys = Path.Combine(Support.Folder(), "keys");
            // Support.Run runs the mkfifo command, which creates a named pipe, so each write below
            // arrives as a separate key event.
            Support.Run("mkfifo", keys);
            Environment.SetEnvironmentVariable("BELBETRA_KEY_FIFO", keys);
            // ApproveFiles returns the target folder for every offer, so the voice file Bernd
            // receives lands in a folder the test can list.
            using (var receiver = new Engine(Support.Options("Bernd"), Support.Second, false) { ApproveFiles = offer => target })
            using (var window = new Window(options, Support.First))
            {
                receiver.Start();
                // Feeding the announcement straight to Observe makes Bernd appear in the people
                // list without waiting for discovery.
                window.Engine.Observe(ChatTests.Announcement(receiver, "Bernd"), IPAddress.Loopback);
                Support.WaitFor(() => window.Ui(() => window.Get<ListBox>("people").Items.Count == 1 && window.Get<ListBox>("people").Items[0] is Peer));
                // A peer has to be selected, because the status text names the selected peer as
                // the recipient.
                window.Ui(() => window.Get<ListBox>("people").SelectedIndex = 0);
                // The keyboard hook hands each key to VoiceKey; the voice timer starts the take once Control was held past VoiceDelay.
                File.WriteAllText(keys, "162 down\n");
                Support.WaitFor(() => window.Ui(() => window.Get<Label>("status").Text).StartsWith("Aufnahme läuft an Bernd. Strg loslassen: senden."));
                // Holding for one second gives a take that, after the delay, should fall within
                // the 0.5 to 3.0 seconds checked below.
                Thread.Sleep(1000);
                File.WriteAllText(keys, "162 up\n");
                Support.WaitFor(() => window.Ui(() => window.Get<Label>("status").Text) == "Sprachnachricht an Bernd zugestellt.");
                // Single also checks that exactly one file arrived.
                Assert.InRange(VoiceData.Validate(new MemoryStream(File.ReadAllBytes(Directory.GetFiles(target).Single()))), 0.5, 3.0);
            }
        }

        [Fact]
        public void ReceivedVoiceMessageIsSavedListedAndAnnounced()
        {
            Support.NewRoot();
            // A GUID file name keeps the sent file distinct from any earlier test file.
            string file = Path.Combine(Support.Folder(), Guid.NewGuid().ToString("N") + ".wav");
            // Two seconds of zero samples, which is the length the history entry is expected to
            // report.
            File.WriteAllBytes(file, VoiceData.Wave(new byte[VoiceData.BytesPerSecond * 2]));
            Options options = Support.Options("Bernd");
            // Auto play is switched off, so receiving only saves, lists and announces the message.
            options.VoiceAutoPlay = false;
            using (var window = new Window(options, Support.Second))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                FileOffer offer = TransferFiles.Prepare(new[] { file }, CancellationToken.None, delegate { });
                offer.Voice = true;
                // A result of 1 means the receiver took the one offered file.
                Assert.Equal(1, sender.SendFiles(new Peer { Address = "127.0.0.1", Port = window.Engine.Port }, offer, CancellationToken.None).Result);
                string saved = Directory.GetFiles(VoiceData.Folder).Single();
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(saved));
                // Both "2,0" and "2.0" are accepted because the decimal separator depends on the
                // current culture.
                Support.WaitFor(() => File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")).Contains("Sprachnachricht (2,0 Sekunden)") || File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")).Contains("Sprachnachricht (2.0 Sekunden)"));
                // Support.Speech collects what was spoken, so this waits for the spoken
                // announcement naming the sender.
                Support.WaitFor(() => Support.Speech.Contains("Sprachnachricht von Anna"));
                // The history entry must refer to the saved file by its name without the
                // extension.
                Assert.Contains(Path.GetFileNameWithoutExtension(saved), File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")));
            }
        }

        [Fact]
        public void VoiceIsRefusedWhenReceivingIsSwitchedOff()
        {
            Support.NewRoot();
            string file = Path.Combine(Support.Folder(), "a.wav");
            File.WriteAllBytes(file, VoiceData.Wave(new byte[VoiceData.BytesPerSecond]));
            Options options = Support.Options("Bernd");
            // With ReceiveVoice false, the receiver must refuse an offer marked as voice.
            options.ReceiveVoice = false;
            using (var window = new Window(options, Support.Second))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                FileOffer offer = TransferFiles.Prepare(new[] { file }, CancellationToken.None, delegate { });
                offer.Voice = true;
                // Wait wraps the refusal in an AggregateException, and GetBaseException gives the
                // inner error whose message names the reason.
                var refused = Assert.Throws<AggregateException>(() => sender.SendFiles(new Peer { Address = "127.0.0.1", Port = window.Engine.Port }, offer, CancellationToken.None).Wait());
                Assert.Contains("Sprachnachrichten ausgeschaltet", refused.GetBaseException().Message);
            }
        }
    }
}
