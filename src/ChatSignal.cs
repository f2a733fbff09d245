/*
 * Produces short notification sounds as WAV bytes, either read from embedded resources or
 * synthesized as a two-tone chime, and plays them on a background task. Both play methods share
 * one lock, so sounds play one after another, and any failure, including a missing resource, is
 * swallowed.
 */
using System;
using System.IO;
using System.Media;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace VelvoRo;

public static class ChatSignal
{
    private static readonly object Gate = new object();
    public static byte[] Wave(int direction)
    {
        // Positive selects the online sound, negative the offline one, zero the message sound.
        string name = direction > 0 ? "sound-online" : direction < 0 ? "sound-offline" : "sound-message";
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidOperationException("Der eingebettete Sound fehlt: " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    public static byte[] OwnWave(bool online)
    {
        const int samples = 5733;
        using var memory = new MemoryStream();
        using var w = new BinaryWriter(memory);
        // The header describes 44100 Hz mono 16-bit PCM, and the RIFF size is 36 header bytes plus
        // two bytes per sample.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200);
        w.Write((short)2); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
        for (int i = 0; i < samples; i++)
        {
            // Two 2646-sample tones are separated by a 441-sample gap, so i = 3087 gives offset 0
            // and the second tone ends at sample 5732.
            int n = i < 2646 ? 0 : 1, offset = n == 0 ? i : i - 2646 - 441;
            double sample = 0;
            if (offset >= 0 && offset < 2646)
            {
                // Online rises from 660 to 990 Hz, and offline falls from 990 to 660 Hz.
                double frequency = (n == 0) == online ? 660 : 990;
                // The amplitude ramps linearly over 220 samples at each end of a tone.
                double envelope = Math.Min(1, Math.Min(offset / 220.0, (2645 - offset) / 220.0));
                sample = 9000 * envelope * Math.Sin(2 * Math.PI * frequency * offset / 44100.0);
            }
            w.Write((short)sample);
        }
        return memory.ToArray();
    }

    public static Task PlayOwn(bool online) => Task.Run(() =>
    {
        lock (Gate) { try { using var memory = new MemoryStream(OwnWave(online)); using var player = new SoundPlayer(memory); player.PlaySync(); } catch { } }
    });
    public static Task Play(int direction) => Task.Run(() =>
    {
        lock (Gate) { try { using var memory = new MemoryStream(Wave(direction)); using var player = new SoundPlayer(memory); player.PlaySync(); } catch { } }
    });
}
