/*
 * Drives the main Window through its UI thread, using Ui to run code there, Answer to wait for a
 * dialog by title and act on it, and Find, Click, Get and Call to reach controls and private
 * members. The tests cover settings validation and saving, the trust prompt for unknown peers, the
 * help and version history views, the three-way close dialog, the visual message preview, and the
 * single-instance handshake over a named pipe. Results are read back from disk through Store, from
 * the registry, or from control state on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace VelvoRo.Tests
{
    public class WindowTests
    {
        [Fact]
        public void SettingsRefuseAnEmptyNameAndSaveTheChangedOptions()
        {
            Support.NewRoot();
            Options options = Support.Options("Anna");
            options.AutoStart = true;
            // The Run value is written beforehand so that unchecking "Mit Windows starten" has an
            // entry to remove, which the assertion at the end checks.
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) run.SetValue("BelbeTra-Chat", "BelbeTra-Chat.exe --background");
            using (var window = new Window(options, Support.First))
            {
                window.Start("Settings");
                // A name of only spaces must be rejected: a message box appears, DismissMessageBox
                // closes it, and the settings dialog must stay open as the only one.
                Form settings = window.Answer("Einstellungen", form => { Window.Find<TextBox>(form, box => box.AccessibleName == "Dein Name").Text = "  "; Window.Click(form, "OK"); });
                window.DismissMessageBox();
                Support.WaitFor(() => window.Ui(() => Application.OpenForms.Cast<Form>().Count(form => form.Text.EndsWith("Einstellungen"))) == 1);
                Assert.True(window.Ui(() => settings.Visible));
                window.Ui(() =>
                {
                    Window.Find<TextBox>(settings, box => box.AccessibleName == "Dein Name").Text = "Carla";
                    // Each checkbox maps to a saved option: this one to ReceiveRing and the next
                    // to VisualPreview.
                    Window.Find<CheckBox>(settings, box => box.Text == "Telefonrufe empfangen").Checked = false;
                    Window.Find<CheckBox>(settings, box => box.Text == "Visuelle Nachrichtenvorschau einblenden").Checked = true;
                    Window.Find<CheckBox>(settings, box => box.Text == "Mit Windows starten").Checked = false;
                    Window.Click(settings, "OK");
                });
                Support.WaitFor(() => !window.Ui(() => settings.Visible));
                // Store.Load reads the options back from disk, so the assertions prove the changes
                // were saved and not only held in memory.
                Options saved = Store.Load();
                Assert.Equal("Carla", saved.Name);
                Assert.False(saved.ReceiveRing);
                Assert.True(saved.VisualPreview);
                using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.Null(run.GetValue("BelbeTra-Chat"));
            }
        }

        [Fact]
        public void PeerNotTrustedAutomaticallyIsAskedAndYesStoresIt()
        {
            Support.NewRoot();
            Options options = Support.Options("Bernd");
            // With AutoTrustLocal off, even a loopback peer triggers the "Teilnehmer bestätigen"
            // prompt before its messages are taken.
            options.AutoTrustLocal = false;
            using (var window = new Window(options, Support.Second))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                var peer = new Peer { Address = "127.0.0.1", Port = window.Engine.Port };
                Task refused = sender.Send(peer, new Entry { Id = Guid.NewGuid().ToString(), Text = "Erst fragen" });
                // Answering "Nein" makes the first send fail, which the Throws assertion expects.
                window.Answer("Teilnehmer bestätigen", form => Window.Click(form, "Nein"));
                Assert.Throws<AggregateException>(() => refused.Wait(20000));
                // The refusal was not remembered, so the second send asks again, and "Ja" both
                // delivers the message and stores the sender under its Id in Trusted.
                Task accepted = sender.Send(peer, new Entry { Id = Guid.NewGuid().ToString(), Text = "Jetzt aber" });
                window.Answer("Teilnehmer bestätigen", form => Window.Click(form, "Ja"));
                Assert.True(accepted.Wait(20000));
                Assert.True(Store.Load().Trusted.ContainsKey(sender.Id));
                Assert.Contains("Jetzt aber", File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")));
                // The refused message must not have reached the history.
                Assert.DoesNotContain("Erst fragen", File.ReadAllText(Path.Combine(Store.Root, "Nachrichten.json")));
            }
        }

        [Fact]
        public void HelpAndHistoryOpenInTheTextViewAndEscapeClosesThem()
        {
            Support.NewRoot();
            using (var window = new Window(Support.Options("Anna"), Support.First))
            {
                window.Start("Help");
                Form help = window.Answer("BelbeTra-Chat – Anleitung und Hilfe – Version 0.6.16", form => { });
                Support.WaitFor(() => window.Ui(() => Window.Find<TextBox>(help)?.Text ?? "").StartsWith("Herzlich willkommen beim BelbeTra-Chat!"));
                // Opening the help is expected to leave HTML-Fehler.txt in the store root.
                Assert.True(File.Exists(Path.Combine(Store.Root, "HTML-Fehler.txt")));
                // The private HandleEscape is called through reflection with Keys.Escape, since
                // the test sends no real key press.
                window.Ui(() => typeof(DocumentWindow).GetMethod("HandleEscape", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(help, new object[] { Keys.Escape }));
                Support.WaitFor(() => !window.Ui(() => help.Visible));
                window.Start("ShowVersionHistory");
                Form history = window.Answer("BelbeTra-Chat – Versionshistorie", form => { });
                Support.WaitFor(() => window.Ui(() => Window.Find<TextBox>(history)?.Text ?? "").Contains("0.6.16"));
                // The history must list the old 0.4.0 entry as well as the current version.
                Assert.Contains("0.4.0", window.Ui(() => Window.Find<TextBox>(history).Text));
                window.Ui(() => history.Close());
            }
        }

        [Fact]
        public void ClosingOffersQuitTrayAndStay()
        {
            Support.NewRoot();
            // No using block, because choosing "Ja" at the end closes the form and may dispose it.
            var window = new Window(Support.Options("Anna"), Support.First);
            // Close is queued with BeginInvoke so that Ui returns before the "Beenden" dialog
            // blocks the UI thread.
            window.Ui(() => window.Form.BeginInvoke(new Action(window.Form.Close)));
            // "Nein" hides the window to the tray: it is no longer visible but not disposed.
            window.Answer("Beenden", form => Window.Click(form, "Nein"));
            Support.WaitFor(() => !window.Ui(() => window.Form.Visible));
            Assert.False(window.Form.IsDisposed);
            window.Ui(() => { window.Form.Show(); window.Form.BeginInvoke(new Action(window.Form.Close)); });
            window.Answer("Beenden", form => Window.Click(form, "Abbrechen"));
            // The pause gives a wrongly hidden window time to disappear before visibility is
            // checked after "Abbrechen".
            Thread.Sleep(500);
            Assert.True(window.Ui(() => window.Form.Visible));
            window.Ui(() => window.Form.BeginInvoke(new Action(window.Form.Close)));
            // "Ja" really quits, so the window goes away and the engine must go offline.
            window.Answer("Beenden", form => Window.Click(form, "Ja"));
            Support.WaitFor(() => window.Form.IsDisposed || !window.Ui(() => window.Form.Visible));
            Assert.False(window.Engine.Online);
        }

        [Fact]
        public void VisualPreviewShowsAnIncomingMessageAndHidesWhenSwitchedOff()
        {
            Support.NewRoot();
            Options options = Support.Options("Bernd");
            options.VisualPreview = true;
            // Thirty seconds is longer than the test runs, so the preview is still shown when it
            // is checked and has not timed out on its own.
            options.VisualPreviewSeconds = 30;
            using (var window = new Window(options, Support.Second))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                sender.Start();
                sender.Send(new Peer { Address = "127.0.0.1", Port = window.Engine.Port }, new Entry { Id = Guid.NewGuid().ToString(), Text = "Kurz gezeigt" }).Wait(20000);
                Form preview = window.Answer("Nachricht von Anna", form => { });
                Assert.Contains("Kurz gezeigt", window.Ui(() => string.Join(" ", preview.Controls.Cast<Control>().Select(c => c.Text))));
                // After HideVisualPreview the form must be hidden and the visualPreview field
                // cleared to null.
                window.Call("HideVisualPreview");
                Assert.False(window.Ui(() => preview.Visible));
                Assert.Null(window.Get<VisualPreview>("visualPreview"));
            }
        }

        [Fact]
        public void SecondStartAsksTheRunningInstanceToShowItself()
        {
            var commands = new List<string>();
            // An InstanceServer listens on the pipe and records every command it receives,
            // standing in for the running instance.
            using (new InstanceServer(Instances.PipeName, command => { lock (commands) commands.Add(command); }))
            using (var mutex = new Mutex(false, "Local\\VelvoRo-Test-" + Guid.NewGuid()))
            {
                // Gives the server time to start listening before the second start connects.
                Thread.Sleep(300);
                Assert.False(Instances.Acquire(mutex, 0));
                bool show;
                // Resolve must report false and, as a side effect, send "show" to the running
                // instance.
                Assert.False(Instances.Resolve(mutex, out show));
                Assert.Contains("show", commands);
            }
            using (var free = new Mutex(false, "Local\\VelvoRo-Test-" + Guid.NewGuid()))
            {
                // The thread ends while it still holds the mutex, leaving it abandoned, and
                // Acquire must still succeed on it.
                var owner = new Thread(() => free.WaitOne());
                owner.Start(); owner.Join();
                Assert.True(Instances.Acquire(free, 0));
            }
        }
    }
}
