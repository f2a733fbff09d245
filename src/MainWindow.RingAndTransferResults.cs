/*
 * Sends a ring entry to recently seen peers and reports how many sends completed, and shows the
 * outcome of file transfers in a modal report window. RingPeers throttles and guards against
 * overlapping rings, then fans out to TryRingPeer for each peer. Receive results reach
 * ShowTransferOutcome only when the offer was prompted to the user. ShowTransferOutcome hands its
 * window to ShowQueued.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelvoRo
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// Counts as success whenever Send returns without throwing, so any exception becomes false
        /// instead of faulting the caller's WhenAll.
        /// </summary>
        private async Task<bool> TryRingPeer(Peer p)
        {
            try
            {
                Entry e = new Entry();
                e.Id = Guid.NewGuid().ToString();
                e.Ring = true;
                e.Text = "Telefonruf";
                e.Name = options.Name;

                await engine.Send(p, e);

                return true;
            }
            catch
            {
                return false;
            }
        }
        private async Task RingPeers()
        {
            // lastRing is stamped when a ring starts, so a call at 3 seconds after a ring is
            // ignored, while one at 6 seconds proceeds if the earlier ring has finished.
            if (ringing || (DateTime.UtcNow - lastRing).TotalSeconds < 5) return;
            if (!engine.Online)
            {
                SetStatus("Du bist offline. Telefonruf nicht gesendet.");
                return;
            }

            // Only peers whose Seen time is within Engine.PeerTimeoutSeconds are rung.
            Peer[] peers = engine.Peers().Where(p => (DateTime.UtcNow - p.Seen).TotalSeconds <= Engine.PeerTimeoutSeconds).ToArray();
            if (peers.Length == 0)
            {
                SetStatus("Keine Online-Teilnehmer für den Telefonruf gefunden.");
                return;
            }

            ringing = true;
            lastRing = DateTime.UtcNow;
            SetStatus("Telefonruf wird gesendet.");

            try
            {
                // Because TryRingPeer swallows exceptions, WhenAll does not fault and results has
                // one entry per peer, so the count and peers.Length match.
                bool[] results = await Task.WhenAll(peers.Select(TryRingPeer));
                SetStatus("Telefonruf: " + results.Count(v => v) + " von " + peers.Length + " PCs haben den Empfang bestätigt.");
            }
            finally
            {
                // Cleared in finally so a failed status update cannot leave rings blocked for
                // good.
                ringing = false;
            }
        }
            /// <summary>
            /// Both entry points share SendFileAsync, and the flag selects folder mode.
            /// </summary>
            private async void SendFiles() { await SendFileAsync(false); }
            private async void SendFolder() { await SendFileAsync(true); }

            /// <summary>
            /// This is async void, so exceptions are logged here rather than escaping to the
            /// caller.
            /// </summary>
            private async void ShowReceiveResult(FileOutcome result)
            {
                try
                {
                    // A null RootFolder means loose files were sent rather than a folder.
                    string what = result.Offer.RootFolder == null ? "Dateien" : "Ordner " + result.Offer.RootFolder;
                    if (result.Offer.UserPrompted)
                    {
                        string title = result.Success
                            ? what + " von " + result.Offer.Name + " erfolgreich empfangen."
                            : what + " von " + result.Offer.Name + " nicht vollständig empfangen.";
                        string details = result.Success
                            ? "Gespeichert in:\r\n" + result.Folder + "\r\n\r\n" + string.Join("\r\n", result.Paths.Take(200).Select(Path.GetFileName))
                            : result.Reason + (result.CleanupComplete
                                ? "\r\n\r\nUnvollständige Zwischendateien beziehungsweise Zwischenordner wurden bereinigt. Bereits vollständig geprüfte einzelne Dateien bleiben erhalten."
                                : "\r\n\r\nDie Bereinigung der Zwischenablage war noch nicht vollständig möglich. Sie wird beim nächsten Programmstart erneut versucht. Die Zwischenablage ist nicht als fertige Datei oder fertiger Ordner abgelegt.");
                        await ShowTransferOutcome(true, result.Success, title, details, false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("TransferOutcome", ex);
                }
            }
        private async Task<DialogResult> ShowTransferOutcome(bool incoming, bool success, string description, string details, bool canRetry)
        {
            // The description is announced through output before the window is shown.
            output.Say(description);

            using (Form window = new Form())
            {
                window.Text = success ? "BelbeTra-Chat – Übertragung erfolgreich" : "BelbeTra-Chat – Übertragung nicht abgeschlossen";
                window.Width = 720;
                window.Height = 470;
                window.StartPosition = FormStartPosition.CenterScreen;

                TextBox report = new TextBox();
                report.Dock = DockStyle.Fill;
                report.Multiline = true;
                report.ReadOnly = true;
                report.ScrollBars = ScrollBars.Vertical;
                report.Text = description + "\r\n\r\n" + details;
                report.AccessibleName = "Ergebnis der Übertragung";

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 45;
                // With right-to-left flow, the first button added, Close, sits at the right edge.
                buttons.FlowDirection = FlowDirection.RightToLeft;

                Button close = new Button();
                close.Text = "&Schließen";
                close.Width = 130;
                close.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(close);

                // Retry is offered only for a failed outgoing transfer that the caller marks as
                // retryable.
                if (!incoming && !success && canRetry)
                {
                    Button retry = new Button();
                    retry.Text = "&Erneut versuchen";
                    retry.Width = 170;
                    retry.DialogResult = DialogResult.Retry;
                    buttons.Controls.Add(retry);
                }

                // The Fill report is added before the bottom panel so the panel is laid out first
                // and the report takes the remaining space.
                window.Controls.Add(report);
                window.Controls.Add(buttons);
                window.CancelButton = close;
                // Enter and Escape both trigger Close, which returns Cancel.
                window.AcceptButton = close;
                // The await sits inside using, so the window is disposed only after ShowQueued
                // finishes.
                return await ShowQueued(window);
            }
        }
    }
}
