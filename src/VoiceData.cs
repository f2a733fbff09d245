/*
 * Handles push-to-talk voice messages stored as 16 kHz, 16-bit mono PCM WAV files lasting 0.25
 * seconds to two minutes. VoiceHold turns raw key events into one trigger after a Control key has
 * been held alone long enough. VoiceRecorder captures microphone audio through winmm and is
 * drained by repeated Poll calls. Finish then passes the PCM to VoiceData.Wave, which adds a
 * 44-byte header. Validate and ValidateOffer check stored or offered files against the same
 * limits, and EntryPath maps a saved entry to its file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace VelvoRo {
 public static class VoiceData {
  /// <summary>
  /// With Rate 16000, BytesPerSecond is 32000 and MinBytes is 8000 (a quarter second). MaxBytes is
  /// 3,840,044: two minutes of PCM plus the 44-byte header.
  /// </summary>
  public const int Rate=16000, BytesPerSecond=Rate*2, MaxSeconds=120, MinBytes=BytesPerSecond/4, MaxBytes=BytesPerSecond*MaxSeconds+44;
  public static string Folder=>Path.Combine(Store.Root,"Sprachnachrichten");

  public static void ValidateOffer(FileOffer offer){
   // Only offers flagged as voice are checked. They must be exactly one .wav file with no folders,
   // sized from the header plus a quarter second up to MaxBytes.
   if(offer.Voice&&(offer.RootFolder!=null||offer.directories.Length!=0||offer.files.Length!=1||offer.files[0].size<44+MinBytes||offer.files[0].size>MaxBytes||!offer.files[0].name.EndsWith(".wav",StringComparison.OrdinalIgnoreCase)))
    throw new InvalidDataException("Ungültige Sprachnachricht (höchstens zwei Minuten PCM-Audio).");
  }

  public static byte[] Wave(byte[] pcm){
   // Odd lengths are rejected because each 16-bit sample takes two bytes.
   if(pcm.Length<MinBytes||pcm.Length>BytesPerSecond*MaxSeconds||pcm.Length%2!=0)throw new InvalidDataException("Die Aufnahme muss zwischen 0,25 Sekunden und zwei Minuten lang sein.");
   using(var m=new MemoryStream())using(var w=new BinaryWriter(m)){
    // The RIFF size counts everything after the first eight bytes, so 8000 bytes of PCM give a
    // field of 8036 in an 8044-byte file.
    w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(pcm.Length+36);
    w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);w.Write((short)1);w.Write((short)1);w.Write(Rate);w.Write(BytesPerSecond);w.Write((short)2);w.Write((short)16);
    w.Write(System.Text.Encoding.ASCII.GetBytes("data"));w.Write(pcm.Length);w.Write(pcm);return m.ToArray();
   }
  }

  public static double Validate(string path){
   using(var f=File.OpenRead(path))return Validate(f);
  }
  public static double Validate(Stream s){
   if(s.Length<44+MinBytes||s.Length>MaxBytes)throw new InvalidDataException("Ungültige Audiogröße.");
   using(var r=new BinaryReader(s,System.Text.Encoding.ASCII,true)){
    // Reads the header back field by field and accepts only the exact layout that Wave writes,
    // with no extra chunks.
    if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(4))!="RIFF"||r.ReadUInt32()!=s.Length-8||System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="WAVEfmt "||r.ReadInt32()!=16||r.ReadInt16()!=1||r.ReadInt16()!=1||r.ReadInt32()!=Rate||r.ReadInt32()!=BytesPerSecond||r.ReadInt16()!=2||r.ReadInt16()!=16||System.Text.Encoding.ASCII.GetString(r.ReadBytes(4))!="data")throw new InvalidDataException("Nicht unterstütztes Sprachformat.");
    // The data chunk must fill the rest of the stream. The result is in seconds, so 8000 bytes
    // give 0.25.
    int n=r.ReadInt32();if(n!=s.Length-44||n%2!=0)throw new InvalidDataException("Unvollständige Audiodaten.");
    return n/(double)BytesPerSecond;
   }
  }

  public static string EntryPath(Entry entry){
   // A null entry, or a VoiceFile that is not a GUID, throws. The file name is the GUID written as
   // 32 hex digits without hyphens.
   Guid id;if(entry==null||!Guid.TryParse(entry.VoiceFile,out id))throw new InvalidDataException("Die gespeicherte Sprachnachricht fehlt.");
   return Path.Combine(Folder,id.ToString("N")+".wav");
  }
 }

 /// <summary>
 /// Fires once when a Control key is pressed alone and stays down for the delay given to Ready.
 /// Another key, an ineligible moment or Cancel blocks it until every Control key is released.
 /// </summary>
 public class VoiceHold {
  readonly System.Collections.Generic.HashSet<int>keys=new System.Collections.Generic.HashSet<int>();
  long since;bool armed,fired,blocked;
  public bool Held=>keys.Contains((int)Keys.LControlKey)||keys.Contains((int)Keys.RControlKey);
  public void Key(int vk,bool down,long now,bool eligible,bool injected){
   if(injected)return;
   // A repeated down event for a key already held returns early, so auto-repeat neither re-arms
   // nor restarts the timer.
   if(down){if(!keys.Add(vk))return;}else keys.Remove(vk);
   bool ctrl=vk==(int)Keys.LControlKey||vk==(int)Keys.RControlKey;
   if(!ctrl&&down){armed=false;blocked=true;}
   // Releasing the last Control key clears all state, and this is the only way out of a block.
   if(!Held){armed=fired=blocked=false;return;}
   if(!eligible){armed=false;blocked=true;return;}
   // Arming needs Control to be the only key down. If a non-Control key is also held, the press
   // blocks instead; both Control keys together do neither.
   if(ctrl&&down&&!armed&&!fired&&!blocked){
    if(keys.Count==1){since=now;armed=true;}
    else if(keys.AnyNonControl())blocked=true;
   }
  }
  public bool Ready(long now,int delay){
   // Fires at most once per hold, because fired stays set until Control is released. With since
   // 1000 and delay 400, a call at 1400 returns true.
   if(armed&&!fired&&!blocked&&Held&&now-since>=delay){armed=false;fired=true;return true;}
   return false;
  }
  public bool Blocked=>blocked;
  /// <summary>
  /// Leaves blocked set while Control is still held, so the same hold cannot re-arm.
  /// </summary>
  public void Cancel(){armed=false;blocked=Held;}
 }
 static class VoiceKeys{
  public static bool AnyNonControl(this System.Collections.Generic.HashSet<int>keys){foreach(int k in keys)if(k!=(int)Keys.LControlKey&&k!=(int)Keys.RControlKey)return true;return false;}
 }

 /// <summary>
 /// Opens the default input device with no callback. The owner must call Poll regularly to move
 /// filled buffers into memory, then Finish to stop.
 /// </summary>
 public sealed class VoiceRecorder:IDisposable {
  [StructLayout(LayoutKind.Sequential,Pack=2)] struct Format{public ushort tag,channels;public uint rate,average;public ushort align,bits,extra;}
  struct Header{public IntPtr data;public uint length,recorded;public UIntPtr user;public uint flags,loops;public IntPtr next;public UIntPtr reserved;}
  [DllImport("winmm.dll")] static extern uint waveInOpen(out IntPtr h,uint device,ref Format format,IntPtr callback,IntPtr instance,uint flags);
  [DllImport("winmm.dll")] static extern uint waveInPrepareHeader(IntPtr h,IntPtr header,uint size);
  [DllImport("winmm.dll")] static extern uint waveInAddBuffer(IntPtr h,IntPtr header,uint size);
  [DllImport("winmm.dll")] static extern uint waveInStart(IntPtr h);
  [DllImport("winmm.dll")] static extern uint waveInReset(IntPtr h);
  [DllImport("winmm.dll")] static extern uint waveInUnprepareHeader(IntPtr h,IntPtr header,uint size);
  [DllImport("winmm.dll")] static extern uint waveInClose(IntPtr h);
  static void Check(uint code){if(code!=0)throw new IOException("Das Windows-Standardmikrofon konnte nicht verwendet werden (Audiofehler "+code+"). Bitte Mikrofon und Windows-Mikrofonfreigabe für Desktop-Apps prüfen.");}
  IntPtr handle;bool stopped;int next;
  readonly System.Collections.Generic.List<IntPtr>headers=new System.Collections.Generic.List<IntPtr>();
  readonly MemoryStream pcm=new MemoryStream();
  readonly uint headerSize=(uint)Marshal.SizeOf(typeof(Header));
  public VoiceRecorder(){
   try{
    Format f=new Format{tag=1,channels=1,rate=(uint)VoiceData.Rate,average=(uint)VoiceData.BytesPerSecond,align=2,bits=16};
    Check(waveInOpen(out handle,uint.MaxValue,ref f,IntPtr.Zero,IntPtr.Zero,0));
    // Queues eight quarter-second buffers of 8000 bytes each before starting. Any failure disposes
    // what was allocated and rethrows.
    for(int i=0;i<8;i++){
     IntPtr data=Marshal.AllocHGlobal(VoiceData.BytesPerSecond/4),h=Marshal.AllocHGlobal((int)headerSize);
     Marshal.StructureToPtr(new Header{data=data,length=(uint)(VoiceData.BytesPerSecond/4)},h,false);headers.Add(h);
     Check(waveInPrepareHeader(handle,h,headerSize));Check(waveInAddBuffer(handle,h,headerSize));
    }
    Check(waveInStart(handle));
   }catch{Dispose();throw;}
  }
  public int Bytes=>(int)pcm.Length;
  public bool Poll(){
   if(stopped)return false;
   for(int i=0;i<headers.Count;i++){
    IntPtr p=headers[next];Header h=(Header)Marshal.PtrToStructure(p,typeof(Header));
    // Flag bit 1 marks a buffer the driver has filled. The scan starts at next and stops at the
    // first unfinished buffer, so audio is appended in ring order.
    if((h.flags&1)==0)break;
    Append(h);h.recorded=0;Marshal.StructureToPtr(h,p,false);Check(waveInAddBuffer(handle,p,headerSize));next=(next+1)%headers.Count;
   }
   // Returns true once 3,840,000 bytes (two minutes) are stored; Append drops anything later.
   return pcm.Length>=VoiceData.BytesPerSecond*VoiceData.MaxSeconds;
  }
  /// <summary>
  /// Copies at most what still fits under two minutes, rounded down to whole samples.
  /// </summary>
  void Append(Header h){int n=(int)Math.Min((long)h.recorded,VoiceData.BytesPerSecond*VoiceData.MaxSeconds-pcm.Length);n-=n%2;if(n<=0)return;byte[]b=new byte[n];Marshal.Copy(h.data,b,0,n);pcm.Write(b,0,n);}
  public byte[] Finish(){
   if(!stopped){
    // Resetting returns partly filled buffers as done. They are appended starting at next so the
    // final audio stays in order.
    Check(waveInReset(handle));
    for(int i=0;i<headers.Count;i++){IntPtr p=headers[(next+i)%headers.Count];Header h=(Header)Marshal.PtrToStructure(p,typeof(Header));if((h.flags&1)!=0)Append(h);}
    stopped=true;
   }
   // Wave throws if less than a quarter second was captured.
   return VoiceData.Wave(pcm.ToArray());
  }
  public void Dispose(){
   if(handle!=IntPtr.Zero){waveInReset(handle);foreach(var p in headers){var h=(Header)Marshal.PtrToStructure(p,typeof(Header));waveInUnprepareHeader(handle,p,headerSize);Marshal.FreeHGlobal(h.data);Marshal.FreeHGlobal(p);}headers.Clear();waveInClose(handle);handle=IntPtr.Zero;}
   stopped=true;pcm.Dispose();
  }
 }
}
namespace VelvoRo {
 static class TaskExtensions{
  /// <summary>
  /// Lets the task run on; a fault is observed so it never surfaces as an unobserved exception.
  /// </summary>
  public static void Ignore(this System.Threading.Tasks.Task task){task.ContinueWith(t=>{var ignored=t.Exception;},System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);}
 }
}
