/*
 * Shows a dialog that checks for a newer release, downloads it in the background, waits until a
 * restart is allowed, then prepares an install job and closes with DialogResult.OK. Check and
 * Install both wrap their work in Begin and End, which set the busy flag and own a fresh
 * CancellationTokenSource. While busy, the later button and closing the form only cancel that
 * token, and closeAfter delays the close until End runs. The check and the download run on worker
 * threads through Task.Run, with progress passed back through Progress<int>. Callers read
 * InstallJob after the dialog closes; the catch blocks reset it to null when installing is
 * cancelled or fails.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelvoRo
{
    public class UpdateForm : Form
    {
        private readonly TextBox details = new TextBox();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button check = new Button();
        private readonly Button install = new Button();
        private readonly Button later = new Button();
        private ReleaseInfo release;
        private CancellationTokenSource cancellation;
        /// <summary>
        /// busy is true from Begin to End; closeAfter records a close request made while busy, so
        /// that End can close the form once the running task has unwound.
        /// </summary>
        private bool busy, closeAfter;
        private readonly Func<CancellationToken, ReleaseInfo> checker;
        /// <summary>
        /// Gets the release, a token and a progress callback, and returns a string that Install
        /// passes to prepare as its first argument.
        /// </summary>
        private readonly Func<ReleaseInfo, CancellationToken, Action<int>, string> loader;
        /// <summary>
        /// Polled before and after the restart announcement; while it returns false, Install waits
        /// in 500 ms steps.
        /// </summary>
        private readonly Func<bool> canRestart;
        private readonly Action<string> announce;
        private readonly Func<string, ReleaseInfo, string> prepare;

        public string InstallJob { get; private set; }

        /// <summary>
        /// Default wiring checks with Updates.Check and downloads into a new stage from
        /// SelfUpdate.NewStage; prepare is passed as null, so the other constructor falls back to
        /// SelfUpdate.Prepare.
        /// </summary>
        public UpdateForm(ReleaseInfo initial = null, Func<bool> canRestart = null, Action<string> announce = null)
            : this(initial,
                  Updates.Check,
                  (r, t, p) => { var stage = SelfUpdate.NewStage(); return Updates.DownloadTo(r, stage, t, p); },
                  canRestart, announce, null)
        { }
        public UpdateForm(ReleaseInfo initial, Func<CancellationToken, ReleaseInfo> checker,
            Func<ReleaseInfo, CancellationToken, Action<int>, string> loader, Func<bool> canRestart,
            Action<string> announce, Func<string, ReleaseInfo, string> prepare = null)
        {
            release = initial;
            this.checker = checker;
            this.loader = loader;
            // Without a callback, restarting is always allowed and announce does nothing.
            this.canRestart = canRestart ?? (() => true);
            this.announce = announce ?? (s => { });
            this.prepare = prepare ?? SelfUpdate.Prepare;
            Text = "BelbeTra-Chat – Update installieren?";
            Size = new Size(800, 620); MinimumSize = new Size(700, 500);
            Font = new Font("Segoe UI", 12f); StartPosition = FormStartPosition.CenterParent;
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), ColumnCount = 1, RowCount = 5 };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 65f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            panel.Controls.Add(new Label { Text = "Installierte Version: " + AppInfo.Version, Dock = DockStyle.Fill }, 0, 0);
            details.Multiline = true; details.ReadOnly = true; details.ScrollBars = ScrollBars.Vertical; details.Dock = DockStyle.Fill; details.AccessibleName = "Update und Neuerungen";
            panel.Controls.Add(details, 0, 1);
            progress.Dock = DockStyle.Fill; progress.AccessibleName = "Downloadfortschritt"; panel.Controls.Add(progress, 0, 2);
            status.Dock = DockStyle.Fill; status.AccessibleName = "Updatestatus"; panel.Controls.Add(status, 0, 3);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            check.Text = "&Erneut prüfen"; install.Text = "&Ja, Update installieren"; later.Text = "&Nein, später";
            foreach (var c in new[] { install, later, check }) { c.AutoSize = true; buttons.Controls.Add(c); }
            panel.Controls.Add(buttons, 0, 4);
            Controls.Add(panel);
            // Install stays disabled until Present finds a newer release; both Enter and Escape
            // trigger later.
            install.Enabled = false; CancelButton = later; AcceptButton = later;
            check.Click += async (s, e) => await Check();
            install.Click += async (s, e) => await Install();
            // While busy, Begin has relabelled this button as cancel, and cancellation is non-null
            // because Begin creates it before setting busy.
            later.Click += (s, e) => { if (busy) { cancellation.Cancel(); status.Text = "Vorgang wird abgebrochen …"; } else Close(); };
            // When the dialog is given an initial release, no check is run on show.
            Shown += async (s, e) => { if (release == null) await Check(); else Present(); };
            // A close while work runs is vetoed and turned into a cancellation; End then calls
            // Close again, which passes because busy is already false.
            FormClosing += (s, e) => { if (busy) { closeAfter = true; cancellation.Cancel(); e.Cancel = true; } };
        }

        private void Present()
        {
            // A null release, for example one returned by the checker, shows the no-newer-version
            // text and keeps Install disabled.
            var newer = release != null && release.NewerThan(AppInfo.Version);
            install.Enabled = newer;
            details.Text = newer
                ? "Update auf Version " + release.version + " installieren?\r\n\r\n" + release.notes +
                  "\r\n\r\nNach Ja wird das Update im Hintergrund geladen und geprüft. Anschließend startet BelbeTra-Chat automatisch neu. Dein Entwurf bleibt erhalten. Laufende Übertragungen werden vorher abgeschlossen."
                : "Es ist keine neuere Version verfügbar.\r\nInstallierte Version: " + AppInfo.Version;
            status.Text = newer ? "Ja installiert das Update. Nein lässt die bisherige Version weiterlaufen." : "Updateprüfung abgeschlossen.";
            details.Focus();
        }

        private void Begin(string text)
        {
            // A new source is needed for every run because End disposes the previous one.
            busy = true; cancellation = new CancellationTokenSource();
            check.Enabled = install.Enabled = false; later.Text = "&Abbrechen";
            status.Text = text; progress.Value = 0;
        }

        private void End()
        {
            busy = false; cancellation.Dispose(); cancellation = null;
            check.Enabled = true; later.Text = "&Nein, später";
            if (closeAfter) Close();
        }

        private void ReportProgress(int p)
        {
            // Progress<int> posts reports asynchronously, so a report can arrive after the form
            // has been disposed.
            if (IsDisposed) return;
            progress.Value = p;
            // A report of 42 shows "Download: 42 Prozent…", and 100 means the download and the
            // file check have finished.
            status.Text = p < 100 ? "Download: " + p + " Prozent. Abbrechen ist möglich." : "Download und Dateiprüfung abgeschlossen.";
        }

        private async Task Check()
        {
            // Ignores clicks while work is running.
            if (busy) return;
            Begin("Updatequelle wird geprüft …");
            // Clearing release first means a failed check leaves it null, which makes the guard in
            // Install reject installing.
            details.Text = "Bitte warten …"; release = null;
            try { release = await Task.Run(() => checker(cancellation.Token)); Present(); }
            catch (OperationCanceledException) { details.Text = "Die Updateprüfung wurde abgebrochen."; }
            catch (Exception ex) { details.Text = "Updateprüfung nicht möglich.\r\n\r\n" + Updates.Error(ex); status.Text = "Die bisherige Version bleibt unverändert."; }
            finally { End(); if (!IsDisposed && !closeAfter) details.Focus(); }
        }

        /// <summary>
        /// Downloads through loader, waits for canRestart, prepares InstallJob, announces the
        /// restart, waits again, and only then closes with OK.
        /// </summary>
        private async Task Install()
        {
            if (busy || release == null) return;
            Begin("Update wird im Hintergrund heruntergeladen …");
            var close = false;
            // Created on the UI thread, so ReportProgress runs there even though loader reports
            // from a worker thread.
            IProgress<int> reporter = new Progress<int>(ReportProgress);
            try
            {
                var envelope = await Task.Run(() => loader(release, cancellation.Token, p => reporter.Report(p)));
                // The loader may finish without checking the token, so a cancel made during the
                // download still aborts here.
                cancellation.Token.ThrowIfCancellationRequested();
                // Laufende Übermittlung nicht zerreißen.
                while (!canRestart())
                {
                    // Task.Delay with the token throws OperationCanceledException on cancel, which
                    // ends the wait through the catch below.
                    status.Text = "Warte auf das Ende laufender Übertragungen. Abbrechen ist möglich.";
                    await Task.Delay(500, cancellation.Token);
                }
                // Set before the announcement; both catch blocks clear it, so a cancel during the
                // later waits leaves no prepared job.
                InstallJob = prepare(envelope, release);
                var message = "Das Update ist geprüft. BelbeTra-Chat wird jetzt neu gestartet, um Version " + release.version + " zu öffnen.";
                details.Text = message; status.Text = message; details.Focus();
                announce(message);
                // Cancelling during this pause still resets InstallJob through the catch.
                await Task.Delay(2000, cancellation.Token);
                // Checked again because new transfers may have started during the pause.
                while (!canRestart())
                {
                    status.Text = "Warte auf das Ende laufender Übertragungen. Abbrechen ist möglich.";
                    await Task.Delay(500, cancellation.Token);
                }
                close = true;
            }
            catch (OperationCanceledException)
            { InstallJob = null; details.Text = "Update abgebrochen. Die bisherige Version bleibt unverändert."; install.Enabled = true; }
            catch (Exception ex)
            { InstallJob = null; details.Text = "Update nicht abgeschlossen.\r\n\r\n" + Updates.Error(ex); status.Text = "Die bisherige Version bleibt unverändert."; install.Enabled = true; }
            finally { End(); }
            // When closeAfter is set, End has already closed the form without an OK result.
            if (close && !closeAfter && !IsDisposed)
            {
                // OK tells the caller that InstallJob holds a prepared job.
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
