/*
 * Holds the settings, peer and chat-entry records and the helpers that persist them. Settings are
 * kept as JSON in a per-user local application data folder. Load reads and clamps them, and Atomic
 * writes them through a temporary file. Certificate finds the user's certificate in the
 * current-user store by the thumbprint saved in the settings. Only when no thumbprint is saved
 * does it create a self-signed certificate through PowerShell, save the new thumbprint and look it
 * up again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace VelvoRo {
public class Options {
 public string Name = "", Certificate = "", Output = "Automatisch", RingFile = "", RingKeySide = "Rechts";
 /// <summary>
 /// Interval is clamped to 2–60 on load, so a stored 1 becomes 2 and 90 becomes 60.
 /// </summary>
 public int Interval = 5, VisualPreviewSeconds = 3;
 public bool AutoTrustLocal = true, AutoCheckUpdates = true, AutoStart, Minimized, Speech = true, Braille = true, Tone = true, RingHotkey = true, ReceiveRing = true, VoiceHoldEnabled = true, VoiceAutoPlay = true, VoiceAnnounce = true, ReceiveVoice = true, VisualPreview, PeerSpeech, PeerBraille, PeerTones = true, VoiceAnnounceTarget, Offline;
 public int VoiceDelay = 2000, VoiceAnnouncementPause = 3000;
 public Dictionary<string,string> Trusted = new Dictionary<string,string>();
 public bool TrustRequests = true;
 public List<string> SkippedUpdates = new List<string>();
 public string UpdateAddress = "https://updates.example/belbetra-chat/release.json";
}
public class Peer { public string Id, Name, Address; public int Port; public DateTime Seen; public override string ToString(){return Name + " (" + Address + ")" + (LastChat==""?" – noch kein Chat":" – " + LastChat);} public string LastChat = ""; }
/// <summary>
/// Epoch is marked ScriptIgnore, so it is left out of the JSON produced by Store.Json.
/// </summary>
public class Entry { public string Id, Peer, Name, Text, State, VoiceFile, Kind; public bool Incoming, Ring, Unread; public DateTime Time; [ScriptIgnore] public int Epoch; }

public static class Store {
 static readonly object AtomicWriteGate = new object();
 public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeTra", "Chat");
 /// <summary>
 /// 67108864 is 64 × 1024 × 1024, so both serializing and parsing accept up to 64 MiB of JSON.
 /// </summary>
 public static string Json(object v){ return new JavaScriptSerializer{MaxJsonLength=67108864}.Serialize(v);}
 public static T Parse<T>(string s){ return new JavaScriptSerializer{MaxJsonLength=67108864}.Deserialize<T>(s);}
 /// <summary>
 /// Writes the whole text to name.tmp first and then swaps it in, so the target holds either the
 /// old or the new content. The lock keeps two writers in this process from sharing one temporary
 /// file.
 /// </summary>
 public static void Atomic(string name, string text) {
  lock (AtomicWriteGate) {
  Directory.CreateDirectory(Root);
  string path = Path.Combine(Root, name), tmp = path + ".tmp";
  File.WriteAllText(tmp, text, new UTF8Encoding(false));
  // File.Replace needs an existing target, so the first write moves the temporary file into place
  // instead.
  if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
  }
 }
 public static Options Load(){
  string p = Path.Combine(Root, "Einstellungen.json");
  // A missing file yields defaults, but a file that parses to null or lacks the trusted list
  // throws instead of being reset.
  if (!File.Exists(p)) return new Options();
  Options o = Parse<Options>(File.ReadAllText(p));
  if (o == null || o.Trusted == null) throw new Exception("Die Einstellungen sind unvollständig.");
  o.Interval = Math.Max(2, Math.Min(60, o.Interval)); o.VisualPreviewSeconds = VisualPreview.Seconds(o.VisualPreviewSeconds);
  return o;
 }
 /// <summary>
 /// Control characters are dropped before the limit applies, and trimming comes last, so "  a\tb "
 /// with limit 3 becomes "  a" and then "a".
 /// </summary>
 public static string Clean(string s, int limit){ return new string((s ?? "").Where(c=>!char.IsControl(c)).Take(limit).ToArray()).Trim(); }
 /// <summary>
 /// Hashes the raw certificate bytes with SHA-256 and returns 64 uppercase hex characters with the
 /// dashes removed.
 /// </summary>
 public static string Fingerprint(X509Certificate c){ using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(c.GetRawCertData())).Replace("-",""); }
 /// <summary>
 /// Needs at least 64 characters, as Fingerprint returns, and gives eight space-separated groups of
 /// eight.
 /// </summary>
 public static string Short(string s){ return string.Join(" ", Enumerable.Range(0,8).Select(i=>s.Substring(i*8,8))); }
 public static X509Certificate2 Certificate(Options o) {
  if (o.Certificate != "") {
   // Only a certificate that has its private key and has not expired is accepted. Otherwise an
   // error is thrown, so a stored identity is never silently replaced.
   using (X509Store st = new X509Store(StoreName.My, StoreLocation.CurrentUser)){ st.Open(OpenFlags.ReadOnly); var found=st.Certificates.Find(X509FindType.FindByThumbprint, o.Certificate, false); if (found.Count>0 && found[0].HasPrivateKey && found[0].NotAfter>DateTime.Now) return found[0]; }
   throw new Exception("Der persönliche Verbindungsschlüssel fehlt oder ist abgelaufen. Bitte die bestehende Identität wiederherstellen; es wird kein Schlüssel unbemerkt ersetzt.");
  }
  string command = "$ErrorActionPreference='Stop'; $c=New-SelfSignedCertificate -Subject 'CN=BelbeTra-Chat' -FriendlyName 'BelbeTra-Chat' -CertStoreLocation Cert:\\CurrentUser\\My -KeyAlgorithm RSA -KeyLength 2048 -HashAlgorithm SHA256 -KeyExportPolicy NonExportable -NotAfter (Get-Date).AddYears(5) -Type Custom -KeyUsage DigitalSignature,KeyEncipherment -TextExtension @('2.5.29.37={text}1.3.6.1.5.5.7.3.1,1.3.6.1.5.5.7.3.2'); Write-Output $c.Thumbprint";
  command = "$ProgressPreference='SilentlyContinue'; Import-Module Microsoft.PowerShell.Security; " + command;
  // -EncodedCommand takes Base64 of UTF-16LE text, so the command needs no quoting. The absolute
  // path and the fixed PSModulePath pin the system copy of PowerShell and its modules.
  var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\WindowsPowerShell\\v1.0\\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
  psi.EnvironmentVariables["PSModulePath"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\WindowsPowerShell\\v1.0\\Modules");
  // Standard output carries just the thumbprint, and a nonzero exit code throws with the error
  // text.
  using (Process pr = Process.Start(psi)) { string t=pr.StandardOutput.ReadToEnd(), err=pr.StandardError.ReadToEnd(); pr.WaitForExit(); if (pr.ExitCode!=0) throw new Exception("Der persönliche Verbindungsschlüssel konnte nicht erstellt werden: "+err); o.Certificate=t.Trim(); }
  // Saving first persists the thumbprint. The recursive call then takes the lookup branch, which
  // returns or throws, so it recurses at most once.
  Store.Atomic("Einstellungen.json", Store.Json(o)); return Certificate(o);
 }
}
}
