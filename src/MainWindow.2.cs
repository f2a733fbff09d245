using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Media; using System.Security.Cryptography.X509Certificates; using System.Threading; using System.Windows.Forms; using System.Diagnostics; using System.Drawing; using System.Net;
namespace VelvoRo{public partial class MainWindow:Form{protected override void SetVisibleCore(bool value){if(value&&!initialVisibilityHandled){initialVisibilityHandled=true;if(startHidden&&options.Name!=""){if(!IsHandleCreated)CreateHandle();BeginInvoke(new Action(StartEngineOnce));base.SetVisibleCore(false);return;}}base.SetVisibleCore(value);}void StartEngineOnce(){if(engineStarted||quitting)return;engineStarted=true;try{if(!suppressStartupUpdate)CheckStartupUpdate();if(options.Name=="")Settings();if(options.Name==""){Quit();return;}engine.Start();RefreshPeers();if(!string.IsNullOrEmpty(UpdateStartupToken))SelfUpdate.ConfirmStartup(UpdateStartupToken);}catch(Exception ex){if(startHidden){try{Store.Atomic("Startfehler.txt",ex.Message);}catch{}}else MessageBox.Show(this,ex.Message,"BelbeTra-Chat – Start nicht möglich");Quit();}}
/// <summary>
/// When the window should start hidden, SetVisibleCore forces a handle, posts the engine start and
/// keeps the form invisible. This only happens if a name is already set; without one the window is
/// shown so Settings can run. The initialVisibilityHandled flag limits this to the first show.
/// StartEngineOnce is guarded by engineStarted, so Shown calling it again does nothing. At startup,
/// a second Settings check quits if the name is still empty. In hidden mode, errors go to
/// Startfehler.txt because no window exists to show a box.
/// </summary>
public MainWindow(Options o,X509Certificate2 c,bool background=false,bool forceVisible=false,bool suppressStartupUpdate=false){this.suppressStartupUpdate=suppressStartupUpdate;options=o;startHidden=!forceVisible&&(background||o.Minimized);engine=new Engine(o,c,true);output=new Output(o);ringKey=new RingKey(()=>options.RingHotkey,()=>options.RingKeySide=="Links"?162:163,()=>Ui(delegate{ringPeers();}),VoiceKey);Text="BelbeTra-Chat";Width=930;Height=650;MinimumSize=new Size(700,480);StartPosition=FormStartPosition.CenterScreen;try{Icon=new Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("icon"));}catch{}
var menu=new MenuStrip{AccessibleName="Hauptmenü"};var file=new ToolStripMenuItem("&Datei");file.DropDownItems.Add("&Einstellungen…",null,delegate{Settings();});file.DropDownItems.Add("&Adresse verbinden…",null,delegate{Manual();});file.DropDownItems.Add("Desktop-&Verknüpfung erstellen",null,delegate{CreateDesktopLink();});file.DropDownItems.Add("In den &Infobereich",null,delegate{Hide();});file.DropDownItems.Add("&Beenden",null,delegate{Quit();});var help=new ToolStripMenuItem("&Hilfe");help.DropDownItems.Add("&Anleitung und Hilfe",null,delegate{Help();});help.DropDownItems.Add(new ToolStripMenuItem("&Versionshistorie",null,delegate{ShowVersionHistory();}){ShortcutKeys=Keys.F2});help.DropDownItems.Add("Auf &Updates prüfen…",null,delegate{OpenUpdates(null);});file.DropDownItems.Add("&Telefonruf an alle",null,async delegate{await ringPeers();});
SetupFiles(file);menu.Items.Add(file);menu.Items.Add(help);MainMenuStrip=menu;
// A peer that is not trusted automatically is asked about through Approve on the window's thread.
engine.Confirm=(id,current)=>Approve(engine.Peers().FirstOrDefault(p=>p.Id==id)??new Peer{Id=id,Name="Unbekannter Teilnehmer",Address="unbekannte Adresse"}).Result;
var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=5,Padding=new Padding(12)};panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,260));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,25));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,25));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,90));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
panel.Controls.Add(new Label{Text="&Teilnehmer im Netzwerk",Dock=DockStyle.Fill},0,0);panel.Controls.Add(new Label{Text="&Nachrichtenverlauf",Dock=DockStyle.Fill},1,0);
// The string items in the list are skipped, and so are changes made while refreshing is set, so
// rebuilding the list does not reset the selection or trigger a re-render.
people.Dock=DockStyle.Fill;people.HorizontalScrollbar=true;people.AccessibleName="Teilnehmer im Netzwerk";people.SelectedIndexChanged+=delegate{if(refreshing||people.SelectedItem is string)return;manual=null;selected=people.SelectedItem is Peer?((Peer)people.SelectedItem).Id:null;UpdateFileControls();Render();};panel.Controls.Add(people,0,1);panel.SetRowSpan(people,3);
history.Dock=DockStyle.Fill;history.Multiline=true;history.ReadOnly=true;history.ScrollBars=ScrollBars.Vertical;history.AccessibleName="Nachrichtenverlauf";panel.Controls.Add(history,1,1);
panel.Controls.Add(new Label{Text="&Nachricht eingeben (Enter sendet, Umschalt+Enter neue Zeile)",Dock=DockStyle.Fill},1,2);input.Dock=DockStyle.Fill;input.Multiline=true;input.MaxLength=8000;input.AcceptsReturn=true;input.AccessibleName="Nachricht eingeben";input.KeyDown+=delegate(object s,KeyEventArgs e){if(HandleEditorEnter(e.KeyData)){e.SuppressKeyPress=true;e.Handled=true;}};panel.Controls.Add(input,1,3);
sendButton.Text="&Senden";sendButton.Dock=DockStyle.Right;sendButton.Width=110;sendButton.Click+=SendButton;panel.Controls.Add(sendButton,1,4);input.TextChanged+=delegate{UpdateSend();};UpdateSend();
var refreshButton=new Button{Text="&Aktualisieren (F5)",Dock=DockStyle.Fill};refreshButton.Click+=delegate{engine.Announce();RefreshPeers();};var bottom=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new Padding(0)};bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));bottom.Controls.Add(refreshButton,0,0);connection.Text="Offline schalten (F9)";connection.AccessibleName="Offline schalten (F9)";connection.Dock=DockStyle.Fill;connection.Click+=delegate{SwitchOnline();};bottom.Controls.Add(connection,1,0);panel.Controls.Add(bottom,0,4);
status.Dock=DockStyle.Bottom;status.Height=35;status.Padding=new Padding(10,4,4,4);status.AccessibleName="Status";Controls.Add(panel);Controls.Add(status);Controls.Add(menu);menu.Dock=DockStyle.Top;SetupVoice(file,panel);
var context=new ContextMenuStrip();context.Items.Add("Öffnen",null,delegate{RestoreParticipants();});context.Items.Add("Einstellungen",null,delegate{Restore();Settings();});context.Items.Add("&Klingeln an alle",null,async delegate{await ringPeers();});trayConnection.Text="Offline schalten";trayConnection.Click+=delegate{SwitchOnline();};context.Items.Add(trayConnection);context.Items.Add("Beenden",null,delegate{Quit();});tray.Icon=Icon;tray.Text="BelbeTra-Chat";tray.ContextMenuStrip=context;tray.MouseClick+=delegate(object s,MouseEventArgs e){if(e.Button==MouseButtons.Left)RestoreParticipants();};tray.Visible=true;SetupUnread(context);
var path=Path.Combine(Store.Root,"Nachrichten.json");if(File.Exists(path)){var old=Store.Parse<List<Entry>>(File.ReadAllText(path));if(old!=null)entries.AddRange(old);
// Outgoing entries still marked "Wird gesendet" when the history is loaded cannot finish any more.
// They are relabelled as unconfirmed and saved once, and only if at least one exists.
if(entries.Any(x=>!x.Incoming&&x.State=="Wird gesendet")){foreach(var x in entries.Where(x=>!x.Incoming&&x.State=="Wird gesendet"))x.State="Zustellung unbestätigt";SaveHistory();}}
engine.Message+=delegate(Entry entry){UiSync(delegate{
// The throw goes back through UiSync to whoever raised Message, so the engine learns that a
// message from a rejected epoch was not taken.
if(!engine.AcceptsEpoch(entry.Epoch))throw new InvalidOperationException("Du bist offline.");
// Duplicates are matched on peer plus id, so a resent message is stored once. If saving fails, the
// entry is removed again and the exception is rethrown, so a message never shows as received
// without being on disk. Rings are never marked unread.
if(entries.Any(x=>x.Incoming&&x.Peer==entry.Peer&&x.Id==entry.Id))return;entry.Unread=!entry.Ring&&!ViewingConversation(entry.Peer);entries.Add(entry);try{SaveHistory();}catch{entries.Remove(entry);throw;}Render();if(entry.Ring){if(options.ReceiveRing)output.Phone();SetStatus("Telefonruf von "+entry.Name+" empfangen.");}else output.Say("Nachricht von "+entry.Name+": "+entry.Text);
if(!entry.Ring&&!ViewingConversation(entry.Peer))NotifyUnread(entry);});};engine.Changed+=delegate{Ui(delegate{RefreshPeers();});};engine.Status+=delegate(string s){Ui(delegate{SetStatus(s);});};Shown+=delegate{StartEngineOnce();};
// Closing the window never ends the program by itself. Yes quits, No hides to the tray, and any
// other answer keeps the window. dialogDepth marks the dialog as modal so queued work can wait,
// and the queue is drained after the dialog closes even if it throws.
FormClosing+=delegate(object s,FormClosingEventArgs e){if(!quitting){e.Cancel=true;dialogDepth++;DialogResult answer;try{using(var exit=new ExitDialog())answer=exit.ShowDialog(this);}finally{dialogDepth--;DrainModalQueue();}if(answer==DialogResult.Yes)Quit();else if(answer==DialogResult.No)Hide();}};}
/// <summary>
/// Ui posts without waiting and silently drops the call once the window is gone or has no handle.
/// UiSync runs the action inline or blocks on Invoke, so any exception the action throws, including
/// the ObjectDisposedException here, reaches the caller.
/// </summary>
void Ui(Action a){if(IsDisposed||!IsHandleCreated)return;try{BeginInvoke(a);}catch(InvalidOperationException){}}void UiSync(Action a){if(IsDisposed||!IsHandleCreated)throw new ObjectDisposedException("Fenster");if(InvokeRequired)Invoke(a);else a();}
}}
