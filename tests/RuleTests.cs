/*
 * Checks rules that need no network: the clamping of loaded settings, the preview duration range,
 * the key detectors RingSequence and VoiceHold, the voice WAVE and offer limits, and the HTML
 * built for help pages. The key detectors are fed millisecond timestamps directly, so timing is
 * simulated and exact. Each Key call passes a key code, down or up, the time and two flags, the
 * fifth being set for injected input. Settings are written as raw JSON before Store.Load, so
 * out-of-range values reach the loader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VelvoRo.Tests
{
    public class RuleTests
    {
        [Fact]
        public void StoreLoadClampsValuesAndRejectsAMissingTrustedMap()
        {
            Support.NewRoot();
            // Interval 0 is raised to 2, and VisualPreviewSeconds 99 is lowered to 30.
            File.WriteAllText(Path.Combine(Store.Root, "Einstellungen.json"), "{\"Name\":\"Anna\",\"Interval\":0,\"VisualPreviewSeconds\":99,\"Trusted\":{}}");
            Options options = Store.Load();
            Assert.Equal(2, options.Interval);
            Assert.Equal(30, options.VisualPreviewSeconds);
            // Interval 90 is lowered to 60, so Interval is kept between 2 and 60.
            File.WriteAllText(Path.Combine(Store.Root, "Einstellungen.json"), "{\"Name\":\"Anna\",\"Interval\":90,\"Trusted\":{}}");
            Assert.Equal(60, Store.Load().Interval);
            // A null Trusted map makes Load throw rather than start with an empty map.
            File.WriteAllText(Path.Combine(Store.Root, "Einstellungen.json"), "{\"Name\":\"Anna\",\"Trusted\":null}");
            Assert.Throws<Exception>(() => Store.Load());
        }

        [Fact]
        public void VisualPreviewSecondsStayWithinOneToThirty()
        {
            Assert.Equal(1, VisualPreview.Seconds(0));
            Assert.Equal(30, VisualPreview.Seconds(31));
            Assert.Equal(7, VisualPreview.Seconds(7));
        }

        [Fact]
        public void RingSequenceFiresOnFiveTapsWithinTwoSeconds()
        {
            var sequence = new RingSequence();
            // A tap is key 163 down, then up 50 ms later; only the result of the down call is
            // returned.
            Func<long, bool> tap = ms => { bool fired = sequence.Key(163, true, ms, true, false); sequence.Key(163, false, ms + 50, true, false); return fired; };
            // The first four taps, from 0 to 1200 ms, do not fire.
            Assert.False(tap(0) || tap(400) || tap(800) || tap(1200));
            // The fifth tap, 1600 ms after the first, completes five taps within two seconds and
            // fires.
            Assert.True(tap(1600));
            // Within five seconds of a ring every tap is discarded.
            Assert.False(tap(2000) || tap(2200) || tap(2400) || tap(2600) || tap(2800));
            // Taps spread over more than two seconds start a new window.
            Assert.False(tap(10000) || tap(10500) || tap(11000) || tap(11500) || tap(12100));
        }

        [Fact]
        public void RingSequenceCountsAutoRepeatOnceAndResetsOnOtherKeysAndInjectedInput()
        {
            var sequence = new RingSequence();
            // Key 163 is held down: the first down and nine auto-repeat downs every 30 ms count as
            // a single tap.
            Assert.False(sequence.Key(163, true, 0, true, false));
            for (int i = 1; i < 10; i++) Assert.False(sequence.Key(163, true, i * 30, true, false));
            // The release at 400 ends the first tap, and the loop adds taps at 500, 600 and 700,
            // making four.
            sequence.Key(163, false, 400, true, false);
            for (int i = 1; i < 4; i++) { sequence.Key(163, true, 400 + i * 100, true, false); sequence.Key(163, false, 450 + i * 100, true, false); }
            // Another key breaks the sequence just before the fifth tap.
            sequence.Key(65, true, 900, true, false);
            // The down at 950 would be the fifth tap, but key 65 at 900 reset the count, so
            // nothing fires.
            Assert.False(sequence.Key(163, true, 950, true, false));
            var injected = new RingSequence();
            // Five taps flagged as injected never fire.
            for (int i = 0; i < 5; i++) { Assert.False(injected.Key(163, true, i * 100, true, true)); injected.Key(163, false, i * 100 + 50, true, true); }
            Assert.False(injected.Key(162, true, 0, true, false));
        }

        [Fact]
        public void VoiceDataAcceptsOnlyItsOwnWaveLayoutAndLimits()
        {
            // Two bytes short of MinBytes is refused.
            Assert.Throws<InvalidDataException>(() => VoiceData.Wave(new byte[VoiceData.MinBytes - 2]));
            // MinBytes plus one is refused as well, so being above the minimum is not enough on
            // its own.
            Assert.Throws<InvalidDataException>(() => VoiceData.Wave(new byte[VoiceData.MinBytes + 1]));
            // Two bytes beyond MaxSeconds of audio is refused.
            Assert.Throws<InvalidDataException>(() => VoiceData.Wave(new byte[VoiceData.BytesPerSecond * VoiceData.MaxSeconds + 2]));
            // One second of silence is wrapped into a WAVE file, and Validate reports exactly 1.0
            // second for it.
            byte[] wave = VoiceData.Wave(new byte[VoiceData.BytesPerSecond]);
            Assert.Equal(1.0, VoiceData.Validate(new MemoryStream(wave)));
            // Offset 22 is the channel-count field of the standard 44-byte WAVE header; setting it
            // to 2 breaks the expected layout, and Validate refuses the file.
            wave[22] = 2;
            Assert.Throws<InvalidDataException>(() => VoiceData.Validate(new MemoryStream(wave)));
            // A VoiceFile name that climbs out of its folder is refused.
            Assert.Throws<InvalidDataException>(() => VoiceData.EntryPath(new Entry { VoiceFile = "..\\..\\Einstellungen" }));
            // A name of 32 hex digits maps to a path that ends in that name plus .wav.
            Assert.EndsWith(Guid.Empty.ToString("N") + ".wav", VoiceData.EntryPath(new Entry { VoiceFile = Guid.Empty.ToString("N") }));
        }

        [Fact]
        public void VoiceOfferMustBeOneWaveWithinTheSizeLimits()
        {
            Func<long, string, FileOffer> offer = (size, name) => new FileOffer { id = "x", Voice = true, files = new[] { new OfferedFile { name = name, size = size, sha256 = new string('0', 64) } } };
            // 44 header bytes plus MinBytes of audio is the smallest size accepted; one byte less
            // fails.
            VoiceData.ValidateOffer(offer(44 + VoiceData.MinBytes, "a.wav"));
            Assert.Throws<InvalidDataException>(() => VoiceData.ValidateOffer(offer(43 + VoiceData.MinBytes, "a.wav")));
            // A size over MaxBytes, or a name that does not end in .wav, is refused.
            Assert.Throws<InvalidDataException>(() => VoiceData.ValidateOffer(offer(VoiceData.MaxBytes + 1, "a.wav")));
            Assert.Throws<InvalidDataException>(() => VoiceData.ValidateOffer(offer(44 + VoiceData.MinBytes, "a.exe")));
        }

        [Fact]
        public void VoiceHoldFiresOnceAfterTheDelayAndIsBlockedByOtherKeys()
        {
            var hold = new VoiceHold();
            // Ready(now, delay) reports once key 162 has been held for delay ms; at 1000 ms of a
            // 2000 ms delay, it is not ready yet.
            hold.Key(162, true, 0, true, false);
            Assert.False(hold.Ready(1000, 2000));
            // The auto-repeat down at 500 does not restart the hold, so at 2000 ms it is ready;
            // had it restarted, only 1500 ms would have passed.
            hold.Key(162, true, 500, true, false);
            Assert.True(hold.Ready(2000, 2000));
            // It fires only once per hold.
            Assert.False(hold.Ready(3000, 2000));
            hold.Key(162, false, 3100, true, false);
            hold.Key(163, true, 4000, true, false);
            // After the release, a down of 163 followed by a down of 65 sets Blocked, and no later
            // Ready fires.
            hold.Key(65, true, 4100, true, false);
            Assert.True(hold.Blocked);
            Assert.False(hold.Ready(7000, 2000));
            var ineligible = new VoiceHold();
            // A down whose fourth argument is false never starts a hold.
            ineligible.Key(163, true, 0, false, false);
            Assert.False(ineligible.Ready(5000, 2000));
        }

        [Fact]
        public void DocumentPagesEscapeTheTextAndMakeHeadings()
        {
            // The input holds markup, an ampersand, a short first line and bullet lines starting
            // with •.
            string page = DocumentPages.Build("Hilfe <b>", "Kurz\r\n<script>alert(1)</script> & mehr.\r\n\r\n• eins\r\n• zwei", false);
            Assert.DoesNotContain("<script>", page);
            // Markup and ampersands come out HTML-escaped.
            Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt; &amp; mehr.", page);
            // The short opening line becomes an h2 heading, and the bullet lines become list
            // items.
            Assert.Contains("<h2>Kurz</h2>", page);
            Assert.Contains("<li>zwei</li>", page);
            // With the third argument true, a line starting with Version becomes a heading.
            Assert.Contains("<h2>Version 0.6.16</h2>", DocumentPages.Build("Versionen", "Version 0.6.16\r\nNeu.", true));
        }
    }
}
