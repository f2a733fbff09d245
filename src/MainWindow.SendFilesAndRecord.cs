/*
 * Sends chosen files or a whole folder to a peer, and starts, stops or drops voice recordings from
 * a toggle, a menu and a hold timer. SendFileAsync shows a picker, then loops over attempts. Each
 * attempt prepares the offer on the thread pool, shows a preview, logs a history entry and calls
 * engine.SendFiles. After a failure it can retry with only the files not yet confirmed. fileCancel
 * being non-null marks a running transfer. The voice methods share voiceRecorder, voiceStarting
 * and recordGeneration, and BeginVoice re-checks these after each await so that a newer start or a
 * cancel wins.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace VelvoRo
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// entireFolder picks the folder dialog instead of the multi-select file dialog. The method
        /// returns silently if a transfer is already running or the engine is offline.
        /// </summary>
        private async Task SendFileAsync(bool entireFolder)
        {
            string folder = null;
            string[] paths = null;
            if (fileCancel != null) return;
            if (!engine.Online) return;
            // A manually set peer takes precedence over the first peer in the list that passes
            // IsSelected.
            Peer peer = manual ?? engine.Peers().FirstOrDefault(IsSelected);
            if (peer == null) { SetStatus("Bitte zuerst einen erreichbaren Teilnehmer auswählen."); return; }
            // dialogDepth counts open pickers; the finally block lowers it and calls
            // DrainModalQueue on every exit, including when the user cancels the picker.
            dialogDepth++;
            try
            {
                if (entireFolder)
                {
                    using (var folderDialog = new FolderBrowserDialog
                    {
                        Description = "Ordner zum Senden auswählen",
                        ShowNewFolderButton = false
                    })
                    {
                        // Cancelling the picker returns before any transfer state is created.
                        if (folderDialog.ShowDialog(this) != DialogResult.OK) return;
                        folder = folderDialog.SelectedPath;
                    }
                }
                else
                {
                    using (var fileDialog = new OpenFileDialog
                    {
                        Title = "Eine oder mehrere Dateien zum Senden auswählen",
                        Multiselect = true,
                        CheckFileExists = true,
                        Filter = "Alle Dateien (*.*)|*.*"
                    })
                    {
                        if (fileDialog.ShowDialog(this) != DialogResult.OK) return;
                        paths = fileDialog.FileNames;
                    }
                }
            }
            finally
            {
                dialogDepth--;
                DrainModalQueue();
            }
            // Each pass is one send attempt; the loop ends unless ShowTransferOutcome returns
            // Retry.
            while (true)
            {
                // The token source is set before UpdateFileControls so the controls show a running
                // transfer, and the guard at the top blocks a second send.
                fileCancel = new CancellationTokenSource();
                UpdateFileControls();
                Entry transfer = null;
                FileOffer prepared = null;
                bool confirmed = false;
                bool canceled = false;
                bool retryAllowed = true;
                string problem = "";
                int confirmedFiles = 0;
                try
                {
                    if (!engine.Online) throw new IOException("Du bist offline. Bitte zuerst online gehen und den Versand erneut starten.");
                    // A peer with an Id is swapped for the current list entry with that Id, so a
                    // retry uses its latest data; a peer without an Id is kept as is.
                    if (peer.Id != null) { var exact = engine.Peers().FirstOrDefault(candidate => candidate.Id == peer.Id); if (exact != null) peer = exact; }
                    // Prepare runs on the thread pool so the form stays responsive.
                    prepared = await Task.Run(() => TransferFiles.Prepare(paths ?? new[] { folder }, fileCancel.Token, delegate { }));
                    using (var offer = new Form())
                    {
                        offer.Text = "BelbeTra-Chat – " + (entireFolder ? "Ordner" : "Dateien") + " an " + peer.Name + " senden";
                        offer.Width = 650; offer.Height = 450; offer.StartPosition = FormStartPosition.CenterScreen;
                        var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = FileList(prepared), AccessibleName = "Ausgewählte Dateien" };
                        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45, FlowDirection = FlowDirection.RightToLeft };
                        var send = new Button { Text = "&Senden", Width = 120, DialogResult = DialogResult.OK };
                        var cancel = new Button { Text = "&Abbrechen", Width = 120, DialogResult = DialogResult.Cancel };
                        buttons.Controls.Add(cancel); buttons.Controls.Add(send); offer.Controls.Add(text); offer.Controls.Add(buttons);
                        offer.AcceptButton = send; offer.CancelButton = cancel;
                        // Cancelling the preview returns from the whole method, but the finally
                        // block still clears fileCancel; no history entry exists yet.
                        if (await ShowQueued(offer) != DialogResult.OK) return;
                    }
                    // The entry reuses prepared.id and lists each file name with its formatted
                    // size under a heading for files or for the folder.
                    transfer = new Entry { Id = prepared.id, Peer = peer.Id, Name = peer.Name, Text = (prepared.RootFolder == null ? "Dateien senden:" : "Ordner senden: " + prepared.RootFolder) + "\r\n" + string.Join("\r\n", prepared.files.Select(item => item.name + "  (" + TransferFiles.Size(item.size) + ")")), Incoming = false, Time = DateTime.Now, State = "Wird gesendet" };
                    // The entry is saved before sending, so it stays in the history even if the
                    // send fails.
                    entries.Add(transfer); SaveHistory(); Render();
                    await engine.SendFiles(peer, prepared, fileCancel.Token);
                    // Only reached after SendFiles returns without throwing. SendFiles leaves in
                    // Sender the fingerprint of the certificate the receiver presented, so the entry
                    // is kept under the recipient's id, also when the selected peer had none yet.
                    transfer.Peer = prepared.Sender; transfer.State = "Zugestellt"; confirmed = true;
                    // On success, problem holds the confirmation text that ShowTransferOutcome
                    // displays.
                    problem = prepared.RootFolder == null
                        ? prepared.files.Length + " Datei(en) vom Empfänger gespeichert und bestätigt."
                        : "Der gesamte Ordner einschließlich aller Unterordner wurde gespeichert und bestätigt.";
                }
                catch (Exception error)
                {
                    // A cancellation changes only the title wording; it still counts as
                    // unconfirmed.
                    canceled = error is OperationCanceledException;
                    problem = error.Message;
                    // The exception's Data may carry RetryAllowed and ConfirmedFiles; without them
                    // a retry stays allowed and no files count as confirmed.
                    if (error.Data.Contains("RetryAllowed")) retryAllowed = Convert.ToBoolean(error.Data["RetryAllowed"]);
                    if (error.Data.Contains("ConfirmedFiles")) confirmedFiles = Convert.ToInt32(error.Data["ConfirmedFiles"]);
                    // Only an entry that was already added, after the preview was accepted, is
                    // marked as unconfirmed.
                    if (transfer != null) transfer.State = "Zustellung unbestätigt";
                    SetStatus(error.GetBaseException().Message);
                }
                finally
                {
                    // fileCancel is cleared on every exit so the next call is not blocked by the
                    // busy guard.
                    fileCancel.Dispose();
                    fileCancel = null;
                    UpdateFileControls();
                    if (transfer != null) { SaveHistory(); Render(); }
                }
                // Example: five files are sent and ConfirmedFiles is 2, so paths becomes the
                // sources of files three to five. In folder mode paths stays null, so the whole
                // folder is prepared again.
                if (!confirmed && !entireFolder && prepared != null && confirmedFiles > 0)
                    paths = prepared.files.Skip(confirmedFiles).Select(item => item.Source).ToArray();
                // Retry is offered only when unconfirmed, allowed, still online and something is
                // left; if every file was confirmed, paths is empty and no retry is offered.
                bool offerRetry = !confirmed && retryAllowed && engine.Online && (entireFolder || (paths != null && paths.Length > 0));
                // If preparation failed, the folder label falls back to the last segment of the
                // picked path.
                string label = entireFolder ? "Ordner " + (prepared == null ? Path.GetFileName(folder) : prepared.RootFolder) : "Dateien";
                string title = confirmed ? label + " erfolgreich an " + peer.Name + " gesendet." : label + (canceled ? " – Vorgang abgebrochen." : " konnten nicht vollständig an " + peer.Name + " bestätigt werden.");
                if (!confirmed)
                {
                    // This note is added only after a failure, ahead of the retry choice.
                    problem += "\r\n\r\nBeim erneuten Versuch werden die Quellen erneut geprüft und der Empfänger bestätigt die Annahme wieder.";
                    if (!entireFolder) problem += " Bereits bestätigte einzelne Dateien werden nicht nochmals gesendet. Eine Datei kann bei verlorener Bestätigung bereits vollständig am Ziel liegen.";
                }
                DialogResult retry = await ShowTransferOutcome(false, confirmed, title, problem, offerRetry);
                if (retry != DialogResult.Retry) break;
            }
        }
        /// <summary>
        /// An async void wrapper so the fast key handler can start ToggleVoice.
        /// </summary>
        private async void FastToggleVoice()
        {
            await ToggleVoice();
        }
        /// <summary>
        /// The same wrapper used by the menu item.
        /// </summary>
        private async void ToggleVoiceFromMenu()
        {
            await ToggleVoice();
        }
        /// <summary>
        /// A timer callback. Because it is async void, the catch block here cancels the recording
        /// and reports any error itself.
        /// </summary>
        private async void VoiceHoldTick()
        {
            try
            {
                // Going offline drops any recording or pending hold start.
                if (!engine.Online) { CancelRecording(false); return; }
                if (voiceRecorder != null)
                {
                    // A running recording is dropped if the window is no longer eligible, or if it
                    // was started by holding and voiceHold reports Blocked.
                    if (!VoiceEligible() || (voiceByHold && voiceHold.Blocked)) { CancelRecording(true); return; }
                    // The recording stops and is sent when Poll returns true or after 120000 ms,
                    // the two-minute limit shown in the status text.
                    if (voiceRecorder.Poll() || voiceClock.ElapsedMilliseconds - recordStarted >= 120000L) await StopVoiceRecordingForSendAsync();
                    return;
                }
                // A held recording starts only when no start is pending, voiceHold is Ready after
                // options.VoiceDelay, the window is eligible and hold recording is enabled.
                if (!voiceStarting && voiceRecorder == null && voiceHold.Ready(voiceClock.ElapsedMilliseconds, options.VoiceDelay) && VoiceEligible() && options.VoiceHoldEnabled) await BeginVoice(true);
            }
            catch (Exception error) { CancelRecording(false); SetStatus("Sprachaufnahme nicht möglich: " + error.Message); output.Notice("Sprachaufnahme nicht möglich. " + error.Message); }
        }
        /// <summary>
        /// The toggle stops and sends a running recording, cancels a start still pending, and
        /// otherwise starts a recording that is not held.
        /// </summary>
        private async Task ToggleVoice()
        {
            if (voiceRecorder != null) { await StopVoiceRecordingForSendAsync(); return; }
            if (voiceStarting) { CancelRecording(true); return; }
            await BeginVoice(false);
        }
        private async Task BeginVoice(bool held)
        {
            // Re-entry guard: no new start while one is pending, recording or sending.
            if (voiceStarting || voiceRecorder != null || voiceSending) return;
            if (!VoiceEligible()) { SetStatus("Für die Aufnahme bitte das Chat-Hauptfenster aktivieren und online gehen."); return; }
            Peer target = manual ?? engine.Peers().FirstOrDefault(item => item.Id == selected);
            if (target == null || string.IsNullOrEmpty(target.Id)) { output.Notice("Bitte zuerst einen erreichbaren Teilnehmer auswählen."); return; }
            // voiceTarget is a new Peer holding the chosen peer's fields, so the target stays
            // fixed for this recording.
            voiceTarget = new Peer { Id = target.Id, Name = target.Name, Address = target.Address, Port = target.Port };
            // generation captures this start. The finally block clears voiceStarting only if
            // recordGeneration is unchanged, so a newer start keeps its flag.
            voiceByHold = held; voiceStarting = true; int generation = ++recordGeneration;
            try
            {
                if (voicePlayer != null) { try { voicePlayer.Stop(); } catch { } }
                if (options.VoiceAnnounceTarget) await output.VoiceNotice("Sprachnachricht an " + voiceTarget.Name, voiceLife.Token);
                // Each await is followed by this check. It abandons the start if recordGeneration
                // moved, voiceStarting was cleared, the window became ineligible or a held key was
                // released.
                if (generation != recordGeneration || !voiceStarting || !VoiceEligible() || (held && !voiceHold.Held)) return;
                await ChatSignal.PlayOwn(true);
                if (generation != recordGeneration || !voiceStarting || !VoiceEligible() || (held && !voiceHold.Held)) return;
                output.StopVoiceSpeech();
                // recordStarted is the base for the two-minute limit in VoiceHoldTick.
                voiceRecorder = new VoiceRecorder(); recordStarted = voiceClock.ElapsedMilliseconds;
                voiceButton.Text = "Beenden und senden"; voiceButton.AccessibleName = "Sprachaufnahme beenden und senden (Strg+Umschalt+R)";
                Text = "BelbeTra-Chat – Aufnahme an " + voiceTarget.Name;
                SetStatus("Aufnahme läuft an " + voiceTarget.Name + ". " + (held ? "Strg loslassen: senden. " : "Erneut Aufnahme drücken: senden. ") + "Escape: verwerfen. Höchstens zwei Minuten.");
            }
            catch (Exception error) { SetStatus("Aufnahme nicht möglich: " + error.Message); output.Notice("Aufnahme nicht möglich. " + error.Message); }
            finally { if (generation == recordGeneration) voiceStarting = false; }
        }
    }
}
