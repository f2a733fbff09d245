/*
 * Sends recorded voice messages to a peer and plays stored ones back. Stopping a recording writes
 * its WAV bytes to the voice folder, validates the file, adds a history entry and offers the file
 * to the peer through the engine. If the send fails, the entry is marked unconfirmed and can be
 * sent again later through ResendVoice. Playback goes through a semaphore gate one message at a
 * time, and an epoch captured at the start is checked before and after each wait. Both paths also
 * share voiceLife's token and the voiceDisposed flag with the rest of the form.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VelvoRo
{
    public partial class MainWindow : Form
    {
        async Task StopVoiceRecordingForSendAsync()
        {
            if (voiceRecorder == null || voiceSending) return;
            // The recorder is taken out of the field before any await, so a repeated call finds it
            // null and returns at the guard above.
            VoiceRecorder recorder = voiceRecorder; voiceRecorder = null; voiceStarting = false; voiceHold.Cancel();
            voiceSending = true; voiceButton.Enabled = false;
            Peer peer = voiceTarget; Entry entry = null;
            try
            {
                byte[] wav;
                using (recorder) wav = recorder.Finish();
                ResetRecordButton();
                await ChatSignal.PlayOwn(false);
                // Throwing here reaches the catch while entry is still null, so no history entry
                // is created or marked.
                if (!engine.Online) throw new IOException("Du bist offline. Die Aufnahme wurde nicht gesendet.");
                Directory.CreateDirectory(VoiceData.Folder);
                // The file is named by this GUID in its 32-hex-digit form, while the entry gets a
                // separate GUID as its Id.
                string id = Guid.NewGuid().ToString("N");
                string path = Path.Combine(VoiceData.Folder, id + ".wav");
                File.WriteAllBytes(path, wav);
                // Validate returns the duration used in the text, for example 3.46 seconds formats
                // as "3.5".
                double seconds = VoiceData.Validate(path);
                entry = new Entry { Id = Guid.NewGuid().ToString(), Peer = peer.Id, Name = peer.Name, VoiceFile = id, Text = "Sprachnachricht (" + seconds.ToString("0.0") + " Sekunden) – Leertaste im Verlauf zum Abspielen.", Time = DateTime.Now, State = "Wird gesendet" };
                entries.Add(entry); SaveHistory(); Render();
                var offer = TransferFiles.Prepare(new[] { path }, voiceLife.Token, delegate { });
                // The offer takes the entry's Id so the transfer and the history entry share one
                // id.
                offer.id = entry.Id; offer.Voice = true;
                // The linked source lets this send be cancelled through voiceSendCancel on its
                // own, and it also ends when voiceLife is cancelled.
                voiceSendCancel = CancellationTokenSource.CreateLinkedTokenSource(voiceLife.Token);
                await engine.SendFiles(peer, offer, voiceSendCancel.Token);
                entry.State = "Zugestellt"; VoiceStatus("Sprachnachricht an " + peer.Name + " zugestellt.");
            }
            catch (Exception ex)
            {
                // The WAV file stays on disk, which is what allows a resend from the history.
                if (entry != null) entry.State = "Zustellung unbestätigt";
                SetStatus("Sprachnachricht nicht bestätigt: " + ex.GetBaseException().Message);
                if (!voiceDisposed) output.Notice("Sprachnachricht nicht gesendet oder nicht bestätigt. " + ex.GetBaseException().Message + " Die gespeicherte Aufnahme lässt sich im Sprachverlauf erneut senden.");
            }
            finally
            {
                if (voiceSendCancel != null) { voiceSendCancel.Dispose(); voiceSendCancel = null; }
                voiceSending = false;
                if (!voiceDisposed)
                {
                    voiceButton.Enabled = true; ResetRecordButton();
                    // Saving again persists the final delivery state set in the try or the catch.
                    if (entry != null) { SaveHistory(); Render(); }
                    if (Visible && ContainsFocus && dialogDepth == 0) input.Focus();
                }
            }
        }
        async Task QueueVoiceEntryAsync(Entry entry)
        {
            // The counter is raised before the check: with 20 already waiting, the 21st call
            // undoes its increment and returns without playing.
            if (++queuedVoice > 20) { queuedVoice--; SetStatus("Viele Sprachnachrichten warten. Bitte die weiteren Nachrichten im Verlauf abspielen."); return; }
            try { await PlayVoice(entry, false); }
            finally { queuedVoice--; }
        }
        async Task PlayVoice(Entry entry, bool manualPlay)
        {
            // The epoch is captured before waiting at the gate, so a change made meanwhile makes
            // this call return without playing.
            long playEpoch = playbackEpoch;
            bool holdsPlayback = false;
            try
            {
                await voicePlaybackGate.WaitAsync(voiceLife.Token);
                // This is set only after the gate is acquired, so finally releases only a slot
                // this call holds.
                holdsPlayback = true;
                if (playEpoch != playbackEpoch) return;
                while (voiceRecorder != null || voiceStarting) { await Task.Delay(100, voiceLife.Token); if (playEpoch != playbackEpoch) return; }
                string path = VoiceData.EntryPath(entry); VoiceData.Validate(path);
                if (!manualPlay && options.Tone) await ChatSignal.Play(0);
                string label = (entry.Incoming ? "Sprachnachricht von " : "Eigene Sprachnachricht an ") + entry.Name;
                if (options.VoiceAnnounce) await output.VoiceNotice(label, voiceLife.Token); else output.VoiceBraille(label);
                bool waitedForRecording = voiceRecorder != null || voiceStarting;
                while (voiceRecorder != null || voiceStarting) { await Task.Delay(100, voiceLife.Token); if (playEpoch != playbackEpoch) return; }
                // If a recording held things up after the first announcement, the label is
                // announced again before playing.
                if (waitedForRecording && options.VoiceAnnounce) await output.VoiceNotice(label, voiceLife.Token);
                if (playEpoch != playbackEpoch) return;
                // Automatic plays stop here when auto-play is off, but manual plays always
                // continue.
                if (!manualPlay && !options.VoiceAutoPlay) { VoiceStatus("Sprachnachricht von " + entry.Name + " wartet auf manuelles Abspielen."); return; }
                using (SoundPlayer player = new SoundPlayer(path))
                {
                    voicePlayer = player;
                    VoiceStatus("Sprachnachricht " + (entry.Incoming ? "von " : "an ") + entry.Name + " wird abgespielt.");
                    // Loading and synchronous playing run on a pool thread, where the epoch is
                    // read with Interlocked and checked once more just before playback.
                    await Task.Run(delegate { player.Load(); if (!voiceLife.IsCancellationRequested && playEpoch == Interlocked.Read(ref playbackEpoch)) player.PlaySync(); });
                    voicePlayer = null;
                }
                if (playEpoch == playbackEpoch) VoiceStatus("Sprachwiedergabe beendet.");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!voiceDisposed) SetStatus("Wiedergabe nicht möglich: " + ex.Message); }
            finally { voicePlayer = null; if (holdsPlayback) voicePlaybackGate.Release(); }
        }
        async Task ResendVoice(Entry original)
        {
            if (original.Incoming) { output.Notice("Nur eigene Sprachnachrichten können erneut gesendet werden."); return; }
            Peer peer = engine.Peers().FirstOrDefault(p => p.Id == original.Peer);
            if (peer == null || !engine.Online) { output.Notice("Der Empfänger ist nicht erreichbar."); return; }
            try
            {
                string path = VoiceData.EntryPath(original); VoiceData.Validate(path);
                var offer = TransferFiles.Prepare(new[] { path }, voiceLife.Token, delegate { }); offer.Voice = true;
                // The new entry takes the offer's id and reuses the original's file and text, so
                // the original entry stays unchanged.
                Entry entry = new Entry { Id = offer.id, Peer = peer.Id, Name = peer.Name, VoiceFile = original.VoiceFile, Text = original.Text, Time = DateTime.Now, State = "Wird gesendet" };
                entries.Add(entry); SaveHistory();
                // The inner catch marks the state and rethrows to the outer catch, which reports
                // the error, and finally saves either way.
                try { await engine.SendFiles(peer, offer, voiceLife.Token); entry.State = "Zugestellt"; output.Notice("Sprachnachricht erneut zugestellt."); }
                catch { entry.State = "Zustellung unbestätigt"; throw; }
                finally { SaveHistory(); Render(); }
            }
            catch (Exception ex) { output.Notice("Sprachnachricht nicht bestätigt. " + ex.GetBaseException().Message); }
        }
    }
}
