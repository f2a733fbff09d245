/*
 * Runs a local-network messaging and file-transfer endpoint. UDP broadcasts on a fixed discovery
 * port announce this machine's certificate fingerprint, name and TCP port, and
 * ReceiveAnnouncements passes incoming datagrams to Observe, which keeps the peer table. Start
 * opens the TCP listener and discovery socket and launches three background loops; Accept passes
 * each mutually authenticated TLS connection to Handle, which stores one text message or delegates
 * to ReceiveFiles. Send and SendFiles are the client side and use the same length-prefixed JSON
 * frames from Write and Read. An epoch counter, bumped on every online switch and on Dispose,
 * makes work captured under an older epoch fail its AcceptsEpoch checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelvoRo {
public class Engine : IDisposable {
 /// <summary>
 /// DiscoveryPort is the shared UDP port for presence datagrams. MaximumFrame caps one JSON frame
 /// and also sizes the file copy buffers.
 /// </summary>
 public const int DiscoveryPort=45871,MaximumFrame=65536;
 /// <summary>
 /// The floor of the peer expiry, which is the expiry at the default interval of five seconds
 /// (see AnnounceLoop).
 /// </summary>
 public const int PeerTimeoutSeconds=20;
 /// <summary>
 /// Guards peers and offlineTimes; it is held only briefly, so the slower checks run outside it.
 /// </summary>
 readonly object gate=new object();
 readonly bool allowBroadcast;
 readonly Options options;
 readonly X509Certificate2 certificate;
 readonly string ownId;
 readonly Dictionary<string,Peer> peers=new Dictionary<string,Peer>();
 /// <summary>
 /// Keys are the sender fingerprint joined with the message id, so a resent message raises Message
 /// only once per sender and id.
 /// </summary>
 readonly HashSet<string> received=new HashSet<string>();
 /// <summary>
 /// Makes the duplicate check, the Message event and the insert one step, so two parallel
 /// deliveries of the same message cannot both be raised.
 /// </summary>
 readonly object receiveGate=new object();
 /// <summary>
 /// Serializes going online or offline, announcing, Dispose and the auto-trust save, so none of
 /// them runs against a half-switched listener.
 /// </summary>
 readonly object networkGate=new object();
 /// <summary>
 /// Latest verified offline timestamp in ticks per peer id; presence datagrams that are not newer
 /// are dropped, so a late announcement cannot bring back a peer that signed off.
 /// </summary>
 readonly Dictionary<string,long> offlineTimes=new Dictionary<string,long>();
 readonly object clientGate=new object();
 /// <summary>
 /// Every socket opened or accepted under the current epoch, so that going offline can close them
 /// all at once.
 /// </summary>
 readonly HashSet<TcpClient> clients=new HashSet<TcpClient>();
 /// <summary>
 /// Accept blocks on this while offline; Dispose sets it so the loop can wake up and leave.
 /// </summary>
 readonly ManualResetEvent onlineSignal=new ManualResetEvent(false);
 /// <summary>
 /// Sender plus offer id of completed receipts; a repeated offer is declined instead of being
 /// stored twice.
 /// </summary>
 readonly HashSet<string> finishedFileOffers=new HashSet<string>();
 /// <summary>
 /// Incremented on each online switch and on Dispose; connections and callbacks compare the value
 /// they captured against it.
 /// </summary>
 int epoch;
 /// <summary>
 /// Set from 0 to 1 by CompareExchange, so only one file receipt runs at a time.
 /// </summary>
 int receivingFiles;
 UdpClient udp;
 TcpListener listener;
 volatile bool stopped;
 volatile bool online;
 /// <summary>
 /// Number of running connection handlers; Accept refuses a ninth.
 /// </summary>
 int active;
 /// <summary>
 /// Zero while offline or before Start; otherwise the port the OS assigned to the listener.
 /// </summary>
 public int Port;
 public event Action Changed;
 public event Action<Entry> Message;
 public event Action<string> Status;
 /// <summary>
 /// Asked with the peer fingerprint and epoch when the peer is neither trusted nor auto-trusted;
 /// true accepts the TLS handshake.
 /// </summary>
 public Func<string,int,bool> Confirm;
 /// <summary>
 /// Returns the target folder for an offer; null or whitespace declines it.
 /// </summary>
 public Func<FileOffer,string> ApproveFiles;
 /// <summary>
 /// The own id is the fingerprint of the own certificate; passing false for broadcast turns
 /// Broadcast into a no-op.
 /// </summary>
 public Engine(Options o,X509Certificate2 c,bool broadcast=true){
  allowBroadcast=broadcast;options=o;certificate=c;ownId=Store.Fingerprint(c);online=!o.Offline;
 }
 public string Id{get{return ownId;}}
 public bool Online{get{return online;}}
 /// <summary>
 /// True only while online and the value equals the current epoch. A connection that captured epoch
 /// 3 fails once going offline makes it 4, and it keeps failing after going online again at 5.
 /// </summary>
 public bool AcceptsEpoch(int value){return online&&value==Volatile.Read(ref epoch);}
 /// <summary>
 /// Returns a snapshot array sorted case-insensitively by name, so callers can iterate it without
 /// the lock.
 /// </summary>
 public Peer[] Peers(){
  lock(gate){return peers.Values.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();}
 }
 /// <summary>
 /// Lists each up, non-loopback IPv4 address of this machine with the listener port for manual
 /// connections; offline or before the first port it returns a status text instead.
 /// </summary>
 public string Addresses(){
  if(!online)return"Du bist offline. Es ist kein Empfangsport geöffnet.";
  if(Port==0)return"Die Verbindungsadressen werden nach dem ersten Speichern angezeigt.";
  string[] values=NetworkInterface.GetAllNetworkInterfaces()
   .Where(n=>n.OperationalStatus==OperationalStatus.Up).SelectMany(n=>n.GetIPProperties().UnicastAddresses)
   .Where(u=>u.Address.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(u.Address))
   .Select(u=>u.Address+":"+Port).Distinct().ToArray();
  return values.Length==0?"Zurzeit keine lokale IPv4-Adresse verfügbar.":"Manuelle Verbindung: "+string.Join(", ",values);
 }
 /// <summary>
 /// Port 0 lets the OS choose a free port. The listener is created even when offline so SetOnline
 /// can start it later; SetOnline throws until this has run.
 /// </summary>
 public void Start(){
  listener=new TcpListener(IPAddress.Any,0);
  if(online){
   listener.Start(12);
   Port=((IPEndPoint)listener.LocalEndpoint).Port;
   onlineSignal.Set();
  }
  try{
   udp=new UdpClient(AddressFamily.InterNetwork);
   // Address reuse lets several instances on one machine bind the same discovery port.
   udp.Client.ExclusiveAddressUse=false;
   udp.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
   udp.Client.Bind(new IPEndPoint(IPAddress.Any,DiscoveryPort));udp.EnableBroadcast=true;
  }catch{listener.Stop();throw;}
  Task.Run(new Action(ReceiveAnnouncements));Task.Run(new Action(Accept));Task.Run(new Action(AnnounceLoop));
 }
 static bool Local(IPAddress address){
  if(IPAddress.IsLoopback(address))return true;
  foreach(NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()){
   if(adapter.OperationalStatus!=OperationalStatus.Up)continue;
   foreach(UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses){
    if(unicast.Address.AddressFamily!=AddressFamily.InterNetwork||unicast.IPv4Mask==null)continue;
    byte[] candidate=address.GetAddressBytes(),home=unicast.Address.GetAddressBytes(),mask=unicast.IPv4Mask.GetAddressBytes();
    if(candidate.Length==4&&Enumerable.Range(0,4).All(i=>(candidate[i]&mask[i])==(home[i]&mask[i])))return true;
   }
  }
  return false;
 }
 /// <summary>
 /// Sends the presence JSON with fingerprint, name, port and the current UTC ticks; Observe
 /// compares that time with a later offline notice.
 /// </summary>
 public void Announce(){
  lock(networkGate){
   if(stopped||!online||udp==null)return;
   Broadcast(Encoding.UTF8.GetBytes(Store.Json(new{protocol="VelvoRo1",id=ownId,name=options.Name,port=Port,time=DateTime.UtcNow.Ticks})));
  }
 }
 /// <summary>
 /// Sends to each up IPv4 interface's directed broadcast address, computed as address OR inverted
 /// mask. A host ending 5.9 with mask ending 252.0 gives 7.255. Send errors are ignored so one
 /// failing adapter does not stop the others.
 /// </summary>
 void Broadcast(byte[] bytes){
  if(!allowBroadcast||udp==null)return;
  foreach(NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()){
   if(adapter.OperationalStatus!=OperationalStatus.Up)continue;
   foreach(UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses){
    if(unicast.Address.AddressFamily!=AddressFamily.InterNetwork||unicast.IPv4Mask==null||IPAddress.IsLoopback(unicast.Address))continue;
    byte[] address=unicast.Address.GetAddressBytes(),mask=unicast.IPv4Mask.GetAddressBytes();
    IPAddress broadcast=new IPAddress(Enumerable.Range(0,4).Select(i=>(byte)(address[i]|~mask[i])).ToArray());
    try{udp.Send(bytes,bytes.Length,new IPEndPoint(broadcast,DiscoveryPort));}catch{}
   }
  }
 }
 /// <summary>
 /// The exact bytes signed and verified. Both sides rebuild them from id and time, so the JSON
 /// field order never matters.
 /// </summary>
 static byte[] OfflinePayload(string id,long time){
  return Encoding.UTF8.GetBytes("VelvoRo1\noffline\n"+id+"\n"+time.ToString(CultureInfo.InvariantCulture));
 }
 /// <summary>
 /// The goodbye carries the full certificate, so a receiver can check that the signing key belongs
 /// to the fingerprint claimed as id.
 /// </summary>
 public byte[] OfflineAnnouncement(){
  long time=DateTime.UtcNow.Ticks;
  using(RSA key=certificate.GetRSAPrivateKey())
  return Encoding.UTF8.GetBytes(Store.Json(new{protocol="VelvoRo1",id=ownId,state="offline",time=time,certificate=Convert.ToBase64String(certificate.RawData),signature=Convert.ToBase64String(key.SignData(OfflinePayload(ownId,time),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))}));
 }
 /// <summary>
 /// Rejects a wrong marker or state, a time more than 30 seconds from the local clock in either
 /// direction, a certificate whose fingerprint differs from id, and a bad signature. Missing keys
 /// or parse errors also return false.
 /// </summary>
 public static bool ValidOffline(Dictionary<string,object> d){
  try{
   string id=Convert.ToString(d["id"]);long time=Convert.ToInt64(d["time"]);
   if(Convert.ToString(d["protocol"])!="VelvoRo1"||Convert.ToString(d["state"])!="offline"||Math.Abs(DateTime.UtcNow.Ticks-time)>TimeSpan.FromSeconds(30).Ticks)return false;
   using(X509Certificate2 cert=new X509Certificate2(Convert.FromBase64String(Convert.ToString(d["certificate"])))){
    if(Store.Fingerprint(cert)!=id)return false;
    using(RSA key=cert.GetRSAPublicKey())return key.VerifyData(OfflinePayload(id,time),Convert.FromBase64String(Convert.ToString(d["signature"])),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
   }
  }catch{return false;}
 }
 /// <summary>
 /// The epoch check sits under clientGate, the lock CloseClients takes. A socket is therefore
 /// either added before the close pass sees it, or it is refused because the epoch has already
 /// moved on.
 /// </summary>
 bool Track(TcpClient c,int current){lock(clientGate){if(!AcceptsEpoch(current))return false;clients.Add(c);return true;}}
 void Untrack(TcpClient c){lock(clientGate)clients.Remove(c);}
 void CloseClients(){lock(clientGate){foreach(TcpClient c in clients)try{c.Close();}catch{}clients.Clear();}}
 /// <summary>
 /// Going offline bumps the epoch first so in-flight checks start failing, then stops the listener,
 /// closes sockets, clears peers and broadcasts a signed goodbye. Going online restarts the
 /// listener, possibly on a new port, and announces at once.
 /// </summary>
 public void SetOnline(bool value){lock(networkGate){
  if(stopped||listener==null)throw new InvalidOperationException("Die Netzwerkfunktion ist noch nicht bereit.");
  if(online==value)return;
  Interlocked.Increment(ref epoch);
  if(value){listener.Start(12);Port=((IPEndPoint)listener.LocalEndpoint).Port;online=true;onlineSignal.Set();Announce();}
  else{online=false;onlineSignal.Reset();listener.Stop();CloseClients();Port=0;lock(gate)peers.Clear();try{Broadcast(OfflineAnnouncement());}catch{}}
  if(Changed!=null)Changed();
 }}
 /// <summary>
 /// Each pass announces and drops peers unseen for max(20, Interval*3+5) seconds, which is 20 at an
 /// interval of 5 and 35 at 10. It raises Changed even if nothing was removed, then sleeps in 100
 /// ms slices so a stop is noticed quickly.
 /// </summary>
 void AnnounceLoop(){
  while(!stopped){
   Announce();
   lock(gate){foreach(string id in peers.Where(p=>(DateTime.UtcNow-p.Value.Seen).TotalSeconds>Math.Max(PeerTimeoutSeconds,options.Interval*3+5)).Select(p=>p.Key).ToArray())peers.Remove(id);}
   if(Changed!=null)Changed();
   for(int i=0;i<options.Interval*10&&!stopped;i++)Thread.Sleep(100);
  }
 }
 /// <summary>
 /// Exceptions from receiving or from Observe, such as malformed JSON or missing keys, are
 /// swallowed. The loop ends once stopped, when Dispose closes the socket.
 /// </summary>
 void ReceiveAnnouncements(){
  while(!stopped){
   try{IPEndPoint e=new IPEndPoint(IPAddress.Any,0);byte[] bytes=udp.Receive(ref e);Observe(bytes,e.Address);}
   catch{if(stopped)break;}
  }
 }
 /// <summary>
 /// Only handles datagrams while online, of at most 4096 bytes and from a local subnet. The id must
 /// be 64 hex characters and not the own id.
 /// </summary>
 public void Observe(byte[] bytes,IPAddress address){
  if(!online||bytes.Length>4096||!Local(address))return;
  Dictionary<string,object> d=Store.Parse<Dictionary<string,object>>(Encoding.UTF8.GetString(bytes));
  if(Convert.ToString(d["protocol"])!="VelvoRo1")return;
  string id=Convert.ToString(d["id"]);if(id==ownId||id.Length!=64||id.Any(c=>!Uri.IsHexDigit(c)))return;
  // Cheap checks run before the signature check: ignore notices not newer than the recorded one,
  // and ids that are neither peers nor previously offline. The repeat under the second lock covers
  // another thread recording a newer time, or going offline, during verification.
  object state;if(d.TryGetValue("state",out state)&&Convert.ToString(state)=="offline"){
   long time=Convert.ToInt64(d["time"]);
   long known;bool removed;
   lock(gate){
    if(offlineTimes.TryGetValue(id,out known)&&time<=known)return;
    if(!peers.ContainsKey(id)&&!offlineTimes.ContainsKey(id))return;
   }
   if(!ValidOffline(d))return;
   lock(gate){
    if(!online||offlineTimes.TryGetValue(id,out known)&&time<=known)return;
    offlineTimes[id]=time;removed=peers.Remove(id);
   }
   if(removed&&Changed!=null)Changed();
   return;
  }
  // A presence whose time is not after the last verified offline time is dropped; one without a
  // time field is accepted. The peer entry is replaced whole, with a fresh Seen.
  int port=Convert.ToInt32(d["port"]);if(port<1||port>65535)return;
  lock(gate){if(!online)return;long known;object time;if(offlineTimes.TryGetValue(id,out known)&&d.TryGetValue("time",out time)&&Convert.ToInt64(time)<=known)return;
  peers[id]=new Peer{Id=id,Name=Store.Clean(Convert.ToString(d["name"]),60),Address=address.ToString(),Port=port,Seen=DateTime.UtcNow};}
  if(Changed!=null)Changed();
 }
 /// <summary>
 /// Checks only the validity window and an RSA key of at least 2048 bits; no chain is built, and
 /// identity comes from the fingerprint.
 /// </summary>
 public static bool ValidPeerCertificate(X509Certificate certificate){
  if(certificate==null)return false;
  try{
   using(X509Certificate2 cert=new X509Certificate2(certificate)){
    if(DateTime.Now<cert.NotBefore||DateTime.Now>cert.NotAfter)return false;
    using(RSA key=cert.GetRSAPublicKey())return key!=null&&key.KeySize>=2048;
   }
  }catch{return false;}
 }
 /// <summary>
 /// Serves as the TLS callback on both sides and ignores the policy errors argument. Order: trusted
 /// list, then auto-trust for local addresses, saved to the settings file and rolled back if saving
 /// fails, then Confirm. The epoch is checked again after each slow step, so an answer given after
 /// going offline does not accept.
 /// </summary>
 public bool ValidatePeer(X509Certificate cert,int current,IPAddress address){
  if(!AcceptsEpoch(current)||!ValidPeerCertificate(cert))return false;
  string id=Store.Fingerprint(cert);
  lock(options)if(options.Trusted.ContainsKey(id))return AcceptsEpoch(current);
  if(options.AutoTrustLocal&&address!=null&&Local(address)){
   string name;Peer p;lock(gate)name=peers.TryGetValue(id,out p)?p.Name:"Lokaler Teilnehmer";
   lock(networkGate){
    if(!AcceptsEpoch(current))return false;
    lock(options){
     if(options.Trusted.ContainsKey(id))return true;
     options.Trusted[id]=name;
     try{Store.Atomic("Einstellungen.json",Store.Json(options));return true;}
     catch{options.Trusted.Remove(id);return false;}
    }
   }
  }
  return Confirm!=null&&Confirm(id,current)&&AcceptsEpoch(current);
 }
 /// <summary>
 /// The epoch is read before the blocking accept, so a connection accepted across an offline switch
 /// is rejected. Stopping the listener makes AcceptTcpClient throw; the catch loops back to wait on
 /// onlineSignal.
 /// </summary>
 void Accept(){
  while(!stopped){
   onlineSignal.WaitOne();
   if(stopped)return;
   try{
    int acceptedEpoch=Volatile.Read(ref epoch);
    TcpClient c=listener.AcceptTcpClient();
    if(!AcceptsEpoch(acceptedEpoch)||!Local(((IPEndPoint)c.Client.RemoteEndPoint).Address)||!Track(c,acceptedEpoch)){c.Close();continue;}
    if(Interlocked.Increment(ref active)>8){Interlocked.Decrement(ref active);Untrack(c);c.Close();continue;}
    // The handler always untracks, closes and releases its slot. Errors reach Status only while
    // still online, so disconnects caused by going offline stay silent.
    Task.Run(()=>{try{Handle(c,acceptedEpoch);}catch(Exception ex){if(!stopped&&online&&Status!=null)Status("Eingehende Verbindung nicht angenommen: "+ex.Message);}finally{Untrack(c);c.Close();Interlocked.Decrement(ref active);}});
   }catch{if(stopped)break;}
  }
 }
 /// <summary>
 /// 60 s receive and 15 s send timeouts; Nagle is off so small frames go out immediately.
 /// </summary>
 static void Prepare(TcpClient c){c.ReceiveTimeout=60000;c.SendTimeout=15000;c.NoDelay=true;}
 /// <summary>
 /// Server side: it demands a client certificate, allows only TLS 1.2 and skips revocation checks.
 /// Each connection carries exactly one request frame.
 /// </summary>
 void Handle(TcpClient c,int current){
  if(!AcceptsEpoch(current))throw new InvalidOperationException("Du bist offline.");
  Prepare(c);NetworkStream n=c.GetStream();
  using(SslStream ssl=new SslStream(n,false,(s,cert,chain,err)=>ValidatePeer(cert,current,((IPEndPoint)c.Client.RemoteEndPoint).Address))){
   ssl.ReadTimeout=60000;ssl.WriteTimeout=15000;
   ssl.AuthenticateAsServer(certificate,true,SslProtocols.Tls12,false);
   if(ssl.RemoteCertificate==null)throw new Exception("Keine Rechneridentität.");
   string sender=Store.Fingerprint(ssl.RemoteCertificate);
   Dictionary<string,object> d=Read(ssl);
   string type=Convert.ToString(d["type"]);
   if(type=="file-offer"||type=="voice-offer"){ReceiveFiles(ssl,sender,d,current);return;}
   if(type!="message"&&type!="ring")throw new Exception("Unbekannter Nachrichtentyp.");
   string id=Convert.ToString(d["id"]);
   // The id must parse as a GUID, and the text must be non-blank and at most 8000 characters.
   Guid parsed;if(!Guid.TryParse(id,out parsed))throw new Exception("Ungültige Nachrichtenkennung.");
   string text=Convert.ToString(d["text"]);
   if(string.IsNullOrWhiteSpace(text)||text.Length>8000)throw new Exception("Ungültige Nachrichtenlänge.");
   lock(receiveGate){
    if(!AcceptsEpoch(current))throw new InvalidOperationException("Du bist offline.");
    // The ack below is also sent for duplicates, so a sender whose earlier ack was lost can retry
    // and succeed without a second entry.
    if(!received.Contains(sender+id)){
     Entry entry=new Entry{Id=id,Peer=sender,Name=Store.Clean(Convert.ToString(d["name"]),60),Text=text,Ring=type=="ring",Incoming=true,Time=DateTime.Now,State="Empfangen",Epoch=current};
     if(Message!=null)Message(entry);received.Add(sender+id);
    }
   }
   if(!AcceptsEpoch(current))throw new InvalidOperationException("Du bist offline.");
   Write(ssl,new{type="ack",id=id});
  }
 }
 /// <summary>
 /// When p.Id is known the certificate fingerprint must equal it; with p.Id null, any peer passing
 /// ValidatePeer is accepted, and entry.Peer records the real fingerprint. The task faults unless
 /// an ack with the same id comes back.
 /// </summary>
 public Task Send(Peer p,Entry entry){
  return Task.Run(()=>{
   using(TcpClient c=new TcpClient(AddressFamily.InterNetwork)){
    int current=Volatile.Read(ref epoch);
    if(!Track(c,current))throw new InvalidOperationException("Du bist offline.");
    try{
     IAsyncResult result=c.BeginConnect(p.Address,p.Port,null,null);
     // BeginConnect with an 8 s wait bounds the connect time.
     using(result.AsyncWaitHandle)if(!result.AsyncWaitHandle.WaitOne(8000))throw new Exception("Der Rechner antwortet nicht.");
     c.EndConnect(result);Prepare(c);NetworkStream n=c.GetStream();
     using(SslStream ssl=new SslStream(n,false,(s,cert,chain,err)=>cert!=null&&(p.Id==null||Store.Fingerprint(cert)==p.Id)&&ValidatePeer(cert,current,((IPEndPoint)c.Client.RemoteEndPoint).Address))){
      ssl.ReadTimeout=60000;ssl.WriteTimeout=15000;
      ssl.AuthenticateAsClient("BelbeTra-Chat",new X509CertificateCollection{certificate},SslProtocols.Tls12,false);
      if(!AcceptsEpoch(current))throw new InvalidOperationException("Du bist offline.");
      entry.Peer=Store.Fingerprint(ssl.RemoteCertificate);
      Write(ssl,new{type=entry.Ring?"ring":"message",id=entry.Id,name=options.Name,text=entry.Text});
      Dictionary<string,object> reply=Read(ssl);
      if(Convert.ToString(reply["type"])!="ack"||Convert.ToString(reply["id"])!=entry.Id)throw new Exception("Die Empfangsbestätigung fehlt.");
     }
    }finally{Untrack(c);}
   }
  });
 }
 /// <summary>
 /// Frame format is a 4-byte big-endian length followed by UTF-8 JSON; a 300-byte body gets the
 /// prefix 00 00 01 2C. Oversize bodies throw before anything is written.
 /// </summary>
 public static void Write(Stream stream,object data){
  byte[] bytes=Encoding.UTF8.GetBytes(Store.Json(data));if(bytes.Length>MaximumFrame)throw new Exception("Nachricht zu groß.");
  byte[] prefix=BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length));
  stream.Write(prefix,0,4);stream.Write(bytes,0,bytes.Length);stream.Flush();
 }
 /// <summary>
 /// Stream.Read may return fewer bytes than asked, so it loops; 0 means the peer closed, which
 /// raises EndOfStreamException.
 /// </summary>
 static byte[] Exact(Stream s,int length){
  byte[] bytes=new byte[length];int offset=0;
  while(offset<length){int n=s.Read(bytes,offset,length-offset);if(n==0)throw new EndOfStreamException();offset+=n;}
  return bytes;
 }
 /// <summary>
 /// Lengths below 2, the size of {}, or above MaximumFrame are rejected before allocating. The
 /// strict decoder throws on invalid UTF-8.
 /// </summary>
 public static Dictionary<string,object> Read(Stream stream){
  int length=IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Exact(stream,4),0));
  if(length<2||length>MaximumFrame)throw new InvalidDataException("Ungültige Paketgröße.");
  return Store.Parse<Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(Exact(stream,length)));
 }
 /// <summary>
 /// Runs once. It bumps the epoch, wakes Accept via onlineSignal, closes sockets, sends a signed
 /// goodbye only if it was online, and closing udp and the listener unblocks the receive and accept
 /// loops.
 /// </summary>
 public void Dispose(){
  bool wasOnline;
  lock(networkGate){if(stopped)return;wasOnline=online;Interlocked.Increment(ref epoch);stopped=true;online=false;onlineSignal.Set();CloseClients();if(wasOnline)try{Broadcast(OfflineAnnouncement());}catch{}if(udp!=null)udp.Close();if(listener!=null)listener.Stop();}
 }

 // ---- File transfer ----
 public event Action<FileReceipt> FilesReceived;
 public event Action<FileOutcome> FileResult;
 public event Action<FileProgress> TransferProgress;
 internal bool ReceivingFiles{get{return Volatile.Read(ref receivingFiles)!=0;}}
 /// <summary>
 /// Copies the delegate first, so an unsubscribe on another thread between the check and the call
 /// cannot null it.
 /// </summary>
 void FileReport(FileOffer offer,string text,long bytes){
  Action<FileProgress> callback=TransferProgress;
  if(callback!=null)callback(new FileProgress{Transfer=offer.id,Peer=offer.Sender,Text=text,Bytes=bytes,Total=offer.Total});
 }
 /// <summary>
 /// Uses the peer's reason or the fallback text. RetryAllowed is true unless the peer sent
 /// retry_allowed false; SendFiles carries it into its own exception.
 /// </summary>
 static IOException ResponseError(Dictionary<string,object> reply,string fallback){
  IOException ex=new IOException(reply.ContainsKey("reason")?Convert.ToString(reply["reason"]):fallback);
  ex.Data["RetryAllowed"]=!reply.ContainsKey("retry_allowed")||Convert.ToBoolean(reply["retry_allowed"]);
  return ex;
 }
 /// <summary>
 /// Wire sequence: offer, then accept or decline; per file exactly size raw bytes answered by
 /// file-saved for plain files or file-checked for folders, with an index; then files-complete with
 /// the count, or file-error on failure. Folders are staged and committed at the end, while plain
 /// files are moved into place one by one and stay after a failure.
 /// </summary>
 void ReceiveFiles(SslStream ssl,string sender,Dictionary<string,object> data,int current){
  FileOffer offer=OfferWire.Read(ssl,sender,data);
  TransferFiles.Validate(offer);
  lock(finishedFileOffers)if(finishedFileOffers.Contains(sender+offer.id)){
   Write(ssl,new{type="file-decline",id=offer.id,reason="Diese Sendung wurde bereits empfangen."});return;
  }
  if(Interlocked.CompareExchange(ref receivingFiles,1,0)!=0){
   Write(ssl,new{type="file-decline",id=offer.id,reason="Der Empfänger bearbeitet bereits eine Dateianfrage."});return;
  }
  // partial and stage hold what is still pending; each is set to null once handed over, so the
  // catch and finally delete only leftovers.
  List<string> saved=new List<string>();string partial=null,stage=null,target=null;long saidBytes=0;bool complete=false;FileOutcome outcome=null;
  try{
   if(!AcceptsEpoch(current))throw new IOException("Du bist offline.");
   // ApproveFiles may wait for the user, hence the epoch check right after it.
   target=ApproveFiles==null?null:ApproveFiles(offer);
   if(!AcceptsEpoch(current))throw new IOException("Du bist offline.");
   if(string.IsNullOrWhiteSpace(target)){
    outcome=new FileOutcome{Offer=offer,Success=false,Reason="Annahme abgelehnt oder abgebrochen. Es wurden keine Nutzdaten gespeichert."};
    Write(ssl,new{type="file-decline",id=offer.id,reason=outcome.Reason});return;
   }
   target=Path.GetFullPath(target);Directory.CreateDirectory(target);
   // Free space is checked before accepting, so the sender never streams data that cannot fit.
   TransferFiles.CheckSpace(offer,TransferFiles.FreeSpace(target));
   if(offer.RootFolder!=null){
    stage=TransferFiles.CreateStageFolder(target);
    foreach(string directory in offer.directories)Directory.CreateDirectory(TransferFiles.Inside(stage,directory));
   }
   string receiveRoot=stage??target;
   ssl.ReadTimeout=60000;ssl.WriteTimeout=15000;
   Write(ssl,new{type="file-accept",id=offer.id});
   Stopwatch watch=Stopwatch.StartNew();
   foreach(OfferedFile file in offer.files){
    // Plain files go straight into the target under their bare file name; folder files go to their
    // relative path inside the stage via Inside.
    string folder=offer.RootFolder==null?receiveRoot:Path.GetDirectoryName(TransferFiles.Inside(receiveRoot,file.name));
    // A random temp name with CreateNew fails rather than overwrite an existing file; it stays
    // registered with TransferFiles until it is moved.
    Directory.CreateDirectory(folder);partial=Path.Combine(folder,".belbetra-chat-"+Guid.NewGuid().ToString("N")+".part");TransferFiles.RegisterPartial(partial);
    using(FileStream output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None))
    using(SHA256 hash=SHA256.Create()){
     long left=file.size;byte[] buffer=new byte[MaximumFrame];FileReport(offer,"Empfange "+file.name,saidBytes);
     while(left>0){
      if(!AcceptsEpoch(current))throw new IOException("Die Verbindung wurde beendet.");
      // Reading at most the remaining size keeps the next file's bytes on the stream. A
      // 100000-byte file is read as 65536 bytes, then at most 34464.
      int n=ssl.Read(buffer,0,(int)Math.Min(left,buffer.Length));if(n==0)throw new EndOfStreamException("Dateiübertragung unterbrochen.");
      output.Write(buffer,0,n);hash.TransformBlock(buffer,0,n,null,0);left-=n;saidBytes+=n;
      if(watch.ElapsedMilliseconds>250){FileReport(offer,"Empfange "+file.name+": "+TransferFiles.Size(saidBytes)+" von "+TransferFiles.Size(offer.Total),saidBytes);watch.Restart();}
     }
     hash.TransformFinalBlock(new byte[0],0,0);
     // The hex digest is compared case-insensitively with the offered SHA-256; on mismatch the
     // catch deletes the temp file.
     if(!string.Equals(BitConverter.ToString(hash.Hash).Replace("-",""),file.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Die Prüfsumme stimmt nicht: "+file.name);
     // Flush(true) forces the data to disk before the file is moved.
     output.Flush(true);
    }
    if(!AcceptsEpoch(current))throw new IOException("Die Verbindung wurde beendet.");
    if(offer.Voice)VoiceData.Validate(partial);
    string moved=partial;
    File.SetAttributes(moved,FileAttributes.Normal);
    string destination=TransferFiles.UniqueMove(moved,folder,offer.Voice?Guid.NewGuid().ToString("N")+".wav":Path.GetFileName(file.name));
    // Cleared right after the move so the cleanup cannot delete the moved file.
    partial=null;
    saved.Add(destination);
    TransferFiles.ForgetPartial(moved);
    // Index is zero-based, and the sender compares it with its own count of sent files.
    Write(ssl,new{type=offer.RootFolder==null?"file-saved":"file-checked",id=offer.id,index=saved.Count-1});
   }
   if(!AcceptsEpoch(current))throw new IOException("Die Verbindung wurde beendet.");
   if(stage!=null){
    string destination=TransferFiles.CommitFolder(stage,target,offer.RootFolder);
    // Rewrites staged paths onto the committed folder: stage\a\b.txt becomes destination\a\b.txt,
    // dropping the stage prefix and its separator.
    for(int i=0;i<saved.Count;i++)saved[i]=Path.Combine(destination,saved[i].Substring(stage.Length+1));
    target=destination;stage=null;
   }
   // complete is set before the events, so an exception after this point still reports Success
   // true.
   complete=true;lock(finishedFileOffers)finishedFileOffers.Add(sender+offer.id);
   if(FilesReceived!=null)FilesReceived(new FileReceipt{Offer=offer,Folder=target,Paths=saved.ToArray()});
   Write(ssl,new{type="files-complete",id=offer.id,count=saved.Count});
   outcome=new FileOutcome{Offer=offer,Success=true,Folder=target,Paths=saved.ToArray()};
   FileReport(offer,offer.RootFolder==null?saved.Count+" Datei(en) gespeichert.":"Ordner "+offer.RootFolder+" vollständig gespeichert.",saidBytes);
  }catch(Exception ex){
   outcome=new FileOutcome{Offer=offer,Success=complete,Folder=target,Paths=saved.ToArray(),Reason=ex.GetBaseException().Message};
   bool cleaned=true;
   // cleaned becomes false when a deletion fails; the sender then gets retry_allowed false.
   if(partial!=null){if(TransferFiles.DeletePartial(partial))partial=null;else cleaned=false;}
   if(stage!=null){if(TransferFiles.DeleteStageFolder(stage))stage=null;else cleaned=false;}
   outcome.CleanupComplete=cleaned;
   // Best effort only, since the connection may already be broken.
   try{Write(ssl,new{type="file-error",retry_allowed=cleaned,id=offer.id,reason=offer.RootFolder==null?"Empfang abgebrochen. "+saved.Count+" Datei(en) bereits vollständig gespeichert. "+ex.Message:"Ordnerempfang abgebrochen. Der unvollständige Ordner wird gelöscht. "+ex.Message});}catch{}
   FileReport(offer,offer.RootFolder==null?"Empfang abgebrochen. "+saved.Count+" Datei(en) bereits vollständig gespeichert.":"Ordnerempfang abgebrochen; unvollständiger Ordner wird gelöscht.",saidBytes);
   // Rethrown so the Accept task can report it through Status.
   throw;
  }finally{
   if(partial!=null&&!TransferFiles.DeletePartial(partial))FileReport(offer,"Unvollständige Zwischendatei wird beim nächsten Programmstart erneut bereinigt.",saidBytes);
   if(stage!=null)TransferFiles.DeleteStageFolder(stage);
   // Releases the single-receipt flag; exceptions from FileResult handlers are swallowed.
   Interlocked.Exchange(ref receivingFiles,0);
   if(outcome!=null&&FileResult!=null)try{FileResult(outcome);}catch{}
  }
 }
 /// <summary>
 /// Returns the number of files the receiver confirmed. The cancel registration closes the socket,
 /// which aborts blocked reads and writes. offer.Sender is set to the own id and, after the
 /// handshake, replaced by the receiver fingerprint used in progress reports.
 /// </summary>
 public Task<int> SendFiles(Peer peer,FileOffer offer,CancellationToken cancel){
  return Task.Run(()=>{
   TransferFiles.Validate(offer);offer.Name=options.Name;offer.Sender=ownId;int sent=0;long saidBytes=0;
   using(TcpClient client=new TcpClient(AddressFamily.InterNetwork))
   using(cancel.Register(client.Close)){
    int current=Volatile.Read(ref epoch);
    if(!Track(client,current))throw new IOException("Du bist offline.");
    try{
     cancel.ThrowIfCancellationRequested();
     IAsyncResult result=client.BeginConnect(peer.Address,peer.Port,null,null);
     using(result.AsyncWaitHandle)if(!result.AsyncWaitHandle.WaitOne(8000))throw new IOException("Der Empfänger antwortet nicht.");
     client.EndConnect(result);Prepare(client);
     using(SslStream ssl=new SslStream(client.GetStream(),false,(s,c,chain,error)=>c!=null&&(peer.Id==null||Store.Fingerprint(c)==peer.Id)&&ValidatePeer(c,current,((IPEndPoint)client.Client.RemoteEndPoint).Address))){
      // The 300 s read timeout covers the wait for the user's approval; it drops to 60 s once
      // accepted.
      ssl.ReadTimeout=300000;ssl.WriteTimeout=15000;
      ssl.AuthenticateAsClient("BelbeTra-Chat",new X509CertificateCollection{certificate},SslProtocols.Tls12,false);
      offer.Sender=Store.Fingerprint(ssl.RemoteCertificate);
      if(!AcceptsEpoch(current))throw new IOException("Du bist offline.");
      OfferWire.Write(ssl,offer,options.Name);
      FileReport(offer,"Warte auf Annahme und Zielordner beim Empfänger.",0);
      Dictionary<string,object> accepted=Read(ssl);
      if(Convert.ToString(accepted["id"])!=offer.id)throw new IOException("Ungültige Empfangsantwort.");
      string acceptType=Convert.ToString(accepted["type"]);
      if(acceptType!="file-accept")throw ResponseError(accepted,"Der Empfänger unterstützt diesen Dateiversand noch nicht.");
      ssl.ReadTimeout=60000;
      Stopwatch watch=Stopwatch.StartNew();
      foreach(OfferedFile file in offer.files){
       cancel.ThrowIfCancellationRequested();
       if(!AcceptsEpoch(current))throw new IOException("Du bist offline.");
       using(FileStream input=new FileStream(file.Source,FileMode.Open,FileAccess.Read,FileShare.Read))
       using(SHA256 hash=SHA256.Create()){
        // Size is checked before sending; the hash is computed while sending and compared
        // afterwards.
        if(input.Length!=file.size)throw new IOException("Die Quelldatei wurde seit der Auswahl geändert: "+file.name);
        byte[] buffer=new byte[MaximumFrame];int n;FileReport(offer,"Sende "+file.name,saidBytes);
        while((n=input.Read(buffer,0,buffer.Length))>0){
         cancel.ThrowIfCancellationRequested();if(!AcceptsEpoch(current))throw new IOException("Du bist offline.");
         ssl.Write(buffer,0,n);hash.TransformBlock(buffer,0,n,null,0);saidBytes+=n;
         if(watch.ElapsedMilliseconds>250){FileReport(offer,"Sende "+file.name+": "+TransferFiles.Size(saidBytes)+" von "+TransferFiles.Size(offer.Total),saidBytes);watch.Restart();}
        }
        hash.TransformFinalBlock(new byte[0],0,0);
        if(!string.Equals(BitConverter.ToString(hash.Hash).Replace("-",""),file.sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("Die Quelldatei wurde seit der Prüfung geändert.");
       }
       ssl.Flush();
       Dictionary<string,object> saved=Read(ssl);
       string resultType=Convert.ToString(saved["type"]);
       // Each confirmation must match the expected type, the offer id and an index equal to the
       // files already sent.
       if(resultType!=(offer.RootFolder==null?"file-saved":"file-checked")||Convert.ToString(saved["id"])!=offer.id||Convert.ToInt32(saved["index"])!=sent)throw ResponseError(saved,"Datei nicht bestätigt.");
       sent++;
      }
      Dictionary<string,object> complete=Read(ssl);
      if(Convert.ToString(complete["type"])!="files-complete"||Convert.ToString(complete["id"])!=offer.id||Convert.ToInt32(complete["count"])!=sent)throw ResponseError(complete,"Abschließende Empfangsbestätigung fehlt.");
      FileReport(offer,sent+" Datei(en) beim Empfänger gespeichert.",saidBytes);
      return sent;
     }
    }catch(Exception ex){
     // Folder transfers report zero confirmed files because the receiver deletes its staged folder
     // on failure.
     int confirmed=offer.RootFolder==null?sent:0;
     Exception reported;
     if(!cancel.IsCancellationRequested)reported=new IOException("Dateiversand nicht vollständig bestätigt. "+confirmed+" Datei(en) bestätigt. "+ex.Message,ex);
     else reported=new OperationCanceledException("Dateiversand abgebrochen. "+confirmed+" Datei(en) endgültig bestätigt.",ex,cancel);
     reported.Data["ConfirmedFiles"]=confirmed;
     // Taken from the receiver's response when ResponseError set it; otherwise a retry is allowed.
     reported.Data["RetryAllowed"]=!ex.Data.Contains("RetryAllowed")||Convert.ToBoolean(ex.Data["RetryAllowed"]);
     throw reported;
    }finally{Untrack(client);}
   }
  },cancel);
 }
}
}
