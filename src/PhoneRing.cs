/*
 * Watches global keyboard input for five quick taps of a chosen key and plays a ringing sound.
 * RingKey installs a low-level hook and passes each key event, stamped with its own Stopwatch
 * time, to a RingSequence. That RingSequence decides whether the tap sequence is complete, and
 * RingKey then calls trigger. PhoneSignal plays a user-chosen WAV file or an embedded resource,
 * throttled to one call per four seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelvoRo
{
    // Die Zeitpunkte liegen in der Logik, nicht auf dem Hook-Thread. Sie können
    // deterministisch geprüft werden: fünf Taps bis 2 s, Auto-Repeat als einzelner Tap.
    public class RingSequence
    {
        /// <summary>
        /// lastFire starts at -10000, so the first sequence is outside the 5 s cooldown. Right
        /// Control is the default key.
        /// </summary>
        int taps; long first; bool held; long lastFire = -10000; int target = (int)Keys.RControlKey;
        /// <summary>
        /// Returns true on the fifth separate press of the target key within 2000 ms of the first
        /// press, provided nothing fired in the last 5000 ms. Example: presses at 0, 300, 600, 900
        /// and 1200 fire at 1200. Any press before 6200 is then refused.
        /// </summary>
        public bool Key(int vk, bool down, long ms, bool enabled, bool injected, int selectedVk = (int)Keys.RControlKey)
        {
            // Changing the selected key drops a partial count, so taps of the old key never finish
            // a sequence on the new one.
            if (target != selectedVk) { target = selectedVk; taps = 0; held = false; }
            if (!enabled || injected) { taps = 0; held = false; return false; }
            // Pressing any other key breaks the sequence. Releasing another key is ignored.
            if (vk != target) { if (down) { taps = 0; held = false; } return false; }
            if (!down) { held = false; return false; }
            // held is cleared only by a key-up of the target key, so repeated down messages while
            // it is held count once.
            if (held) return false;
            held = true;
            // Presses inside the cooldown are swallowed and reset the count, so a new sequence can
            // only start 5 s after the last fire.
            if (ms - lastFire < 5000) { taps = 0; return false; }
            // The window runs from the first tap. For taps at 0 and 2100 ms, the second tap
            // becomes the new first tap with a count of 1.
            if (taps == 0 || ms - first > 2000) { taps = 0; first = ms; }
            if (++taps < 5) return false;
            taps = 0; lastFire = ms; return true;
        }
    }

    // Globaler Tastatur-Hook: fünf Taps der gewählten Taste lösen den Telefonruf aus.
    public sealed class RingKey : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        struct Data { public uint vk, scan, flags, time; public UIntPtr extra; }
        delegate IntPtr HookProc(int n, IntPtr w, IntPtr l);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr module, uint thread);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr h, int n, IntPtr w, IntPtr l);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern IntPtr GetModuleHandle(string name);
        readonly HookProc callback;
        IntPtr handle;
        public RingKey(Func<bool> enabled, Func<int> selectedKey, Action trigger, Action<int, bool, bool> observe = null)
        {
            // The delegate is kept in a readonly field so it is not collected while the native
            // hook still calls it.
            callback = (n, w, l) => {
                if (n >= 0) {
                    try {
                        int msg = w.ToInt32();
                        // These are the key-down and key-up messages, plus their system-key
                        // variants such as presses with Alt held.
                        if (msg == 256 || msg == 260 || msg == 257 || msg == 261) {
                            var data = (Data)Marshal.PtrToStructure(l, typeof(Data));
                            // Flag bit 0x10 marks input injected by software, which RingSequence
                            // treats as a reset.
                            bool down = msg == 256 || msg == 260, injected = (data.flags & 0x10) != 0;
                            if (observe != null) observe((int)data.vk, down, injected);
                            if (sequence.Key((int)data.vk, down, clock.ElapsedMilliseconds, enabled(), injected, selectedKey()))
                                trigger();
                        }
                    } catch { }
                }
                // Every event is passed on, and exceptions are swallowed before this point, so the
                // hook never blocks or drops keys.
                return CallNextHookEx(handle, n, w, l);
            };
            // Hook id 13 is the low-level keyboard hook. Thread 0 makes it cover the whole
            // desktop.
            handle = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0);
            if (handle == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                "Telefonruf-Tastenkürzel konnte nicht registriert werden.");
        }
        /// <summary>
        /// Safe to call repeatedly, because the handle is zeroed after unhooking.
        /// </summary>
        public void Dispose() { if (handle != IntPtr.Zero) { UnhookWindowsHookEx(handle); handle = IntPtr.Zero; } }

        /// <summary>
        /// Field initializers run before the constructor body, so sequence and clock exist before
        /// the callback can be invoked.
        /// </summary>
        readonly RingSequence sequence = new RingSequence();
        readonly Stopwatch clock = Stopwatch.StartNew();
    }

    public static class PhoneSignal
    {
        static readonly object gate = new object(); static DateTime last = DateTime.MinValue;
        public static byte[] Wave()
        {
            // Reads the embedded sound into a new array on each call and throws if the resource is
            // absent.
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("sound-phone"))
            using (var output = new MemoryStream())
            {
                if (input == null) throw new InvalidOperationException("Telefonklingeln fehlt.");
                input.CopyTo(output);
                return output.ToArray();
            }
        }
        public static Task Play(string customFile)
        {
            // The timestamp is checked and set under one lock, so concurrent callers within 4 s
            // get a completed task and no sound.
            lock (gate) { if ((DateTime.UtcNow - last).TotalSeconds < 4) return Task.FromResult(0); last = DateTime.UtcNow; }
            return Task.Run(() => {
                if (!string.IsNullOrWhiteSpace(customFile))
                {
                    try
                    {
                        var f = new FileInfo(customFile);
                        // 2L << 20 is 2,097,152 bytes. Missing or larger files fall through to the
                        // built-in sound.
                        if (f.Exists && f.Length <= 2L << 20)
                        {
                            // The return skips the fallback only after the custom file played. Any
                            // exception while loading or playing it falls through to the embedded
                            // sound.
                            using (var player = new System.Media.SoundPlayer(customFile)) { player.Load(); player.PlaySync(); }
                            return;
                        }
                    }
                    catch { }
                }
                using (var data = new MemoryStream(Wave()))
                using (var player = new System.Media.SoundPlayer(data)) { player.PlaySync(); }
            });
        }
    }
}
