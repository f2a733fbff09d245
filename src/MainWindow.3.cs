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
    void AddVisualPreviewSettings(FlowLayoutPanel panel, List<Action> save)
    {
        var enabled = new CheckBox { Text = "Visuelle Nachrichtenvorschau einblenden", Checked = options.VisualPreview, AutoSize = true, AccessibleName = "Visuelle Nachrichtenvorschau einblenden" };
        var duration = new NumericUpDown { Minimum = 1, Maximum = 30, Value = VisualPreview.Seconds(options.VisualPreviewSeconds), Enabled = enabled.Checked, AccessibleName = "Anzeigedauer der visuellen Vorschau in Sekunden" };
        enabled.CheckedChanged += (_, __) => duration.Enabled = enabled.Checked;
        panel.Controls.Add(enabled);
        panel.Controls.Add(new Label { Text = "Anzeigedauer in Sekunden (1 bis 30)", AutoSize = true });
        panel.Controls.Add(duration);
        save.Add(() =>
        {
            options.VisualPreview = enabled.Checked;
            options.VisualPreviewSeconds = (int)duration.Value;
            // Turning the preview off also hides one already on screen instead of waiting for its
            // timer to end.
            if (!enabled.Checked) HideVisualPreview();
        });
    }

    bool CanRestartForUpdate()
    {
        // An update restarts the process, so every transfer, recording, pending voice send and
        // queued dialog must be finished first, or that work would be lost.
        return !sending && fileCancel == null && !engine.ReceivingFiles &&
               voiceRecorder == null && !voiceStarting && !voiceSending &&
               modalActions.Count == 0;
    }

    async void CheckStartupUpdate()
    {
        try
        {
            // A build installed later must not silently take over this already
            // running, unreviewed process.
            if (new FileInfo(Application.ExecutablePath).LastWriteTimeUtc > startupExecutableTime)
                return;
            var release = await Updates.CheckLatestAsync(startupUpdateCancel.Token);
            // The InvokeRequired check returns when the await resumed off the UI thread, so the
            // offer is never shown from a worker thread.
            if (release == null || !Updates.IsNewer(release.Version, Updates.CurrentVersion) ||
                options.SkippedUpdates.Contains(release.Version) || InvokeRequired)
                return;
            UiSync(() =>
            {
                // Conditions are checked again on the UI thread because a manual update, shutdown
                // or newly written executable may have appeared while the check was running.
                if (updatesBusy || quitting || IsDisposed ||
                    new FileInfo(Application.ExecutablePath).LastWriteTimeUtc > startupExecutableTime)
                    return;
                SetStatus("Die BelbeTra-Chat Version " + release.Version + " steht zum Download und zur Installation bereit.");
                // The offer opens the update dialog after six seconds, leaving the status
                // announcement time to be read first.
                startupUpdateOffer = new System.Windows.Forms.Timer { Interval = 6000, Enabled = true };
                startupUpdateOffer.Tick += (s, e) =>
                {
                    startupUpdateHandled = true;
                    startupUpdateOffer.Stop();
                    OpenUpdates(release);
                };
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
        if (updatesBusy || quitting) return;
        updatesBusy = true;
        // Marks the start-up offer as taken so it cannot open a second update dialog.
        startupUpdateHandled = true;
        if (startupUpdateOffer != null)
            startupUpdateOffer.Stop();
        var wasVisible = Visible;
        try
        {
            using (var updates = new UpdateForm(release, CanRestartForUpdate, output.Say))
            {
                Dialog(updates);
                if (updates.DialogResult != DialogResult.OK || string.IsNullOrEmpty(updates.InstallJob)) return;
                // Checked again after the dialog because a transfer may have begun while it was
                // open; restarting then would cut that transfer off.
                if (!CanRestartForUpdate())
                {
                    MessageBox.Show(this, "Eine Übertragung läuft noch. Bitte prüfe das Update nach ihrem Abschluss erneut.", "BelbeTra-Chat – Update");
                    return;
                }
                // The draft, selection and manual recipient are handed over so ResumeAfterUpdate
                // can restore them in the new process.
                SelfUpdate.Start(updates.InstallJob, new UpdateResume { Draft = input.Text, Selected = selected, Manual = manual }, wasVisible);
                Quit();
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Das Update konnte nicht gestartet werden. Die laufende Version bleibt geöffnet.\r\n\r\n" + exception.Message, "BelbeTra-Chat – Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Reset in every case, including the early returns, so later update checks are not
            // blocked for good.
            updatesBusy = false;
        }
    }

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

    void StopStartupUpdates()
    {
        // Cancelling makes a pending check end in OperationCanceledException, which
        // CheckStartupUpdate ignores.
        startupUpdateCancel.Cancel();
        startupUpdateCancel.Dispose();
        if (startupUpdateOffer != null) startupUpdateOffer.Dispose();
    }

    async Task RingAll()
    {
        // With a manual recipient only that peer is affected; otherwise all listed peers are,
        // taken as a snapshot because the loop changes entries.
        foreach (var id in manual != null ? new[] { manual.Id } : peers.Select(p => p.Id).ToArray())
            foreach (var entry in entries.Where(e => e.Peer == id && e.Ring).ToArray())
            {
                // History is saved and redrawn after each removal, so if a save fails partway, the
                // entries removed earlier are already stored.
                entries.Remove(entry);
                SaveHistory();
                Render();
            }
        await Task.FromResult(0);
    }

    public static string LastChatText(Entry entry)
    {
        if (entry == null) return "";
        // Example: an outgoing entry in state "Zugestellt" at 14:05 on 3 March reads "03.03. 14:05
        // – gesendet (zugestellt)"; any unknown outgoing state counts as unconfirmed.
        var direction = entry.Incoming ? "empfangen" :
            entry.State == "Zugestellt" ? "gesendet (zugestellt)" :
            entry.State == "Wird gesendet" ? "wird gesendet" : "gesendet (Zustellung nicht bestätigt)";
        return entry.Time.ToLocalTime().ToString("dd.MM. HH:mm") + " – " + direction;
    }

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

    void RefreshLastChats()
    {
        // Replacing an item can raise list events that call back in here; the flag stops that
        // recursion.
        if (refreshing) return;
        var changed = false;
        var activeControl = ActiveControl;
        // Focus inside the people list itself is not restored, because the list keeps its own
        // selection.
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
                // Items are replaced only when the text changed, which keeps the list quiet for
                // screen readers and avoids needless focus loss.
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
        fileSendItem = new ToolStripMenuItem("Datei/en &senden…") { ShortcutKeys = Keys.S | Keys.Shift | Keys.Control };
        fileSendItem.Click += async (s, e) => await ChooseAndSendFiles();
        fileCancelItem = new ToolStripMenuItem("Dateiversand abbre&chen") { Enabled = false };
        fileCancelItem.Click += (s, e) => CancelFileSend();
        folderSendItem = new ToolStripMenuItem("&Ordner senden…") { ShortcutKeys = Keys.O | Keys.Shift | Keys.Control };
        folderSendItem.Click += async (s, e) => await ChooseAndSendFiles(true);
        file.DropDownItems.Add(fileSendItem);
        file.DropDownItems.Add(folderSendItem);
        file.DropDownItems.Add(fileCancelItem);

        // The engine calls this from a transfer thread and waits for the answer; a null result
        // means the offer was declined, and any exception thrown inside UiSync becomes the refusal
        // reason sent back.
        engine.ApproveFiles = offer =>
        {
            if (offer.Voice) return ApproveVoice(offer);
            string target = null;
            UiSync(() =>
            {
            if (!engine.Online) return;
            // Only one prompt may own the keyboard at a time, so a second offer is refused with a
            // message instead of stacking another modal dialog.
            if (dialogDepth > 0)
                throw new IOException("Der Empfänger bedient noch ein Dialogfeld. Bitte nach dessen Schließen erneut versuchen.");
            // Marks that a person was asked, as opposed to an offer that ended because the
            // receiver was offline.
            offer.UserPrompted = true;
            dialogDepth++;
            try
            {
                Restore();
                output.Say((offer.RootFolder == null ? "Dateianfrage von " : "Ordneranfrage von ") + offer.Name + ".");
                if (MessageBox.Show(this, (offer.RootFolder == null ? "Dateien" : "Ordner " + offer.RootFolder) + " von " + offer.Name +
                    " empfangen?\r\n\r\n" + FileList(offer), "BelbeTra-Chat – Dateien empfangen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                target = ChooseReceiveFolder(offer);
            }
            finally
            {
                // The depth is lowered before draining so that queued prompts waiting on
                // dialogDepth == 0 can run.
                dialogDepth--;
                DrainModalQueue();
            }
            });
            return target;
        };
        engine.TransferProgress += progress => Ui(() => SetStatus(progress.Text));
        engine.FilesReceived += receipt => UiSync(() =>
        {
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
        SetupResultDialogs();
        UpdateFileControls();
    }

    void UpdateFileControls()
    {
        if (fileSendItem != null)
            fileSendItem.Enabled = engine.Online && fileCancel == null && (manual != null || selected != null);
        if (folderSendItem != null) folderSendItem.Enabled = fileSendItem.Enabled;
        if (fileCancelItem != null) fileCancelItem.Enabled = fileCancel != null;
    }

    void CancelFileSend()
    {
        if (fileCancel != null) fileCancel.Cancel();
    }

    static string FileList(FileOffer offer)
    {
        return (offer.RootFolder == null ? "" : "Ordner: " + offer.RootFolder + "\r\nUnterordner: " + offer.directories.Length + "\r\n") +
            string.Join("\r\n", offer.files.Take(200).Select(f => f.name + " – " + TransferFiles.Size(f.size))) +
            (offer.files.Length > 200 ? "\r\nWeitere " + (offer.files.Length - 200) + " Dateien." : "") +
            "\r\n\r\nDateien: " + offer.files.Length + "\r\nGesamtgröße: " + TransferFiles.Size(offer.Total) +
            "\r\nSpeicherbedarf mit Reserve: " + TransferFiles.Size(TransferFiles.RequiredSpace(offer));
    }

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
            var cancel = new Button { Left = 495, Top = 330, Width = 120, Text = "&Abbrechen", DialogResult = DialogResult.Cancel };
            string result = null;
            save.Click += (s, e) =>
            {
                try
                {
                    // Relative paths are rejected so the files never land relative to the working
                    // directory.
                    if (!Path.IsPathRooted(folder.Text)) throw new IOException("Bitte einen vollständigen Ordnerpfad eingeben.");
                    result = Path.GetFullPath(folder.Text);
                    // Free space is checked before the folder is created, so a refused offer
                    // leaves no empty folder behind.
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
            // Result holds a path only when Save completed; closing or cancelling returns null,
            // which declines the offer.
            return form.DialogResult == DialogResult.OK ? result : null;
        }
    }

    public static string VersionHistoryText
    {
        get
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("changelog"))
            {
                // A build without the embedded resource shows a notice instead of failing.
                if (stream == null) return "Die Versionshistorie ist in dieser Programmdatei nicht enthalten.";
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }

    void ShowVersionHistory()
    {
        OpenDocumentation(true);
    }

    void OpenDocumentation(bool history)
    {
        try
        {
            Dialog(new DocumentWindow(history ? "BelbeTra-Chat – Versionshistorie" : "BelbeTra-Chat – Anleitung und Hilfe – Version 0.6.16", history ? VersionHistoryText : HelpText, history));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die HTML-Anzeige konnte nicht geöffnet werden: " + ex.Message, "BelbeTra-Chat – Hilfe");
        }
    }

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
    void DrainModalQueue()
    {
        // Only one drain is scheduled at a time, and nothing runs while a dialog is open or the
        // window is closing; queued actions then stay queued.
        if (dialogDepth != 0 || modalScheduled || modalActions.Count == 0 || IsDisposed || quitting) return;
        modalScheduled = true;
        // The closed dialog must finish unwinding before owner, focus and topmost changes.
        BeginInvoke(new Action(() =>
        {
            modalScheduled = false;
            if (dialogDepth != 0 || IsDisposed || quitting) return;
            // One action per posted message; the recursive call schedules the next only after this
            // one has returned, which for a dialog means after it closed.
            modalActions.Dequeue()();
            DrainModalQueue();
        }));
    }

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

    async Task<DialogResult> ShowTransferOutcome(bool incoming, bool success, string description, string details, bool canRetry)
    {
        // A report must not open over a dialog that is still up; this polls every 25 ms off the UI
        // thread until dialogDepth drops to zero, so it never blocks the message loop.
        if (dialogDepth > 0)
            await Task.Run(async () => { while (dialogDepth > 0) await Task.Delay(25); });

        DialogResult result = DialogResult.OK;
        // The report is shown via BeginInvoke so it runs as its own message, and the gate lets
        // this method await its closing without blocking the UI thread.
        using (var gate = new ManualResetEventSlim(false))
        {
            BeginInvoke(new Action(() =>
            {
                try
                {
                    Restore();
                    using (var report = new TransferReportForm(incoming, success, description, details, canRetry))
                        result = report.ShowDialog(this);
                }
                catch (Exception exception)
                {
                    // When the report cannot be shown, success still counts as OK and failure as
                    // Cancel, so a retry is never started from a dialog the user did not see.
                    result = success ? DialogResult.OK : DialogResult.Cancel;
                    MessageBox.Show(this, "Der Ergebnisdialog konnte nicht angezeigt werden: " + exception.Message,
                        "BelbeTra-Chat – Dateien", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally { gate.Set(); }
            }));
            await Task.Run(() => gate.Wait());
        }
        return result;
    }

    void SetupResultDialogs()
    {
        engine.FileResult += result => Ui(async () =>
        {
            var receiving = result.Incoming;
            if (result.Success)
            {
                SetStatus(result.Summary);
                await ShowTransferOutcome(receiving, true, result.Summary, "Das Programm fährt erst fort, wenn OK gedrückt wird.", false);
                return;
            }

            string destination;
            try { destination = TransferFiles.Target(result.Offer); }
            catch (Exception exception) { destination = "konnte nicht bestimmt werden: " + exception.Message; }
            // A received payload remains at this recipient. Offering the button would
            // request it again and waste the sender's bandwidth.
            var retry = !receiving && result.Cancelled && result.Offer != null && manual == null;
            var failure = receiving ? "Der Dateiempfang wurde abgebrochen. Empfangene Ordner und Dateien wurden entfernt."
                : "Der Dateiversand wurde abgebrochen. Bereits empfangene Ordner und Dateien wurden auf den Folgeempfängern entfernt; die übrigen Empfänger wurden daher nicht beendet."
                + (retry ? " Alle bereits Versorgten werden bei einem neuen Versuch automatisch übersprungen." : "");
            SetStatus(failure);
            var dialogResult = await ShowTransferOutcome(receiving, false, failure,
                (result.ErrorCode == 0 || (!receiving && result.Cancelled && result.Offer != null) ? "" : "Fehlercode: " + result.ErrorCode + "\r\n\r\n") +
                "Ziel auf diesem Gerät: " + destination + "\r\n\r\nDetails:\r\n" + result.Detail, retry);
            if (dialogResult != DialogResult.Yes || !retry) return;
            // The failed offer's manual recipient is restored and the selection cleared, so the
            // retry goes to the same recipient.
            manual = result.Offer.Manual;
            selected = null;
            Render();
            await ChooseAndSendFiles(result.Offer.Scope == FileTransferScope.EntireFolder);
        });
    }

    async Task ChooseAndSendFiles(bool entireFolder = false)
    {
        var target = manual ?? selected;
        if (target == null)
        {
            // Opening the chooser never announces to this recipient; the notice
            // and the payload are committed together only after a real selection.
            using (var dialog = new OpenFileDialog
            {
                Title = "Dateien für den Versand auswählen",
                Filter = "Alle Dateien (*.*)|*.*",
                Multiselect = true,
                CheckFileExists = true
            })
            {
                // Without a recipient the chooser opens first; nothing is announced unless at
                // least one file was picked.
                if (Dialog(dialog) != DialogResult.OK || dialog.FileNames.Length == 0) return;
                // The recipient is taken from the typed text; if it does not resolve, the chosen
                // files are dropped.
                manual = target = Resolve(input.Text.Trim());
                if (target == null) return;
                Render();
                engine.SendFiles(target, dialog.FileNames,
                    entireFolder ? FileTransferScope.EntireFolder : FileTransferScope.Selection);
            }
            return;
        }
        // Keep the sender's workflow alive when the first notice is not confirmed.
        await engine.AnnounceFileClear(target, described: true);
        // The announcement is awaited, and the connection may have been lost in the meantime.
        if (!engine.Online) return;
        if (fileCancel != null)
        {
            using (var busy = new Form
            {
                Text = "BelbeTra-Chat – Dateiversand",
                Width = 430,
                Height = 210,
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96, 96)
            })
            {
                var message = new Label { Left = 15, Top = 15, Width = 380, Height = 105, Text = "Bitte noch einen Moment warten; gerade steht ein Dateiversand bereit." };
                var cancel = new Button { Left = 185, Top = 132, Width = 120, Text = "Dateiv&ersand" };
                var publish = new Button { Left = 45, Top = 132, Width = 120, Text = "&Versenden" };
                var close = new Button { Left = 320, Top = 132, Width = 85, Text = "S&chließen", DialogResult = DialogResult.Cancel };
                // Setting DialogResult to None stops Close from counting as Cancel.
                cancel.Click += (s, e) => { CancelFileSend(); busy.DialogResult = DialogResult.None; busy.Close(); };
                publish.Click += (s, e) => { publish.Enabled = false; engine.StartAnnouncedFileSend(); busy.Close(); };
                busy.Controls.AddRange(new Control[] { message, publish, cancel, close });
                busy.CancelButton = close;
                Dialog(busy);
                return;
            }
        }
        engine.SendFiles(target, (entireFolder ? "Ordner senden – " : "Dateien senden – ") + target.Name,
            entireFolder ? FileTransferScope.EntireFolder : FileTransferScope.Selection);
    }

    void VoiceStatus(string text)
    {
        // Keep the warning long enough for a manual NVDA review.
        voiceStatusUntil = DateTime.UtcNow.AddSeconds(8);
        SetStatus(text);
    }

    bool VoiceEligible()
    {
        // Dialogs own the keyboard; global hooks cannot otherwise tell whether a
        // highlighted History or Alt+M key belongs to this window or to them.
        return !voiceDisposed && engine.Online && Visible && ContainsFocus &&
               dialogDepth == 0 && ReferenceEquals(Form.ActiveForm, this);
    }

    void SetupVoice(ToolStripMenuItem file, TableLayoutPanel root)
    {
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
            if (e.KeyCode != Keys.Space || e.Modifiers != Keys.None) return;
            e.Handled = e.SuppressKeyPress = true;
            var entry = VoiceAtCaret();
            if (entry != null) PlayVoice(entry, true);
            else SetStatus("An dieser Stelle steht keine Sprachnachricht.");
        };

        // Poll recording length, the receiver countdown and optional Caps Lock hold.
        voiceTimer.Tick += async (s, e) =>
        {
            if (voiceStarting) return;
            if (voiceRecorder != null)
            {
                VoiceStatus("Aufnahme: " + ((int)voiceRecorder.Seconds).ToString());
                if (voiceRecorder.PreviewAvailable) voiceRecorder.PreviewLevels();
                // A shortcut may be delivered before KeyUp. Keep recording only while
                // the response window still belongs to that initial press.
                if (voiceByHold && voiceHold.IsDown("shortcut") && !voiceHold.ActionPending)
                    voiceHold.Begin(4.2, voiceClock.ElapsedMilliseconds);
                if (voiceRecorder.Seconds >= VoiceData.MaximumSeconds) await FinishVoice();
                return;
            }
            if (voiceReceiving != null)
            {
                var itemId = voiceReceiving.Item1;
                // Remaining seconds are rounded up and floored at 0; example: 10 s announced, 3.4
                // s elapsed, reads 7.
                VoiceStatus("Gegenstelle zeichnet auf: " + Math.Max(0, (int)Math.Ceiling(voiceReceiving.Item3 - DateTime.UtcNow.Subtract(voiceReceiving.Item2).TotalSeconds)));
                foreach (var line in history.Lines)
                    if ((line.Entry.Id == itemId || line.Entry.RequestId == itemId) && line.Entry.Incoming && !line.Entry.Ring &&
                        line.Entry.VoiceDuration > 0 && line.Entry.VoiceFile == null)
                    {
                        line.Material = null;
                        line.Text = VoiceMaterial(line.Entry).ToString();
                        break;
                    }
                // The countdown is dropped two seconds after its end even if no recording arrived,
                // so the status does not stay stuck.
                if (DateTime.UtcNow > voiceReceiving.Item3.AddSeconds(2)) voiceReceiving = null;
                return;
            }
            if (voiceByHold && voiceHold.IsDown("capslock") && voiceHold.Held &&
                options.VoiceHoldEnabled && VoiceEligible()) await BeginVoice(true);
        };
        voiceTimer.Start();

        // Losing the foreground cannot rely on a window KeyUp delivered after focus has moved.
        Deactivate += (s, e) =>
        {
            voiceHold.Cancel();
            if (voiceRecorder != null || voiceStarting) CancelRecording(true);
        };
        FormClosed += (s, e) => DisposeVoice();
    }

    void VoiceKey(int vk, bool down, bool injected)
    {
        if (voiceDisposed || injected) return;
        var possible = VoiceEligible() && options.VoiceHoldEnabled;
        voiceHold.Key(vk, down, voiceClock.ElapsedMilliseconds, possible, injected);
        // Virtual key 27 is Escape; while recording or starting it discards the take.
        if (vk == 27 && down && (voiceRecorder != null || voiceStarting)) { CancelRecording(true); return; }
        if (!voiceByHold || (voiceRecorder == null && !voiceStarting)) return;
        if (voiceHold.Blocked) CancelRecording(true);
        else if (!voiceHold.Held)
        {
            // Key-up finishes; releasing before the delayed start completes discards the recording.
            if (voiceStarting) CancelRecording(false); else _ = FinishVoice();
        }
    }

    async Task ToggleVoice()
    {
        if (voiceRecorder == null && !voiceStarting) await BeginVoice(false);
        else await FinishVoice();
    }

    async Task BeginVoice(bool held)
    {
        // A keyboard press must never block the dedicated Windows input thread.
        voiceByHold = held;
        if (held) voiceHold.Arm("capslock", voiceClock.ElapsedMilliseconds);
        await StartVoice();
    }

    void ResetRecordButton()
    {
        voiceButton.Text = "Aufnahme starten";
        voiceButton.AccessibleName = "Sprachaufnahme starten (Strg+Umschalt+R)";
        Text = "BelbeTra-Chat";
    }

    void CancelRecording(bool announce)
    {
        var wasRecording = voiceRecorder != null || voiceStarting;
        // Raising the generation lets a start still in progress see that it was cancelled and drop
        // its recorder.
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

    async Task FinishVoice()
    {
        if (voiceRecorder == null) return;
        var recorder = voiceRecorder;
        var wait = recorder.Stop();
        // Cleared before waiting so timer ticks and key events cannot stop the same recorder
        // twice.
        voiceRecorder = null;
        await Task.Run(wait.Wait);
        try
        {
            SaveIdentity();
            var data = recorder.Encode();
            // Rounded to whole seconds; example: 4.5 gives 5, 4.49 gives 4.
            var duration = (int)Math.Floor(data.Duration + 0.5);
            // A menu shortcut may be actuated after release but before this cleanup.
            // Record that delay even if its transfer finishes faster than one tick.
            if (!voiceByHold && voiceClock.ElapsedMilliseconds - recordStarted > 650)
                SetStatus("Aufnahme beendet und gesendet (" + duration.ToString() + " Sekunden).");
            await SendRecordedVoice(data);
        }
        catch (Exception exception)
        {
            SetStatus("Sprachnachricht konnte nicht erstellt werden: " + exception.Message);
        }
        finally
        {
            recorder.Dispose();
            ResetRecordButton();
        }
    }

    string ApproveVoice(FileOffer offer)
    {
        string target = null;
        UiSync(() =>
        {
            // Throwing refuses the offer, and the message goes back to the sender as the reason.
            if (!engine.Online || !options.ReceiveVoice) throw new IOException("Der Empfänger hat den Empfang von Sprachnachrichten ausgeschaltet.");
            VoiceData.ValidateOffer(offer);
            target = VoiceData.Folder;
        });
        return target;
    }

    void ReceiveVoice(FileReceipt receipt)
    {
        // Single throws unless exactly one file arrived, which a voice message must be.
        var saved = receipt.Paths.Single();
        var duration = VoiceData.Validate(saved);
        Guid storedName;
        // Only a GUID file name is accepted, so the stored name cannot point outside the voice
        // folder.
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
        try { SaveHistory(); }
        catch
        {
            // Removed again when saving fails, so memory never shows a message that history does
            // not hold.
            entries.Remove(entry);
            throw;
        }
        Render();
        if (!ViewingConversation(entry.Peer)) NotifyUnread(entry);
        SetStatus("Sprachnachricht von " + entry.Name + " empfangen.");
        _ = IncomingVoice(entry);
    }

    async Task IncomingVoice(Entry entry)
    {
        VoiceStatus(entry.Name + " hat eine neue Sprachnachricht eingefügt.");
        if (options.VoiceNotifications || options.VoiceAutomatic)
            output.Announce(entry.Name + " hat eine neue Sprachnachricht eingefügt.", VoiceNotificationPlaybackAvailable);
        // The short pause lets the spoken notice start before any audio plays over it.
        await Task.Delay(450);
        try
        {
            // Do not hide a focus-stealing screen reader announcement under audio.
            if (options.VoiceAutomatic && this.Visible && this.ContainsFocus && dialogDepth == 0)
                PlayVoice(entry, false);
        }
        catch (Exception exception)
        {
            // The recording is already saved; do not turn local playback failure into a receive error.
            SetStatus("Sprachnachricht gespeichert, aber nicht wiedergegeben: " + exception.Message);
        }
    }
}
}
