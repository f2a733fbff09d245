/*
 * Exercises the chat window and engine end to end over loopback. Each test makes a fresh storage
 * root, then starts a Window and a second Engine with the two test certificates. It drives the
 * window on its UI thread and through its handler names. Announcements are fed straight into
 * Observe, and results are checked by polling with Support.WaitFor: the received list, the saved
 * messages file, spoken text and control texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VelvoRo.Tests
{
    public class ChatTests
    {
        /// <summary>
        /// Builds the JSON announcement that Observe parses, with the engine's id, its real
        /// listening port and the current UTC ticks as its time.
        /// </summary>
        internal static byte[] Announcement(Engine engine, string name) { return Encoding.UTF8.GetBytes(Store.Json(new { protocol = "VelvoRo1", id = engine.Id, name = name, port = engine.Port, time = DateTime.UtcNow.Ticks })); }

        static Engine Listening(string name, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, List<Entry> received)
        {
            var engine = new Engine(Support.Options(name), certificate, false);
            // The handler is subscribed before Start, so no early message is missed; it locks the
            // list because entries may arrive on another thread.
            engine.Message += entry => { lock (received) received.Add(entry); };
            engine.Start();
            return engine;
        }

        [Fact]
        public void MessageSentWithEnterIsDeliveredAndSaved()
        {
            Support.NewRoot();
            var received = new List<Entry>();
            using (Engine other = Listening("Bernd", Support.Second, received))
            using (var window = new Window(Support.Options("Anna"), Support.First))
            {
                window.Engine.Observe(Announcement(other, "Bernd"), IPAddress.Loopback);
                // Waits until the announced participant appears as a Peer item rather than a plain
                // string.
                Support.WaitFor(() => window.Ui(() => window.Get<ListBox>("people").Items.Count == 1 && window.Get<ListBox>("people").Items[0] is Peer));
                window.Ui(() => { window.Get<ListBox>("people").SelectedIndex = 0; window.Get<TextBox>("input").Text = "Hallo Bernd"; });
                // True means the Enter key was handled as a send.
                Assert.Equal(true, window.Call("HandleEditorEnter", Keys.Enter));
                // Waits for both delivery and the saved entry being marked as delivered, so the
                // send has finished on both sides.
                Support.WaitFor(() => received.Count == 1 && File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")).Contains("Zugestellt"));
                Assert.Equal("Hallo Bernd", received[0].Text);
                Assert.Equal("Anna", received[0].Name);
                Assert.Equal("", window.Ui(() => window.Get<TextBox>("input").Text));
                Assert.Contains("gesendet (zugestellt)", window.Ui(() => window.Get<ListBox>("people").Items[0].ToString()));
                // Shift+Enter is left to the text box; an empty input sends nothing.
                Assert.Equal(false, window.Call("HandleEditorEnter", Keys.Enter | Keys.Shift));
                window.Call("HandleEditorEnter", Keys.Enter);
                // The pause gives a wrongly triggered send time to arrive before the count is
                // checked.
                System.Threading.Thread.Sleep(500);
                Assert.Single(received);
            }
        }

        [Fact]
        public void ReceivedMessageIsStoredUnreadAnnouncedAndCountedOnTheTray()
        {
            Support.NewRoot();
            using (var window = new Window(Support.Options("Bernd"), Support.Second))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                var entry = new Entry { Id = Guid.NewGuid().ToString(), Text = "Wie geht es?", Time = DateTime.Now };
                // Wait(20000) bounds the send without checking its result; the waits below confirm
                // arrival.
                sender.Send(new Peer { Address = "127.0.0.1", Port = window.Engine.Port }, entry).Wait(20000);
                Support.WaitFor(() => File.Exists(Path.Combine(Store.Root, "Nachrichten.json")) && File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")).Contains("\"Unread\":true"));
                Support.WaitFor(() => Support.Speech.Contains("Nachricht von Anna: Wie geht es?"));
                // With one unread message, the menu item uses the singular wording.
                Assert.Equal("1 ungelesene Nachricht öffnen", window.Ui(() => window.Get<ToolStripMenuItem>("trayUnread").Text));
                Assert.Contains("1 ungelesen", window.Ui(() => window.Get<NotifyIcon>("tray").Text));
            }
        }

        [Fact]
        public void ParticipantIsListedAndSpokenAndOfflineNoticeRemovesIt()
        {
            Support.NewRoot();
            Options options = Support.Options("Anna");
            // PeerSpeech is switched on so that coming online and going offline are spoken.
            options.PeerSpeech = true;
            using (var window = new Window(options, Support.First))
            using (var other = new Engine(Support.Options("Bernd"), Support.Second, false))
            {
                window.Engine.Observe(Encoding.UTF8.GetBytes(Store.Json(new { protocol = "VelvoRo1", id = other.Id, name = "Bernd", port = 4000, time = DateTime.UtcNow.Ticks })), IPAddress.Loopback);
                // Before any chat, the item shows the loopback address the announcement came from.
                Support.WaitFor(() => window.Ui(() => window.Get<ListBox>("people").Items[0].ToString()) == "Bernd (127.0.0.1) – noch kein Chat");
                Support.WaitFor(() => Support.Speech.Contains("Bernd ist online gekommen."));
                window.Engine.Observe(other.OfflineAnnouncement(), IPAddress.Loopback);
                // After the offline announcement, the first item becomes a plain string, so no
                // Peer is listed any more.
                Support.WaitFor(() => window.Ui(() => window.Get<ListBox>("people").Items[0] is string));
                Support.WaitFor(() => Support.Speech.Contains("Bernd ist offline."));
            }
        }

        [Fact]
        public void AddressConnectionSendsToTheTypedAddress()
        {
            Support.NewRoot();
            var received = new List<Entry>();
            using (Engine other = Listening("Bernd", Support.Second, received))
            using (var window = new Window(Support.Options("Anna"), Support.First))
            {
                window.Start("Manual");
                // Answers the dialog titled "Adresse verbinden" by typing loopback with the other
                // engine's port and clicking the connect button.
                window.Answer("Adresse verbinden", form => { Window.Find<TextBox>(form).Text = "127.0.0.1:" + other.Port; Window.Click(form, "Verbinden"); });
                Support.WaitFor(() => window.Get<Peer>("manual") != null);
                window.Ui(() => window.Get<TextBox>("input").Text = "Per Adresse");
                // Ctrl+Enter also sends, here to the manual peer.
                window.Call("HandleEditorEnter", Keys.Enter | Keys.Control);
                Support.WaitFor(() => received.Count == 1);
                Assert.Equal("Per Adresse", received[0].Text);
                // The manual peer is reached by address and ends up with the other engine's id
                // once they have talked.
                Support.WaitFor(() => window.Get<Peer>("manual").Id == other.Id);
            }
        }

        [Fact]
        public void AddressConnectionRefusesAnythingButIPv4AndPort()
        {
            Support.NewRoot();
            using (var window = new Window(Support.Options("Anna"), Support.First))
            {
                window.Start("Manual");
                // An address without a port is refused: a message box appears, no manual peer is
                // set, and the dialog stays open until it is closed here.
                Form dialog = window.Answer("Adresse verbinden", form => { Window.Find<TextBox>(form).Text = "10.0.0.1"; Window.Click(form, "Verbinden"); });
                window.DismissMessageBox();
                Assert.Null(window.Get<Peer>("manual"));
                window.Ui(() => dialog.Close());
                Support.WaitFor(() => !window.Ui(() => dialog.Visible));
            }
        }

        [Fact]
        public void GoingOfflineClosesTheReceiverAndIsKeptInTheSettings()
        {
            Support.NewRoot();
            using (var window = new Window(Support.Options("Anna"), Support.First))
            {
                window.Call("SwitchOnline");
                Assert.False(window.Engine.Online);
                Assert.Equal("Online gehen (F9)", window.Ui(() => window.Get<Button>("connection").Text));
                // The offline state is saved in the settings, so it is kept for the next start.
                Assert.Equal(true, Store.Load().Offline);
                window.Call("SwitchOnline");
                Assert.True(window.Engine.Online);
                Assert.Equal(false, Store.Load().Offline);
                Assert.Equal("Offline schalten", window.Ui(() => window.Get<ToolStripMenuItem>("trayConnection").Text));
            }
        }

        [Fact]
        public void RingReachesEveryOnlinePeerOnceWithinFiveSeconds()
        {
            Support.NewRoot();
            var received = new List<Entry>();
            using (Engine other = Listening("Bernd", Support.Second, received))
            using (var window = new Window(Support.Options("Anna"), Support.First))
            {
                window.Engine.Observe(Announcement(other, "Bernd"), IPAddress.Loopback);
                // Observe alone is enough to make the participant a ring target; the status then
                // counts reached PCs as "1 von 1 PCs".
                window.Call("RingPeers");
                Support.WaitFor(() => window.Ui(() => window.Get<Label>("status").Text).Contains("1 von 1 PCs"));
                Assert.True(received.Single().Ring);
                window.Call("RingPeers");
                // A second ring inside the five-second window must not reach the peer again; the
                // one-second pause gives such a ring time to arrive.
                System.Threading.Thread.Sleep(1000);
                Assert.Single(received);
            }
        }

        [Fact]
        public void ReceivedRingIsShownAndStaysSilentWhenSwitchedOff()
        {
            // PhoneSignal notes when it last rang; a ring that is switched off leaves that unchanged.
            FieldInfo rang = typeof(PhoneSignal).GetField("last", BindingFlags.Static | BindingFlags.NonPublic);
            // Runs once with ringing off and once with it on, each with a fresh root.
            foreach (bool receiveRing in new[] { false, true })
            {
                Support.NewRoot();
                Options options = Support.Options("Bernd");
                options.ReceiveRing = receiveRing;
                object before = rang.GetValue(null);
                using (var window = new Window(options, Support.Second))
                using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
                {
                    sender.Start();
                    sender.Send(new Peer { Address = "127.0.0.1", Port = window.Engine.Port }, new Entry { Id = Guid.NewGuid().ToString(), Text = "Telefonruf", Ring = true }).Wait(20000);
                    Support.WaitFor(() => window.Ui(() => window.Get<Label>("status").Text) == "Telefonruf von Anna empfangen.");
                    // In neither case is the ring stored as an unread message.
                    Assert.DoesNotContain("\"Unread\":true", File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")));
                    // The left side is true when the recorded value changed, so it must change
                    // exactly when ReceiveRing is on.
                    Assert.Equal(receiveRing, !before.Equals(rang.GetValue(null)));
                }
            }
        }
    }
}
