/*
 * Builds the parts of the main chat window that handle the visual-preview setting, the update
 * check at start-up and the restart into an installed update, the file and folder transfer menus
 * and prompts, the help and version-history viewers, and recording and receiving voice messages.
 * Engine callbacks enter through UiSync or Ui. The approval callbacks assign a local inside UiSync
 * and return it afterwards, so they rely on UiSync having run the lambda before it returns. Shared
 * flags gate what may happen next: sending, fileCancel, voiceRecorder, voiceStarting, dialogDepth
 * and modalActions decide whether an update may restart the process. dialogDepth also decides
 * whether queued prompts or push-to-talk may act. Prompts that must not overlap go into
 * modalActions and run one at a time once no dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VelvoRo
{
public partial class MainWindow : Form
{
    /// <summary>
    /// Adds the controls to the panel and pushes a save action onto the list, so the options change
    /// only when the caller runs the list. NumericUpDown throws when Value lies outside Minimum and
    /// Maximum, so VisualPreview.Seconds must yield a value from 1 to 30.
    /// </summary>
    void AddVisualPreviewSettings(FlowLayoutPanel panel, List<Action> save)
    {
        var enabled = new CheckBox { Text = "Visuelle Nachrichtenvorschau einblenden", Checked = options.VisualPreview, AutoSize = true, AccessibleName = "Visuelle Nachrichtenvorschau einblenden" };
        var duration = new NumericUpDown { Minimum = 1, Maximum = 30, Value = VisualPreview.Seconds(options.VisualPreviewSeconds), Enabled = enabled.Checked, AccessibleName = "Anzeigedauer der visuellen Vorschau in Sekunden" };
        // The seconds box is only editable while the preview is enabled, but its value is saved
        // either way.
        enabled.CheckedChanged += (_, __) => duration.Enabled = enabled.Checked;
        panel.Controls.Add(enabled);
        panel.Controls.Add(new Label { Text = "Anzeigedauer in Sekunden (1 bis 30)", AutoSize = true });
        panel.Controls.Add(duration);
        save.Add(() =>
        {
            options.VisualPreview = enabled.Checked;
            options.VisualPreviewSeconds = (int)duration.Value;
            // Turning the preview off also removes one that is currently on screen.
            if (!enabled.Checked) HideVisualPreview();
        });
    }

    /// <summary>
    /// Returns true only when no message, file transfer, incoming file set or voice recording,
    /// start or send is in progress and no prompt is queued. The update dialog receives this as a
    /// callback, and OpenUpdates checks it again after the dialog closes.
    /// </summary>
    bool CanRestartForUpdate()
    {
        return !sending && fileCancel == null && !engine.ReceivingFiles &&
               voiceRecorder == null && !voiceStarting && !voiceSending &&
               modalActions.Count == 0;
    }

    /// <summary>
    /// async void, so every failure is caught here: cancellation is ignored and any other error
    /// only goes to the crash log.
    /// </summary>
    async void CheckStartupUpdate()
    {
        if (!options.AutoCheckUpdates) return;
        try
        {
            // A build installed later must not silently take over this already
            // running, unreviewed process.
            if (new FileInfo(Application.ExecutablePath).LastWriteTimeUtc > startupExecutableTime)
                return;
            // StopStartupUpdates cancels this token, which ends up in the
            // OperationCanceledException catch.
            var release = await Updates.CheckLatestAsync(startupUpdateCancel.Token);
            // Gives up when there is no release, the release is not newer, the user skipped this
            // version, or the code after the await is not on the UI thread.
            if (release == null || !Updates.IsNewer(release.Version, Updates.CurrentVersion) ||
                options.SkippedUpdates.Contains(release.Version) || InvokeRequired)
                return;
            UiSync(() =>
            {
                // Checked again inside the UI callback, because during the await an update dialog
                // may have opened, the app may be quitting, or the executable may have been
                // replaced.
                if (updatesBusy || quitting || IsDisposed ||
                    new FileInfo(Application.ExecutablePath).LastWriteTimeUtc > startupExecutableTime)
                    return;
                SetStatus("Die BelbeTra-Chat Version " + release.Version + " steht zum Download und zur Installation bereit.");
                // The status line appears first and the offer follows after 6000 ms. OpenUpdates
                // and StopStartupUpdates stop or dispose this timer.
                startupUpdateOffer = new System.Windows.Forms.Timer { Interval = 6000, Enabled = true };
                startupUpdateOffer.Tick += (s, e) => StartupUpdateOffer(release);
                startupUpdateOffer.Start();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Automatic start-up checks must never expose an internal error.
            try { File.AppendAllText(CrashReporting.LogFile, DateTimeOffset.UtcNow.ToString("o") + "\r\nStart-up update check failed: " + exception + "\r\n\r\n"); } catch { }
        }
    }

    void OpenUpdates(ReleaseInfo release = null)
    {
        // updatesBusy blocks a second dialog and is always cleared in the finally block. Opening
        // the dialog also counts as handling the start-up offer and stops its timer.
        if (updatesBusy || quitting) return;
        updatesBusy = true;
        startupUpdateHandled = true;
        if (startupUpdateOffer != null)
            startupUpdateOffer.Stop();
        // Visibility is captured before the modal dialog changes anything, so the relaunched
        // process can restore it.
        var wasVisible = Visible;
        try
        {
            using (var updates = new UpdateForm(release, CanRestartForUpdate, output.Say))
            {
                Dialog(updates);
                if (updates.DialogResult != DialogResult.OK || string.IsNullOrEmpty(updates.InstallJob)) return;
                // Transfers keep running while the dialog is open, so a restart allowed inside the
                // dialog may no longer be allowed here.
                if (!CanRestartForUpdate())
                {
                    MessageBox.Show(this, "Eine Übertragung läuft noch. Bitte prüfe das Update nach ihrem Abschluss erneut.", "BelbeTra-Chat – Update");
                    return;
                }
                // The unsent draft and the chosen recipient go to the installer job, where
                // ResumeAfterUpdate reads them back after the restart.
                SelfUpdate.Start(updates.InstallJob, new UpdateResume { Draft = input.Text, Selected = selected, Manual = manual }, wasVisible);
                Quit();
            }
        }
        catch (Exception exception)
        {
            // Any failure in the dialog or in starting the job leaves this process running.
            MessageBox.Show(this, "Das Update konnte nicht gestartet werden. Die laufende Version bleibt geöffnet.\r\n\r\n" + exception.Message, "BelbeTra-Chat – Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            updatesBusy = false;
        }
    }

    /// <summary>
    /// A null result means nothing was handed over. A null draft becomes an empty text box. Restore
    /// errors only reach the status line, so start-up goes on.
    /// </summary>
    internal void ResumeAfterUpdate()
    {
        try
        {
            var resume = SelfUpdate.Resume();
            if (resume == null) return;
            input.Text = resume.Draft ?? "";
            selected = resume.Selected;
            manual = resume.Manual;
            Render();
        }
        catch (Exception exception)
        {
            SetStatus("Der gespeicherte Entwurf konnte nicht wiederhergestellt werden: " + exception.Message);
        }
    }

    /// <summary>
    /// After this the token source is disposed, and reading its Token afterwards throws
    /// ObjectDisposedException.
    /// </summary>
    void StopStartupUpdates()
    {
        startupUpdateCancel.Cancel();
        startupUpdateCancel.Dispose();
        if (startupUpdateOffer != null) startupUpdateOffer.Dispose();
    }

    /// <summary>
    /// Covers the manual peer if one is set, and otherwise every peer the engine knows. ToArray
    /// takes a snapshot so entries can be removed while looping. History is saved and the view
    /// redrawn once per removed entry. The awaited task is already complete, so the method finishes
    /// synchronously.
    /// </summary>
    async Task ClearRingEntries()
    {
        foreach (var id in manual != null ? new[] { manual.Id } : engine.Peers().Select(p => p.Id).ToArray())
            foreach (var entry in entries.Where(e => e.Peer == id && e.Ring).ToArray())
            {
                entries.Remove(entry);
                SaveHistory();
                Render();
            }
        await Task.FromResult(0);
    }

    /// <summary>
    /// Example: an outgoing entry in state "Zugestellt" at 14:05 on 3 March gives "03.03. 14:05 –
    /// gesendet (zugestellt)". Any outgoing state other than the two named ones reads as
    /// unconfirmed, and null gives an empty string.
    /// </summary>
    public static string LastChatText(Entry entry)
    {
        if (entry == null) return "";
        var direction = entry.Incoming ? "empfangen" :
            entry.State == "Zugestellt" ? "gesendet (zugestellt)" :
            entry.State == "Wird gesendet" ? "wird gesendet" : "gesendet (Zustellung nicht bestätigt)";
        return entry.Time.ToLocalTime().ToString("dd.MM. HH:mm") + " – " + direction;
    }

    /// <summary>
    /// Returns a new Peer rather than changing the listed one. LastChat comes from the last
    /// non-ring entry appended for that peer.
    /// </summary>
    Peer DisplayPeer(Peer p)
    {
        return new Peer
        {
            Id = p.Id,
            Name = p.Name,
            Address = p.Address,
            Port = p.Port,
            Seen = p.Seen,
            LastChat = LastChatText(entries.LastOrDefault(e => e.Peer == p.Id && !e.Ring))
        };
    }

    /// <summary>
    /// The refreshing flag stops re-entry while list items are replaced. Only items whose LastChat
    /// text changed are replaced. BeginUpdate runs once at the first change, and EndUpdate is
    /// paired with it in the finally block.
    /// </summary>
    void RefreshLastChats()
    {
        if (refreshing) return;
        var changed = false;
        var activeControl = ActiveControl;
        // Focus is put back only if it was in this window and somewhere other than the people
        // list.
        var restoreFocus = Visible && ContainsFocus && activeControl != null &&
            !ReferenceEquals(activeControl, people);
        refreshing = true;
        try
        {
            for (var index = 0; index < people.Items.Count; index++)
            {
                var peer = people.Items[index] as Peer;
                if (peer == null) continue;
                var display = DisplayPeer(peer);
                if (peer.LastChat == display.LastChat) continue;
                if (!changed)
                    people.BeginUpdate();
                changed = true;
                people.Items[index] = display;
            }
        }
        finally
        {
            if (changed)
                people.EndUpdate();
            refreshing = false;
        }
        // Refreshing the visible list item clears WinForms keyboard focus.
        if (changed && restoreFocus && activeControl.CanFocus)
            activeControl.Focus();
    }

    void SetupFiles(ToolStripMenuItem file)
    {
        // The menu items are created before UpdateFileControls runs, which skips any that are
        // still null.
        fileSendItem = new ToolStripMenuItem("Datei/en &senden…") { ShortcutKeys = Keys.S | Keys.Shift | Keys.Control };
        fileSendItem.Click += async (s, e) => await SendFileAsync(false);
        fileCancelItem = new ToolStripMenuItem("Dateiversand abbre&chen") { Enabled = false };
        fileCancelItem.Click += (s, e) => CancelFileSend();
        folderSendItem = new ToolStripMenuItem("&Ordner senden…") { ShortcutKeys = Keys.O | Keys.Shift | Keys.Control };
        folderSendItem.Click += async (s, e) => await SendFileAsync(true);
        file.DropDownItems.Add(fileSendItem);
        file.DropDownItems.Add(folderSendItem);
        file.DropDownItems.Add(fileCancelItem);

        // Returns the folder to save into, or null to decline. Voice offers skip the prompt and go
        // to ApproveVoice. While offline the callback returns null without prompting.
        engine.ApproveFiles = offer =>
        {
            if (offer.Voice) return ApproveVoice(offer);
            string target = null;
            UiSync(() =>
            {
            if (!engine.Online) return;
            // While another dialog is open, it throws instead of stacking a second modal prompt;
            // the message asks for a retry after that dialog closes.
            if (dialogDepth > 0)
                throw new IOException("Der Empfänger bedient noch ein Dialogfeld. Bitte nach dessen Schließen erneut versuchen.");
            offer.UserPrompted = true;
            // Raising dialogDepth holds back queued prompts and push-to-talk. The finally block
            // lowers it and starts any prompts that waited.
            dialogDepth++;
            try
            {
                Restore();
                output.Say((offer.RootFolder == null ? "Dateianfrage von " : "Ordneranfrage von ") + offer.Name + ".");
                // The default button is No, so an accidental Enter declines the offer.
                if (MessageBox.Show(this, (offer.RootFolder == null ? "Dateien" : "Ordner " + offer.RootFolder) + " von " + offer.Name +
                    " empfangen?\r\n\r\n" + FileList(offer), "BelbeTra-Chat – Dateien empfangen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                target = ChooseReceiveFolder(offer);
            }
            finally
            {
                dialogDepth--;
                DrainModalQueue();
            }
            });
            return target;
        };
        engine.TransferProgress += progress => Ui(() => SetStatus(progress.Text));
        engine.FilesReceived += receipt => UiSync(() =>
        {
            // Voice receipts are handled separately. Other receipts are logged with file names
            // only plus the target folder.
            if (receipt.Offer.Voice) { ReceiveVoice(receipt); return; }
            entries.Add(new Entry
            {
                Id = receipt.Offer.id,
                Peer = receipt.Offer.Sender,
                Name = receipt.Offer.Name,
                Text = (receipt.Offer.RootFolder == null ? "Dateien empfangen:" : "Ordner empfangen: " + receipt.Offer.RootFolder) + "\r\n" +
                    string.Join("\r\n", receipt.Paths.Select(Path.GetFileName)) + "\r\nGespeichert in: " + receipt.Folder,
                Incoming = true,
                Time = DateTime.Now,
                State = "Empfangen"
            });
            // The files are already safely in the selected folder. A failed history
            // append must not hide that result behind an input error.
            try { SaveHistory(); }
            catch (Exception exception) { SetStatus("Dateien gespeichert; Verlauf konnte nicht gespeichert werden: " + exception.Message); }
            Render();
        });
        // Both run last so the menu state matches the engine's state at setup.
        SetupResultDialogs();
        UpdateFileControls();
    }

    void UpdateFileControls()
    {
        // Sending needs the engine online, no file send already running, and a manual or selected
        // recipient.
        if (fileSendItem != null)
            fileSendItem.Enabled = engine.Online && fileCancel == null && (manual != null || selected != null);
        // Mirrors the file item, which it reads directly, so fileSendItem must exist whenever
        // folderSendItem does; SetupFiles creates both.
        if (folderSendItem != null) folderSendItem.Enabled = fileSendItem.Enabled;
        if (fileCancelItem != null) fileCancelItem.Enabled = fileCancel != null;
    }

    void CancelFileSend()
    {
        if (fileCancel != null) fileCancel.Cancel();
    }

    /// <summary>
    /// Lists at most 200 files. With 250 files, 200 lines appear, then "Weitere 50 Dateien.", then
    /// the totals. The folder and subfolder lines appear only for folder offers.
    /// </summary>
    static string FileList(FileOffer offer)
    {
        return (offer.RootFolder == null ? "" : "Ordner: " + offer.RootFolder + "\r\nUnterordner: " + offer.directories.Length + "\r\n") +
            string.Join("\r\n", offer.files.Take(200).Select(f => f.name + " – " + TransferFiles.Size(f.size))) +
            (offer.files.Length > 200 ? "\r\nWeitere " + (offer.files.Length - 200) + " Dateien." : "") +
            "\r\n\r\nDateien: " + offer.files.Length + "\r\nGesamtgröße: " + TransferFiles.Size(offer.Total) +
            "\r\nSpeicherbedarf mit Reserve: " + TransferFiles.Size(TransferFiles.RequiredSpace(offer));
    }

    /// <summary>
    /// Returns the full path of the chosen folder, or null when the user cancels. The default
    /// folder lies under Updates.DownloadFolder().
    /// </summary>
    string ChooseReceiveFolder(FileOffer offer)
    {
        using (var form = new Form
        {
            Text = offer.RootFolder == null ? "BelbeTra-Chat – Dateien speichern" : "BelbeTra-Chat – Ordner speichern",
            Width = 650,
            Height = 430,
            StartPosition = FormStartPosition.CenterScreen
        })
        {
            var files = new TextBox
            {
                Left = 15,
                Top = 15,
                Width = 600,
                Height = 230,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = FileList(offer),
                AccessibleName = "Angebotene Dateien"
            };
            var prompt = new Label
            {
                Left = 15,
                Top = 252,
                Width = 600,
                Text = offer.RootFolder == null ? "&Zielordner (neue Ordner werden angelegt)" : "&Zielordner, in dem " + offer.RootFolder + " angelegt wird"
            };
            var folder = new TextBox
            {
                Left = 15,
                Top = 280,
                Width = 480,
                Text = Path.Combine(Updates.DownloadFolder(), "BelbeTra-Chat"),
                AccessibleName = "Zielordner"
            };
            var browse = new Button { Left = 500, Top = 278, Width = 115, Text = "&Durchsuchen…" };
            browse.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog
                {
                    Description = "Zielordner wählen oder neuen Ordner erstellen",
                    SelectedPath = folder.Text,
                    ShowNewFolderButton = true
                })
                    if (dialog.ShowDialog(form) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            };
            var save = new Button { Left = 365, Top = 330, Width = 120, Text = "&Speichern" };
            // Its DialogResult closes the form without a handler.
            var cancel = new Button { Left = 495, Top = 330, Width = 120, Text = "&Abbrechen", DialogResult = DialogResult.Cancel };
            string result = null;
            // Relative paths are rejected before GetFullPath would resolve them against the
            // current directory. Free space is checked before the directory is created. Any
            // failure keeps the dialog open for another try.
            save.Click += (s, e) =>
            {
                try
                {
                    if (!Path.IsPathRooted(folder.Text)) throw new IOException("Bitte einen vollständigen Ordnerpfad eingeben.");
                    result = Path.GetFullPath(folder.Text);
                    TransferFiles.CheckSpace(offer, TransferFiles.FreeSpace(result));
                    Directory.CreateDirectory(result);
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(form, "Der Ordner konnte nicht angelegt werden: " + exception.Message, "BelbeTra-Chat");
                }
            };
            form.Controls.AddRange(new Control[] { files, prompt, folder, browse, save, cancel });
            form.CancelButton = cancel;
            form.AcceptButton = save;
            Dialog(form);
            // result may hold a path from a failed attempt, but it is returned only when a later
            // attempt set DialogResult to OK, and that attempt overwrites it.
            return form.DialogResult == DialogResult.OK ? result : null;
        }
    }

    /// <summary>
    /// Reads the embedded "changelog" resource on every access and returns a fixed notice when it
    /// is missing.
    /// </summary>
    public static string VersionHistoryText
    {
        get
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("changelog"))
            {
                if (stream == null) return "Die Versionshistorie ist in dieser Programmdatei nicht enthalten.";
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }

    void ShowVersionHistory()
    {
        OpenDocumentation(true);
    }

    /// <summary>
    /// The flag selects the title, the text source and the mode passed to DocumentWindow. Errors go
    /// to a message box instead of escaping.
    /// </summary>
    void OpenDocumentation(bool history)
    {
        try
        {
            Dialog(new DocumentWindow(history ? "BelbeTra-Chat – Versionshistorie" : "BelbeTra-Chat – Anleitung und Hilfe – Version " + AppInfo.Version, history ? VersionHistoryText : HelpText, history));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die HTML-Anzeige konnte nicht geöffnet werden: " + ex.Message, "BelbeTra-Chat – Hilfe");
        }
    }

    /// <summary>
    /// Same pattern as VersionHistoryText, with HelpFallback when the "help" resource is missing.
    /// </summary>
    public static string HelpText
    {
        get
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("help"))
            {
                if (stream == null) return HelpFallback;
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }
    /// <summary>
    /// Runs one queued action per posted callback. modalScheduled keeps at most one callback
    /// pending, and the callback checks dialogDepth again because a dialog may have opened in
    /// between. Example: two prompts wait while a file dialog is open. Closing it calls this
    /// method, the first prompt runs, and the recursive call posts the second.
    /// </summary>
    void DrainModalQueue()
    {
        if (dialogDepth != 0 || modalScheduled || modalActions.Count == 0 || IsDisposed || quitting) return;
        modalScheduled = true;
        // The closed dialog must finish unwinding before owner, focus and topmost changes.
        BeginInvoke(new Action(() =>
        {
            modalScheduled = false;
            if (dialogDepth != 0 || IsDisposed || quitting) return;
            modalActions.Dequeue()();
            DrainModalQueue();
        }));
    }

    /// <summary>
    /// The returned task completes with the dialog's result when its turn comes. An exception while
    /// showing the dialog is stored in the task instead of being thrown.
    /// </summary>
    Task<DialogResult> ShowQueued(Form form)
    {
        var completion = new TaskCompletionSource<DialogResult>();
        // A dialog opened from any thread waits until earlier prompts have closed.
        modalActions.Enqueue(() =>
        {
            try { Restore(); Dialog(form); completion.SetResult(form.DialogResult); }
            catch (Exception exception) { completion.SetException(exception); }
        });
        DrainModalQueue();
        return completion.Task;
    }

    void SetupResultDialogs()
    {
        // Receive results are shown through Ui, like transfer progress.
        engine.FileResult += result => Ui(() => ShowReceiveResult(result));
    }

    /// <summary>
    /// The deadline is stored alongside the text, eight seconds after now.
    /// </summary>
    void VoiceStatus(string text)
    {
        // Keep the warning long enough for a manual NVDA review.
        voiceStatusUntil = DateTime.UtcNow.AddSeconds(8);
        SetStatus(text);
    }

    /// <summary>
    /// All conditions must hold: voice not disposed, engine online, window visible and holding
    /// focus, no dialog open, and this form active.
    /// </summary>
    bool VoiceEligible()
    {
        // Dialogs own the keyboard; global hooks cannot otherwise tell whether a
        // highlighted History or Alt+M key belongs to this window or to them.
        return !voiceDisposed && engine.Online && Visible && ContainsFocus &&
               dialogDepth == 0 && ReferenceEquals(Form.ActiveForm, this);
    }

    void SetupVoice(ToolStripMenuItem file, TableLayoutPanel root)
    {
        // The menu item and the voice button both call ToggleVoice, so they share one start/stop
        // path.
        var start = new ToolStripMenuItem("Sprachaufnahme starten / beenden und senden")
        {
            ShortcutKeys = Keys.R | Keys.Shift | Keys.Control
        };
        start.Click += async (s, e) => await ToggleVoice();
        file.DropDownItems.Add(start);
        var play = new ToolStripMenuItem("Sprachnachrichten &öffnen…")
        {
            ShortcutKeys = Keys.P | Keys.Shift | Keys.Control
        };
        play.Click += (s, e) => VoiceMessages();
        file.DropDownItems.Add(play);
        var stopPlayback = new ToolStripMenuItem("Sprachwiedergabe stoppen")
        {
            ShortcutKeys = Keys.X | Keys.Shift | Keys.Control
        };
        stopPlayback.Click += (s, e) => StopVoicePlayback();
        file.DropDownItems.Add(stopPlayback);

        // Keep keyboard focus after the message text, then offer it within one tab.
        root.Controls.Remove(sendButton);
        // With RightToLeft, the send button, added first, sits rightmost and the voice button sits
        // to its left. The panel occupies column 1, row 4 of the root layout.
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0)
        };
        // NVDA prefixes horizontal button bounds with spaces more consistently when
        // this conventional action-button height is proper screen geometry, not merely
        // an accessibility ancestor overriding the fixed message-row height.
        sendButton.Dock = DockStyle.None;
        sendButton.Height = 32;
        voiceButton.Text = "Aufnahme starten";
        voiceButton.AccessibleName = "Sprachaufnahme starten (Strg+Umschalt+R)";
        voiceButton.AutoSize = true;
        voiceButton.Height = 32;
        voiceButton.Click += async (s, e) => await ToggleVoice();
        actions.Controls.Add(sendButton);
        actions.Controls.Add(voiceButton);
        root.Controls.Add(actions, 1, 4);

        history.KeyDown += (s, e) =>
        {
            // Only a plain Space is taken over. It is always suppressed in the history box, even
            // when no voice message is at the caret.
            if (e.KeyCode != Keys.Space || e.Modifiers != Keys.None) return;
            e.Handled = e.SuppressKeyPress = true;
            var entry = VoiceAtCaret();
            if (entry != null) PlayVoice(entry, true);
            else SetStatus("An dieser Stelle steht keine Sprachnachricht.");
        };

        // Poll the recording and the held Ctrl key.
        voiceTimer.Tick += (s, e) => VoiceHoldTick();
        voiceTimer.Start();

        // Losing the foreground cannot rely on a window KeyUp delivered after focus has moved.
        Deactivate += (s, e) =>
        {
            // Any recording in progress or starting is discarded and announced.
            voiceHold.Cancel();
            if (voiceRecorder != null || voiceStarting) CancelRecording(true);
        };
        FormClosed += (s, e) => DisposeVoice();
    }

    void VoiceKey(int vk, bool down, bool injected)
    {
        // Injected keys and calls after disposal are ignored. possible tells the hold detector
        // whether a hold may start a recording at all.
        if (voiceDisposed || injected) return;
        var possible = VoiceEligible() && options.VoiceHoldEnabled;
        voiceHold.Key(vk, down, voiceClock.ElapsedMilliseconds, possible, injected);
        // Escape discards the take while recording or starting.
        if (vk == (int)Keys.Escape && down && (voiceRecorder != null || voiceStarting)) { CancelRecording(true); return; }
        // The rest applies only to recordings started by holding the key.
        if (!voiceByHold || (voiceRecorder == null && !voiceStarting)) return;
        if (voiceHold.Blocked) CancelRecording(true);
        else if (!voiceHold.Held)
        {
            // Key-up finishes; releasing before the delayed start completes discards the recording.
            if (voiceStarting) CancelRecording(false); else _ = StopVoiceRecordingForSendAsync();
        }
    }

    void ResetRecordButton()
    {
        voiceButton.Text = "Aufnahme starten";
        voiceButton.AccessibleName = "Sprachaufnahme starten (Strg+Umschalt+R)";
        // Text here is the window title, reset along with the button.
        Text = "BelbeTra-Chat";
    }

    /// <summary>
    /// recordGeneration is incremented and the hold detector cancelled even when nothing was
    /// recording. The status message appears only if a recording or start was actually running, and
    /// the spoken notice only when announce is true. Releasing the key during the delayed start
    /// passes false.
    /// </summary>
    void CancelRecording(bool announce)
    {
        var wasRecording = voiceRecorder != null || voiceStarting;
        recordGeneration++;
        voiceStarting = false;
        voiceHold.Cancel();
        if (voiceRecorder != null)
        {
            voiceRecorder.Dispose();
            voiceRecorder = null;
        }
        ResetRecordButton();
        if (wasRecording)
        {
            SetStatus("Sprachaufnahme verworfen; nichts gesendet.");
            if (announce) output.Notice("Sprachaufnahme verworfen.");
        }
    }

    /// <summary>
    /// No user prompt: the offer is refused by exception when offline or when voice reception is
    /// off, checked by VoiceData.ValidateOffer, and saved into VoiceData.Folder.
    /// </summary>
    string ApproveVoice(FileOffer offer)
    {
        string target = null;
        UiSync(() =>
        {
            if (!engine.Online || !options.ReceiveVoice) throw new IOException("Der Empfänger hat den Empfang von Sprachnachrichten ausgeschaltet.");
            VoiceData.ValidateOffer(offer);
            target = VoiceData.Folder;
        });
        return target;
    }

    void ReceiveVoice(FileReceipt receipt)
    {
        // Single throws unless the receipt holds exactly one path. The saved file's name must be a
        // GUID, stored in 32-digit "N" form. Example: a duration of 12.34 seconds appears as
        // "12.3" in the entry text.
        var saved = receipt.Paths.Single();
        var duration = VoiceData.Validate(saved);
        Guid storedName;
        if (!Guid.TryParse(Path.GetFileNameWithoutExtension(saved), out storedName))
            throw new InvalidDataException("Ungültiger Speichername der Sprachnachricht.");

        var entry = new Entry
        {
            Id = receipt.Offer.id,
            Peer = receipt.Offer.Sender,
            Name = receipt.Offer.Name,
            VoiceFile = storedName.ToString("N"),
            Incoming = true,
            Unread = !ViewingConversation(receipt.Offer.Sender),
            Time = DateTime.Now,
            State = "Empfangen",
            Text = "Sprachnachricht (" + duration.ToString("0.0") + " Sekunden) – Leertaste im Verlauf zum Abspielen."
        };
        entries.Add(entry);
        // Unlike file receipts, a failed history save removes the entry again and rethrows, so the
        // list and the saved history stay the same.
        try { SaveHistory(); }
        catch
        {
            entries.Remove(entry);
            throw;
        }
        Render();
        // The entry is unread and a notice goes out only when the sender's conversation is not on
        // screen.
        if (!ViewingConversation(entry.Peer)) NotifyUnread(entry);
        SetStatus("Sprachnachricht von " + entry.Name + " empfangen.");
        _ = QueueVoiceEntryAsync(entry);
    }

}
}
