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
readonly ListBox people;
readonly TextBox history;
readonly TextBox input;
readonly Label status;
readonly NotifyIcon tray;
readonly Button connection,sendButton;
readonly ToolStripMenuItem trayConnection;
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
readonly ToolStripMenuItem trayUnread;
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
readonly VoiceHold voiceHold;
/// <summary>
/// A Stopwatch does not run until it is started and keeps its elapsed time until it is reset.
/// </summary>
readonly Stopwatch voiceClock=new Stopwatch();
readonly System.Windows.Forms.Timer voiceTimer;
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
readonly Button voiceButton;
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
}
}
