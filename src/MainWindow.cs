using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.IO;
using System.Linq;
namespace VelvoRo {
public partial class MainWindow:Form {
/// <summary>
/// This message is private to the window and appears in the user's language.
/// </summary>
private const string NoChatPartners="Im Moment sind keine Chatpartner im lokalen Netzwerk verfügbar.";
/// <summary>
/// This is a public const, so other assemblies that read it copy the text in at their own compile
/// time and keep the old text until they are rebuilt.
/// </summary>
public const string HelpFallback="Herzlich willkommen beim BelbeTra-Chat!\r\n\r\nHier kannst du mit anderen BelbeTra-Chats im selben lokalen Netzwerk Textnachrichten austauschen – ohne Internet und ohne zentralen Server.\r\n\r\nDateien versenden\r\nWähle einen erreichbaren Teilnehmer und unter Datei > Dateien senden eine oder mehrere Dateien. Prüfe die Liste und drücke Senden. Der andere PC fragt zuerst, ob er die Dateien annehmen möchte. Nach Ja wählt der Empfänger einen Zielordner und drückt Speichern. Vorgeschlagen wird Downloads > BelbeTra-Chat. Fehlende Ordner werden angelegt; Durchsuchen ermöglicht neue Unterordner. Vorhandene Dateien werden unter ergänzten Namen erhalten. Über Datei > Dateiversand abbrechen kannst du den laufenden Versand stoppen. Unfertige Dateien werden entfernt; bereits vollständig gespeicherte Dateien bleiben erhalten. Die Übertragung erfolgt verschlüsselt mit Integritätsprüfung. Beide PCs benötigen Version 0.4.0 oder neuer.\r\n\r\nErste Schritte\r\n• Gib beim ersten Start deinen Namen ein. Unter Datei > Einstellungen kannst du ihn jederzeit ändern.\r\n• Starte den Chat auch auf dem zweiten Rechner. Er erscheint normalerweise nach wenigen Sekunden in der Teilnehmerliste.\r\n• Wähle ihn aus, schreibe deine Nachricht und drücke Enter oder Senden.\r\n• Teilnehmer im selben lokalen Netz werden ohne gegenseitige Bestätigungsdialoge angenommen. TLS-Verschlüsselung und der Abgleich der Zertifikatskennung bleiben aktiv. Betreibe den Chat deshalb nur in einem vertrauenswürdigen Firmennetz oder Heimnetz.\r\n• Zugestellt bedeutet: Das andere Programm hat die Nachricht gespeichert und den Empfang bestätigt. Es bedeutet nicht, dass sie gelesen wurde.\r\n\r\nTastenkombinationen\r\n• Tab und Umschalt+Tab: Zwischen Bedienelementen wechseln.\r\n• Pfeiltasten: Teilnehmer auswählen.\r\n• Strg+N: Zum Nachrichteneingabefeld.\r\n• Enter: Nachricht senden.\r\n• Umschalt+Enter: Neue Zeile im Nachrichtentext.\r\n• Strg+Enter: Nachricht senden (zusätzlich).\r\n• F5: Teilnehmer-Suche anstoßen.\r\n• F9: Selbst offline oder online gehen, ohne das Programm zu beenden.\r\n• Gewählte Strg-Taste (links oder rechts) fünfmal innerhalb von zwei Sekunden: Telefonruf an alle lokalen Online-Teilnehmer, auch wenn der Chat im Hintergrund ist.\r\n• F1: Diese Hilfe öffnen.\r\n• Alt+F4 im Hauptfenster: Beenden oder in den Infobereich wechseln.\r\n\r\nSprache, Braille und Signale\r\nIn den Einstellungen kannst du jede Ausgabe einzeln aktivieren. Automatisch nutzt zuerst JAWS, dann NVDA, sonst die lokale Windows-Stimme. Braille verwendet den laufenden Screenreader; ohne Screenreader erfolgt keine Brailleausgabe. Ein kurzer Plopp-Sound meldet eingehende Nachrichten. Teilnehmermeldungen haben eigene Schalter: Ein kurzer aufsteigender Klang meldet neue Teilnehmer, ein absteigender Klang meldet offline gegangene Teilnehmer. Wahlweise werden Namen dazu gesprochen oder auf Braille angezeigt. Auch wenn jemand hinzukommt oder verschwindet, bleibt das Eingabefeld beim Schreiben aktiv. Normale Suchläufe verändern die Liste nur bei tatsächlichen Änderungen. Offline wird nach ungefähr 20 bis 25 Sekunden ohne Rückmeldung erkannt (beim Standardintervall von fünf Sekunden); kurze Unterbrechungen lösen dadurch keine ständigen Meldungen aus. Der Nachrichtenaustausch benötigt keine Onlinedienste. Nur wenn du unter Hilfe > Auf Updates prüfen eine Prüfung startest, wird updates.example kontaktiert. Neue Versionen kannst du herunterladen, später prüfen oder überspringen. Die einzelne EXE landet nach Prüfung von Signatur, Dateigröße und Prüfsumme im Windows-Downloadordner; sie wird nicht automatisch gestartet. Bestehende Dateien bleiben erhalten. Im Infobereich stehen Öffnen, Einstellungen, Online-/Offline-Umschaltung und Beenden bereit. Autostart und minimierter Start sind wählbar.\r\n\r\nTelefonruf\r\nWenn du kurz Unterstützung brauchst, drücke die in den Einstellungen gewählte Strg-Taste fünfmal schnell hintereinander. Standard ist rechts; links ist ebenfalls wählbar. Auf den anderen bestätigten Online-PCs klingelt es kurz wie ein Telefon. Alternativ wähle Datei > Telefonruf an alle. Der Absender klingelt nicht selbst. In den Einstellungen kannst du das Tastenkürzel und den Klingelempfang unabhängig abschalten. Normale Tastenkombinationen werden nicht unterdrückt. Zwischen Rufen liegen mindestens fünf Sekunden. Offline-PCs werden nicht später angerufen. Die Statuszeile nennt bestätigte und fehlgeschlagene Zustellungen.\r\n\r\nSelbst online oder offline gehen\r\nMit F9 oder dem Schalter unten links wechselst du deinen Zustand. Offline sendet der Chat keine Ankündigungen und empfängt keine Nachrichten. Der Empfängerport wird geschlossen. Andere aktuelle Chats entfernen dich nach der signierten Abmeldung unmittelbar aus ihrer Liste; ältere Chats benötigen bis zu etwa 25 Sekunden. Mit Online gehen startest du Suche und Empfang erneut. Dein gewählter Zustand bleibt nach einem Neustart erhalten. Deinen eigenen Wechsel kennzeichnen zwei kurze aufsteigende beziehungsweise absteigende Töne. Sie unterscheiden sich von den Klängen für andere Teilnehmer. Auch beim Wechsel mit F9 bleibt dein Eingabetext erhalten.\r\n\r\nVerbindung und Datenschutz\r\nNachrichten werden mit TLS 1.2 und gegenseitig bestätigten Rechnerzertifikaten verschlüsselt übertragen. Die automatische Suche sendet Name, Empfangsport und öffentlichen Fingerabdruck unverschlüsselt im lokalen Netz. Nachrichten und Einstellungen bleiben lokal im Windows-Benutzerprofil gespeichert; die Nachrichtenablage ist nicht zusätzlich verschlüsselt. Schütze daher dein Windows-Konto. Lokale Teilnehmer werden automatisch angenommen; verwende ausschließlich ein vertrauenswürdiges Netz.\r\n\r\nDie Suche nutzt UDP-Port 45871. Der Empfang nutzt einen beim Start vergebenen TCP-Port, der in den Einstellungen und in der Statuszeile steht. Die Windows-Firewall kann eine Freigabe erfordern; nutze dafür ausschließlich ein vertrauenswürdiges privates Netz. Das Programm verändert keine Firewallregeln. Gast-WLAN und getrennte Netzbereiche können Verbindungen verhindern. Über Datei > Adresse verbinden lässt sich IPv4-Adresse:Port des anderen Chats eingeben. Ohne laufenden Empfänger werden Nachrichten nicht automatisch später nachgesendet.\r\n\r\nVersion 0.4.0 – erste Testversion\r\nBelbeTra® - Computer- und Beratungsservice\r\nSounds: Interface Sounds von Kenney und Telefonklingeln von KlangAutor / BigSoundBank (CC0).\r\nFeedback: support@updates.example";
readonly Options options;
readonly Engine engine;
readonly Output output;
readonly List<Entry> entries=new List<Entry>();
readonly ListBox people=new ListBox();
readonly TextBox history=new TextBox();
readonly TextBox input=new TextBox();
readonly Label status=new Label();
readonly NotifyIcon tray=new NotifyIcon();
readonly Button connection=new Button(),sendButton=new Button();
readonly ToolStripMenuItem trayConnection=new ToolStripMenuItem();
/// <summary>
/// With no comparer given, the dictionary uses ordinal string equality, so keys that differ only in
/// letter case count as separate entries.
/// </summary>
readonly Dictionary<string,Peer> knownPeers=new Dictionary<string,Peer>();
bool quitting,sending,refreshing;
Peer manual;
string selected;
/// <summary>
/// Both flags are readonly, so they can only be set in a constructor and stay fixed afterwards.
/// </summary>
readonly bool startHidden,suppressStartupUpdate;
bool initialVisibilityHandled,engineStarted;
readonly ToolStripMenuItem trayUnread=new ToolStripMenuItem();
Icon unreadIcon;int badgeCount;
VisualPreview visualPreview;
Entry previewEntry;
internal string UpdateStartupToken="";
/// <summary>
/// This source is readonly and created once, so after it is cancelled it stays cancelled for the
/// lifetime of the window.
/// </summary>
readonly CancellationTokenSource startupUpdateCancel=new CancellationTokenSource();
System.Windows.Forms.Timer startupUpdateOffer;
bool updatesBusy,startupUpdateHandled;
RingKey ringKey;
bool ringing;
/// <summary>
/// Starting at DateTime.MinValue makes the first elapsed-time check against this field see a huge
/// gap, so no earlier ring is assumed.
/// </summary>
DateTime lastRing=DateTime.MinValue;
ToolStripMenuItem fileSendItem,folderSendItem,fileCancelItem;
CancellationTokenSource fileCancel;
/// <summary>
/// The depth counter, the scheduled flag and the queue below are separate fields and are not
/// updated together atomically, so each change to them needs to keep the other two consistent.
/// </summary>
int dialogDepth;bool modalScheduled;
/// <summary>
/// Queue&lt;T&gt; hands out actions in first-in, first-out order.
/// </summary>
readonly Queue<Action> modalActions=new Queue<Action>();
readonly VoiceHold voiceHold=new VoiceHold();
/// <summary>
/// A Stopwatch does not run until it is started, so the clock is created running; it keeps its elapsed time until it is reset.
/// </summary>
readonly Stopwatch voiceClock=Stopwatch.StartNew();
readonly System.Windows.Forms.Timer voiceTimer=new System.Windows.Forms.Timer{Interval=100};
/// <summary>
/// This source is also created once per window, so once cancelled it cannot be reset.
/// </summary>
readonly CancellationTokenSource voiceLife=new CancellationTokenSource();
/// <summary>
/// The semaphore starts with one free slot and a maximum of one, so at most one holder can be
/// inside the guarded section at a time.
/// </summary>
readonly SemaphoreSlim voicePlaybackGate=new SemaphoreSlim(1,1);
/// <summary>
/// Each pair holds an int key next to its Entry. A List allows duplicate keys, so nothing here
/// stops the same int from appearing twice.
/// </summary>
readonly List<KeyValuePair<int,Entry>> voiceHistory=new List<KeyValuePair<int,Entry>>();
readonly Button voiceButton=new Button();
VoiceRecorder voiceRecorder;Peer voiceTarget;
bool voiceStarting,voiceSending,voiceByHold,voiceDisposed;
CancellationTokenSource voiceSendCancel;
System.Media.SoundPlayer voicePlayer;
int queuedVoice,recordGeneration;
/// <summary>
/// These 64-bit counters have room to grow for the whole life of a session without wrapping.
/// </summary>
long playbackEpoch,recordStarted;
/// <summary>
/// DateTime.MinValue means any deadline check against the current time finds this one already
/// passed until a real deadline is stored.
/// </summary>
DateTime voiceStatusUntil=DateTime.MinValue;
/// <summary>
/// The EXE's write time at start; CheckStartupUpdate offers nothing once a newer build replaced it.
/// </summary>
readonly DateTime startupExecutableTime=File.GetLastWriteTimeUtc(Application.ExecutablePath);
void SetStatus(string text){status.Text=text;}
string Conversation(){return manual!=null?manual.Id:selected;}
bool ViewingConversation(string peer){return peer!=null&&peer==Conversation()&&Visible&&WindowState!=FormWindowState.Minimized&&ContainsFocus;}
/// <summary>
/// Redraws the conversation, the last-chat texts and the send and connection controls; a viewed
/// conversation loses its unread marks.
/// </summary>
void Render(){
 string peer=Conversation();
 if(ViewingConversation(peer)&&entries.Any(x=>x.Peer==peer&&x.Unread)){foreach(Entry x in entries.Where(x=>x.Peer==peer))x.Unread=false;try{SaveHistory();}catch(Exception ex){SetStatus(ex.Message);}}
 RenderHistory();RefreshLastChats();UpdateSend();UpdateFileControls();UpdateUnread();
 connection.Text=connection.AccessibleName=engine.Online?"Offline schalten (F9)":"Online gehen (F9)";trayConnection.Text=engine.Online?"Offline schalten":"Online gehen";
}
void UpdateSend(){sendButton.Enabled=!sending&&input.Text.Trim()!="";}
void SaveHistory(){Store.Atomic("Nachrichten.json",Store.Json(entries));}
void SaveOptions(){lock(options)Store.Atomic("Einstellungen.json",Store.Json(options));}
/// <summary>
/// Rebuilds the list only when who is listed or what is shown changed, so a normal announcement
/// leaves the list, its selection and the focus alone; who came and went is spoken.
/// </summary>
void RefreshPeers(){
 Peer[] current=engine.Peers();
 Peer[] came=current.Where(p=>!knownPeers.ContainsKey(p.Id)).ToArray(),went=knownPeers.Values.Where(p=>current.All(c=>c.Id!=p.Id)).ToArray();
 knownPeers.Clear();foreach(Peer p in current)knownPeers[p.Id]=p;
 if(came.Length>0||went.Length>0)output.Peers(came,went);
 Peer[] shown=current.Select(DisplayPeer).ToArray();
 object[] items=shown.Length==0?new object[]{NoChatPartners}:shown;
 if(people.Items.Count==items.Length&&items.Select((x,i)=>x.ToString()==people.Items[i].ToString()).All(same=>same))return;
 Control active=ActiveControl;bool restoreFocus=Visible&&ContainsFocus&&active!=null&&!ReferenceEquals(active,people);
 refreshing=true;people.BeginUpdate();
 try{people.Items.Clear();people.Items.AddRange(items);people.SelectedIndex=Array.FindIndex(shown,p=>p.Id==selected);}
 finally{people.EndUpdate();refreshing=false;}
 if(restoreFocus&&active.CanFocus)active.Focus();
 Render();
}
/// <summary>
/// Enter and Ctrl+Enter send; Shift+Enter is left to the text box, which adds a new line.
/// </summary>
bool HandleEditorEnter(Keys key){if(key!=Keys.Enter&&key!=(Keys.Enter|Keys.Control))return false;_=Send();return true;}
protected override bool ProcessCmdKey(ref Message message,Keys keyData){
 if(keyData==(Keys.Control|Keys.N)){input.Focus();return true;}
 if(keyData==Keys.F5){RefreshClick(this,EventArgs.Empty);return true;}
 if(keyData==Keys.F9){OnlineClick(this,EventArgs.Empty);return true;}
 if(keyData==Keys.F1){HelpMenu(this,EventArgs.Empty);return true;}
 return base.ProcessCmdKey(ref message,keyData);
}
void SwitchOnline(){
 try{engine.SetOnline(!engine.Online);}catch(Exception ex){SetStatus(ex.Message);return;}
 lock(options)options.Offline=!engine.Online;
 try{SaveOptions();}catch(Exception ex){SetStatus("Der Zustand konnte nicht gespeichert werden: "+ex.Message);}
 output.OwnState(engine.Online);
 SetStatus(engine.Online?"Du bist online.":"Du bist offline. Mit F9 gehst du wieder online.");
 RefreshPeers();Render();
}
void SetupUnread(ContextMenuStrip context){
 trayUnread.Visible=false;trayUnread.Click+=delegate{Entry first=entries.FirstOrDefault(x=>x.Unread);RestoreParticipants();if(first!=null){manual=null;selected=first.Peer;people.SelectedIndex=people.Items.Cast<object>().ToList().FindIndex(x=>x is Peer&&((Peer)x).Id==first.Peer);Render();}};
 context.Items.Insert(0,trayUnread);
 Activated+=delegate{Render();};
}
void NotifyUnread(Entry entry){
 UpdateUnread();
 if(!options.VisualPreview)return;
 HideVisualPreview();
 previewEntry=entry;visualPreview=new VisualPreview(entry.Name,entry.Text,options.VisualPreviewSeconds);
 VisualPreview shown=visualPreview;shown.FormClosed+=delegate{if(ReferenceEquals(visualPreview,shown)){visualPreview=null;previewEntry=null;}};
 shown.Show();
}
void HideVisualPreview(){if(visualPreview==null)return;VisualPreview shown=visualPreview;visualPreview=null;previewEntry=null;shown.Close();}
/// <summary>
/// Shows the number of unread messages on the tray item, in the tray text and as a badge on the
/// tray icon.
/// </summary>
void UpdateUnread(){
 int count=entries.Count(x=>x.Unread);
 trayUnread.Text=count==1?"1 ungelesene Nachricht öffnen":count+" ungelesene Nachrichten öffnen";trayUnread.Visible=count>0;
 tray.Text=count==0?"BelbeTra-Chat":"BelbeTra-Chat – "+count+" ungelesen";
 if(count==badgeCount)return;
 badgeCount=count;Icon old=unreadIcon;unreadIcon=null;
 if(count>0)try{using(Bitmap badge=Icon.ToBitmap())using(Graphics g=Graphics.FromImage(badge))using(Font font=new Font(FontFamily.GenericSansSerif,badge.Width/2f,FontStyle.Bold,GraphicsUnit.Pixel)){int size=badge.Width*5/8;g.FillEllipse(Brushes.Red,badge.Width-size,badge.Height-size,size,size);g.DrawString(count>9?"+":count.ToString(),font,Brushes.White,new RectangleF(badge.Width-size,badge.Height-size,size,size),new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center});unreadIcon=Icon.FromHandle(badge.GetHicon());}}catch{}
 tray.Icon=unreadIcon??Icon;if(old!=null)old.Dispose();
}
void Manual(){
 using(var form=new Form{Text="BelbeTra-Chat – Adresse verbinden",Width=460,Height=170,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false}){
  var address=new TextBox{Left=15,Top=40,Width=410,AccessibleName="IPv4-Adresse und Port"};var ok=new Button{Text="&Verbinden",Left=215,Top=80,Width=100};var cancel=new Button{Text="&Abbrechen",Left=325,Top=80,Width=100,DialogResult=DialogResult.Cancel};
  form.Controls.AddRange(new Control[]{new Label{Text="&IPv4-Adresse:Port des anderen Chats",Left=15,Top=15,Width=410},address,ok,cancel});form.AcceptButton=ok;form.CancelButton=cancel;
  Peer peer=null;
  ok.Click+=delegate{
   string[] parts=address.Text.Trim().Split(':');System.Net.IPAddress ip;int port;
   if(parts.Length!=2||!System.Net.IPAddress.TryParse(parts[0],out ip)||ip.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||parts[0].Count(c=>c=='.')!=3||!int.TryParse(parts[1],out port)||port<1||port>65535){MessageBox.Show(form,"Bitte als IPv4-Adresse:Port eingeben, zum Beispiel 192.168.1.20:50000.","BelbeTra-Chat");return;}
   peer=new Peer{Name=address.Text.Trim(),Address=ip.ToString(),Port=port};form.DialogResult=DialogResult.OK;
  };
  if(Dialog(form)!=DialogResult.OK||peer==null)return;
  manual=peer;selected=null;refreshing=true;people.ClearSelected();refreshing=false;
  SetStatus("Nachrichten gehen jetzt an "+peer.Name+".");Render();input.Focus();
 }
}
DialogResult Dialog(Form form){
 dialogDepth++;
 try{return Visible?form.ShowDialog(this):form.ShowDialog();}
 finally{dialogDepth--;DrainModalQueue();}
}
void Restore(){Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();}
void RestoreParticipants(){Restore();people.Focus();}
internal void InstanceCommand(string command){if(command=="show")Ui(RestoreParticipants);}
void Help(){OpenDocumentation(false);}
void CreateDesktopLink(){
 try{MessageBox.Show(this,"Die Desktop-Verknüpfung wurde erstellt: "+Installation.CreateDesktopShortcut(),"BelbeTra-Chat");}
 catch(Exception ex){MessageBox.Show(this,"Die Desktop-Verknüpfung konnte nicht erstellt werden: "+ex.Message,"BelbeTra-Chat");}
}
/// <summary>
/// Ends engine, voice, hooks, tray and the start-up update check, then closes the window, which
/// ends Application.Run.
/// </summary>
void Quit(){
 if(quitting)return;quitting=true;
 StopStartupUpdates();HideVisualPreview();DisposeVoice();
 if(ringKey!=null){ringKey.Dispose();ringKey=null;}
 engine.Dispose();output.Dispose();tray.Visible=false;tray.Dispose();
 Close();
}
void Option(FlowLayoutPanel panel,List<Action> save,string text,bool value,Action<bool> store){
 var box=new CheckBox{Text=text,Checked=value,AutoSize=true};panel.Controls.Add(box);save.Add(()=>store(box.Checked));
}
void Choice(FlowLayoutPanel panel,List<Action> save,string text,string[] values,string value,Action<string> store){
 var box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=300,AccessibleName=text.Replace("&","")};box.Items.AddRange(values);box.SelectedItem=values.Contains(value)?value:values[0];
 panel.Controls.Add(new Label{Text=text,AutoSize=true});panel.Controls.Add(box);save.Add(()=>store((string)box.SelectedItem));
}
/// <summary>
/// One control per option the help names. OK checks the name, applies every save step, writes
/// Einstellungen.json and the launchers; Abbrechen changes nothing.
/// </summary>
void Settings(){
 using(var form=new Form{Text="BelbeTra-Chat – Einstellungen",Width=640,Height=720,StartPosition=FormStartPosition.CenterScreen}){
  var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(12)};
  var save=new List<Action>();
  var name=new TextBox{Text=options.Name,MaxLength=60,Width=300,AccessibleName="Dein Name"};
  panel.Controls.Add(new Label{Text="Dein &Name (so sehen dich die anderen)",AutoSize=true});panel.Controls.Add(name);
  Choice(panel,save,"&Ausgabe",new[]{"Automatisch","JAWS","NVDA","Windows-Stimme"},options.Output,v=>options.Output=v);
  Option(panel,save,"Sprachausgabe",options.Speech,v=>options.Speech=v);
  Option(panel,save,"Brailleausgabe",options.Braille,v=>options.Braille=v);
  Option(panel,save,"Signalton bei eingehenden Nachrichten",options.Tone,v=>options.Tone=v);
  Option(panel,save,"Klang bei neuen und offline gegangenen Teilnehmern",options.PeerTones,v=>options.PeerTones=v);
  Option(panel,save,"Teilnehmermeldungen sprechen",options.PeerSpeech,v=>options.PeerSpeech=v);
  Option(panel,save,"Teilnehmermeldungen auf Braille anzeigen",options.PeerBraille,v=>options.PeerBraille=v);
  Option(panel,save,"Telefonruf mit fünfmal gedrückter Strg-Taste",options.RingHotkey,v=>options.RingHotkey=v);
  Choice(panel,save,"Strg-Taste für den Telefonruf",new[]{"Rechts","Links"},options.RingKeySide,v=>options.RingKeySide=v);
  Option(panel,save,"Telefonrufe empfangen",options.ReceiveRing,v=>options.ReceiveRing=v);
  var ring=new TextBox{Text=options.RingFile,Width=400,AccessibleName="Eigener Klingelton (WAV-Datei, leer für den eingebauten)"};
  panel.Controls.Add(new Label{Text="Eigener Klingelton (WAV-Datei, leer für den eingebauten)",AutoSize=true});panel.Controls.Add(ring);save.Add(()=>options.RingFile=ring.Text.Trim());
  Option(panel,save,"Mit Windows starten",options.AutoStart,v=>options.AutoStart=v);
  Option(panel,save,"Minimiert im Infobereich starten",options.Minimized,v=>options.Minimized=v);
  Option(panel,save,"Beim Start automatisch nach Updates suchen",options.AutoCheckUpdates,v=>options.AutoCheckUpdates=v);
  AddVisualPreviewSettings(panel,save);
  AddVoiceSettings(panel,save);
  panel.Controls.Add(new Label{Text="Verbindungsadressen",AutoSize=true});
  panel.Controls.Add(new TextBox{Text=engine.Addresses(),ReadOnly=true,Width=560,AccessibleName="Verbindungsadressen"});
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=45,FlowDirection=FlowDirection.RightToLeft};
  var ok=new Button{Text="&OK",Width=120};var cancel=new Button{Text="&Abbrechen",Width=120,DialogResult=DialogResult.Cancel};
  buttons.Controls.Add(cancel);buttons.Controls.Add(ok);form.Controls.Add(panel);form.Controls.Add(buttons);form.AcceptButton=ok;form.CancelButton=cancel;
  ok.Click+=delegate{
   string clean=Store.Clean(name.Text,60);
   if(clean==""){MessageBox.Show(form,"Bitte gib deinen Namen ein.","BelbeTra-Chat – Einstellungen");name.Focus();return;}
   try{lock(options){options.Name=clean;foreach(Action step in save)step();}SaveOptions();}
   catch(Exception ex){MessageBox.Show(form,"Die Einstellungen konnten nicht gespeichert werden: "+ex.Message,"BelbeTra-Chat – Einstellungen");return;}
   try{Installation.ConfigureLaunchers(options,Application.ExecutablePath);}
   catch(Exception ex){SetStatus("Einstellungen gespeichert. Eine Verknüpfung oder der Autostarteintrag konnte nicht aktualisiert werden: "+ex.Message);}
   form.DialogResult=DialogResult.OK;
  };
  Dialog(form);
 }
}
}
}
