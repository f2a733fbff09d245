/*
 * Voice-message handling, conversation rendering and the window's event handlers for one partial
 * MainWindow. RenderHistory builds the history text and records where each entry starts in
 * voiceHistory, and VoiceAtCaret maps the caret back to a voice entry through those offsets. Send
 * and AddEntry add outgoing and incoming entries to the shared entries list, save it and
 * re-render. dialogDepth is raised around modal dialogs so that StartupUpdateOffer holds back its
 * update offer while one is open. Approve and WindowClosing wrap their dialogs the same way and
 * then call DrainModalQueue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Security;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;

namespace VelvoRo {
 public partial class MainWindow : Form {
  void StopVoicePlayback() {
   // The counter is raised atomically before the player is stopped, so it changes even if Stop
   // throws; that exception is swallowed.
   Interlocked.Increment(ref playbackEpoch);
   if(voicePlayer != null) try { voicePlayer.Stop(); } catch {}
  }

  /// <summary>
  /// voiceHistory holds start offsets in ascending order, so the loop keeps the last entry starting
  /// at or before the caret. With offsets 0 and 40, a caret at 55 picks the second entry and a
  /// caret at 10 the first. The result is null if the list is empty or the chosen entry has no
  /// voice file.
  /// </summary>
  Entry VoiceAtCaret() {
   Entry current = null;
   foreach(KeyValuePair<int, Entry> mapped in voiceHistory) {
    if(mapped.Key > history.SelectionStart) break;
    current = mapped.Value;
   }
   return current != null && !string.IsNullOrEmpty(current.VoiceFile) ? current : null;
  }

  void RenderHistory() {
   string peer = manual != null ? manual.Id : selected;
   // The map is cleared before the early return, so VoiceAtCaret finds nothing while no
   // participant is chosen.
   voiceHistory.Clear();
   if(peer == null) {
    history.Text = "Wähle einen Teilnehmer aus.";
    return;
   }
   StringBuilder text = new StringBuilder();
   foreach(Entry item in entries.Where(x => x.Peer == peer && x.Kind != "profil")) {
    if(text.Length > 0) text.Append("\r\n\r\n");
    // The offset is taken after the blank-line separator and before the header. If the first block
    // is 36 characters long, the second entry is recorded at 40.
    voiceHistory.Add(new KeyValuePair<int, Entry>(text.Length, item));
    text.Append("Nachricht vom ").Append(item.Time.ToLocalTime().ToString("dd.MM. HH:mm")).Append(" – ").Append(item.Incoming ? item.Name : "Du").Append(" (").Append(item.State).Append(")\r\n").Append(item.Text);
   }
   // With focus in the box, the caret stays where it was, clamped to the new length. Without
   // focus, it jumps to the end and the view scrolls there.
   bool focus=history.ContainsFocus; int anchor=history.SelectionStart; history.Text=text.ToString(); history.SelectionStart=focus?Math.Min(anchor,history.TextLength):history.TextLength; if(!focus)history.ScrollToCaret();
  }
  void VoiceMessages() {
   string peer = manual != null ? manual.Id : selected;
   // List rows are added in this array's order, so a ListBox index is also an index into messages.
   Entry[] messages = entries.Where(x => x.Peer == peer && !string.IsNullOrEmpty(x.VoiceFile)).ToArray();
   using(Form form = new Form {Text = "BelbeTra-Chat – Sprachnachrichten", Width = 800, Height = 500, StartPosition = FormStartPosition.CenterScreen})
   using(ListBox list = new ListBox {Dock = DockStyle.Fill, AccessibleName = "Sprachnachrichten"})
   using(FlowLayoutPanel panel = new FlowLayoutPanel {Dock = DockStyle.Bottom, Height = 85})
   using(Button play = new Button {Text = "&Abspielen", AutoSize = true, Enabled = messages.Length > 0})
   using(Button stop = new Button {Text = "&Stoppen", AutoSize = true})
   using(Button resend = new Button {Text = "Erneut &senden", AutoSize = true, Enabled = messages.Length > 0})
   using(Button close = new Button {Text = "S&chließen", AutoSize = true, DialogResult = DialogResult.Cancel}) {
    foreach(Entry item in messages) list.Items.Add(item.Time.ToLocalTime().ToString("dd.MM. HH:mm") + " – " + (item.Incoming ? item.Name : "An " + item.Name) + " – " + item.State + " – " + item.Text);
    if(list.Items.Count > 0) list.SelectedIndex = list.Items.Count - 1;
    play.Click += delegate { if(list.SelectedIndex >= 0) PlayVoice(messages[list.SelectedIndex], true).Ignore(); };
    // Enter plays the selected message, and the key press is suppressed so the ListBox does not
    // handle it as well.
    list.KeyDown += delegate(object s, KeyEventArgs e) { if(e.KeyCode == Keys.Return && list.SelectedIndex >= 0) { PlayVoice(messages[list.SelectedIndex], true).Ignore(); e.Handled = e.SuppressKeyPress = true; } };
    stop.Click += delegate { StopVoicePlayback(); };
    resend.Click += delegate { if(list.SelectedIndex >= 0) ResendVoice(messages[list.SelectedIndex]).Ignore(); };
    panel.Controls.AddRange(new Control[]{play,stop,resend,close}); form.Controls.Add(list); form.Controls.Add(panel); form.CancelButton=close; Dialog(form);
   }
  }

  void AddVoiceSettings(FlowLayoutPanel panel,List<Action> save) {
   panel.Controls.Add(new Label {Text="Sprachnachrichten",AutoSize=true});
   CheckBox hold=new CheckBox{Text="Aufnahme mit gehaltener linker oder rechter Strg-Taste",Checked=options.VoiceHoldEnabled,AutoSize=true};
   // The stored delay is in milliseconds and is shown in seconds, clamped to 0.5–10. For example,
   // 1500 shows as 1.5 and 20000 as 10.
   NumericUpDown delay=new NumericUpDown{Minimum=(decimal).5,Maximum=10,DecimalPlaces=1,Increment=(decimal).5,Value=Math.Max((decimal).5,Math.Min(10,(decimal)options.VoiceDelay/1000)),AccessibleName="Halteverzögerung in Sekunden"};
   CheckBox receive=new CheckBox{Text="Sprachnachrichten empfangen",Checked=options.ReceiveVoice,AutoSize=true};
   CheckBox auto=new CheckBox{Text="Sprachnachrichten sofort automatisch abspielen",Checked=options.VoiceAutoPlay,AutoSize=true};
   CheckBox announce=new CheckBox{Text="Absender bei Eingang und vor Wiedergabe ansagen",Checked=options.VoiceAnnounce,AutoSize=true};
   CheckBox target=new CheckBox{Text="Empfänger vor Aufnahme ansagen",Checked=options.VoiceAnnounceTarget,AutoSize=true};
   // Integer division drops fractions before clamping to 1–15, so a stored pause of 2500 shows as
   // 2.
   NumericUpDown pause=new NumericUpDown{Minimum=1,Maximum=15,Value=Math.Max(1,Math.Min(15,options.VoiceAnnouncementPause/1000)),AccessibleName="Pause nach Screenreader-Ansage in Sekunden"};
   panel.Controls.Add(hold);panel.Controls.Add(new Label{Text="Halteverzögerung in Sekunden",AutoSize=true});panel.Controls.Add(delay);panel.Controls.Add(receive);panel.Controls.Add(auto);panel.Controls.Add(announce);panel.Controls.Add(target);panel.Controls.Add(new Label{Text="Mindestpause nach Screenreader-Ansage in Sekunden",AutoSize=true});panel.Controls.Add(pause);
   // Nothing is written to options until the caller runs the save list. Then the values are
   // converted back to milliseconds, so 1.5 seconds becomes 1500.
   save.Add(delegate{options.VoiceHoldEnabled=hold.Checked;options.VoiceDelay=(int)(delay.Value*1000);options.ReceiveVoice=receive.Checked;options.VoiceAutoPlay=auto.Checked;options.VoiceAnnounce=announce.Checked;options.VoiceAnnounceTarget=target.Checked;options.VoiceAnnouncementPause=(int)pause.Value*1000;});
  }

  void DisposeVoice() {
   // The flag makes repeated calls harmless after the first teardown.
   if(voiceDisposed) return;
   voiceDisposed=true; voiceLife.Cancel(); voiceTimer.Stop(); voiceTimer.Dispose(); CancelRecording(false); StopVoicePlayback();
   if(voiceSendCancel != null) voiceSendCancel.Cancel();
  }

  bool RingHotkeyEnabled() { return options.RingHotkey; }
  /// <summary>
  /// Only "Links" selects the left Control key; any other value gives the right one.
  /// </summary>
  int RingHotkeyKey() { return options.RingKeySide == "Links" ? (int)Keys.LControlKey : (int)Keys.RControlKey; }
  void RingFromHotkey(){Ui(() => RingPeers());}
  void SettingsMenu(object s, EventArgs e){Settings();}
  void ManualMenu(object s, EventArgs e){Manual();}
  void DesktopMenu(object s, EventArgs e){CreateDesktopLink();}
  void TrayMenu(object s, EventArgs e){Hide();}
  void ExitMenu(object s, EventArgs e){Quit();}
  void HelpMenu(object s, EventArgs e){Help();}
  void VersionsMenu(object s, EventArgs e){ShowVersionHistory();}
  void UpdatesMenu(object s, EventArgs e){OpenUpdates(null);}
  async void RingButton(object s, EventArgs e) { await RingPeers(); }
  void PeopleChanged(object s, EventArgs e) {
   // Selection events are ignored while the list is refreshing and when the selected item is a
   // string rather than a Peer.
   if (refreshing || people.SelectedItem is string) return;
   // Picking from the list drops any manually entered address, so it no longer overrides the
   // selection.
   manual = null;
   selected = people.SelectedItem is Peer ? ((Peer)people.SelectedItem).Id : null;
   UpdateFileControls();
   Render();
  }
  void EditorKey(object s, KeyEventArgs e) {
   if (HandleEditorEnter(e.KeyData)) { e.SuppressKeyPress = true; e.Handled = true; }
  }
  async void SendButton(object s, EventArgs e) { await Send(); }
  void FieldChanged(object s, EventArgs e) { UpdateSend(); }
  void RefreshClick(object s, EventArgs e) { engine.Announce(); RefreshPeers(); }
  void OnlineClick(object s, EventArgs e) { SwitchOnline(); }
  void BringFront(object s, EventArgs e) { RestoreParticipants(); }
  void SettingsClick(object s, EventArgs e) { Restore(); Settings(); }
  async void RingClick(object s, EventArgs e) { await RingPeers(); }
  void OnlineMenu(object s, EventArgs e) { SwitchOnline(); }
  void ExitClick(object s, EventArgs e) { Quit(); }
  void TrayDouble(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) RestoreParticipants(); }
  /// <summary>
  /// Both predicates match outgoing entries still marked as being sent.
  /// </summary>
  static bool End(Entry x) { return !x.Incoming && x.State == "Wird gesendet"; }
  static bool Pending(Entry x) { return !x.Incoming && x.State == "Wird gesendet"; }

  async Task Send() {
   // The flag blocks a second send while one is awaiting delivery.
   if (sending) return;
   string text = input.Text.Trim();
   if (text == "") return;
   if (!engine.Online) { SetStatus("Du bist offline. Mit F9 gehst du wieder online."); return; }
   Peer peer = manual ?? engine.Peers().FirstOrDefault(IsSelected);
   if (peer == null) { MessageBox.Show(this, "Wähle zuerst einen erreichbaren Teilnehmer oder gib eine Adresse ein.", "BelbeTra-Chat"); return; }
   sending = true;
   UpdateSend();
   Entry entry = new Entry { Id = Guid.NewGuid().ToString(), Peer = peer.Id, Name = peer.Name, Text = text, Incoming = false, Time = DateTime.Now, State = "Wird gesendet" };
   // The entry is added and the input cleared before the await, so the message is shown as being
   // sent straight away.
   entries.Add(entry);
   input.Clear();
   Render();
   try {
    try {
     await engine.Send(peer, entry);
     entry.State = "Zugestellt";
     // After delivery through a manual address, the peer id is written back and selected, so the
     // conversation stays on this peer.
     if (manual != null) { manual.Id = entry.Peer; selected = entry.Peer; }
     SetStatus("Nachricht zugestellt.");
    } catch (Exception e) {
     entry.State = "Zustellung unbestätigt";
     SetStatus("Nicht bestätigt: " + e.GetBaseException().Message);
     MessageBox.Show(this, "Die Zustellung ist nicht bestätigt. Der andere Rechner kann die Nachricht bereits erhalten haben.\r\n\r\n" + e.GetBaseException().Message, "BelbeTra-Chat");
     // The text is restored only if nothing new has been typed in the meantime.
     if (input.Text == "") input.Text = text;
    }
   } finally {
    sending = false;
    UpdateSend();
    SaveHistory();
    Render();
    input.Focus();
   }
  }

  void AddEntry(Entry entry) {
   UiSync(delegate {
    // This runs synchronously on the UI thread, so the throw and any save failure reach the caller
    // of AddEntry.
    if (!engine.AcceptsEpoch(entry.Epoch)) throw new InvalidOperationException("Du bist offline.");
    // An incoming entry with the same peer and Id is already stored, so the repeat is dropped
    // without saving or announcing.
    if (entries.Any(x => x.Incoming && x.Peer == entry.Peer && x.Id == entry.Id)) return;
    entry.Unread = !entry.Ring && !ViewingConversation(entry.Peer);
    entries.Add(entry);
    // If saving fails, the entry is removed again so the list does not hold an entry missing from
    // the saved history.
    try { SaveHistory(); } catch { entries.Remove(entry); throw; }
    Render();
    if (entry.Ring) {
     if (options.ReceiveRing) output.Phone();
     SetStatus("Telefonruf von " + entry.Name + " empfangen.");
    } else {
     output.Say("Nachricht von " + entry.Name + ": " + entry.Text);
    }
    // Calls are excluded here; only text messages for a conversation not being viewed raise an
    // unread notice.
    if (!entry.Ring && !ViewingConversation(entry.Peer)) NotifyUnread(entry);
   });
  }
  void PeopleUpdated() { Ui(RefreshPeers); }
  void EngineStatus(string s) { Ui(delegate { SetStatus(s); }); }
  void Started(object s, EventArgs e) { StartEngineOnce(); }
  void WindowClosing(object s, FormClosingEventArgs e) {
   // Once quitting is set, the close goes ahead without asking.
   if (quitting) return;
   e.Cancel = true;
   dialogDepth++;
   DialogResult choice;
   try { using(ExitDialog dialog = new ExitDialog()) choice = dialog.ShowDialog(this); }
   finally { dialogDepth--; DrainModalQueue(); }
   // Yes quits and No hides to the tray. Any other result leaves the window open, because the
   // close was already cancelled.
   if (choice == DialogResult.Yes) Quit(); else if (choice == DialogResult.No) Hide();
  }
  bool IsSelected(Peer x) {
   return x.Id == selected;
  }

  ReleaseInfo StartupRelease() {
   return Updates.Check(startupUpdateCancel.Token);
  }

  void StartupUpdateOffer(ReleaseInfo release) {
   // When quitting or when automatic checks are off, the offer is stopped for good.
   if (quitting || !options.AutoCheckUpdates) { startupUpdateOffer.Stop(); return; }
   // While a dialog is open, an update is running or a restart is not possible, this returns
   // without stopping, so a later call can try again.
   if (dialogDepth > 0 || updatesBusy || !CanRestartForUpdate()) return;
   startupUpdateOffer.Stop();
   OpenUpdates(release);
  }

  bool Trusted(Peer p) {
   // With AutoTrustLocal set, every peer counts as trusted whatever the stored list holds.
   return options.AutoTrustLocal || options.Trusted.ContainsKey(p.Id);
  }

  Task<bool> Approve(Peer p) {
   TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();
   // The dialog runs on the UI thread, and the returned task completes only after the user has
   // answered.
   BeginInvoke(new Action(delegate {
    bool ok;
    dialogDepth++;
    DialogResult result;
    try { using(TrustDialog dialog = new TrustDialog(p.Name,p.Address)) result = dialog.ShowDialog(this); }
    finally { dialogDepth--; DrainModalQueue(); }
    try {
     if (result == DialogResult.Yes) {
      options.Trusted[p.Id] = p.Name;
      SaveOptions();
      ok = true;
     } else if (result == DialogResult.Cancel && options.AutoTrustLocal) {
      options.TrustRequests = false;
      SaveOptions();
      ok = true;
     } else {
      ok = false;
     }
    } catch {
     ok = false;
    }
    answer.TrySetResult(ok);
   }));
   return answer.Task;
  }

  static bool Confirm(bool x) {
   return x;
  }

  bool IsSelectedTarget(Peer p) {
   return p.Id == selected;
  }

  static string FileName(OfferedFile f) {
   return f.name;
  }

  static string FileSource(OfferedFile f) {
   return f.Source;
  }

  bool IsSelectedRecipient(Peer p) {
   return p.Id == selected;
  }

  static void Normalize(string t) { }
 }
}
