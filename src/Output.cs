/*
 * Routes chat, phone and presence announcements to the JAWS or NVDA screen reader, or to the
 * Windows speech voice, and to braille. The constructor creates a SAPI voice, and the JAWS object
 * is created later, the first time JAWS is seen running. Each public announcer may first play a
 * signal, then calls SayRoutes, which checks again on each call which screen readers are running.
 * Dispose sets a flag that is checked after each awaited signal, so announcements still waiting on
 * a tone stay silent.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Media;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;

namespace VelvoRo {
    public class Output : IDisposable {
        private readonly Options options;

        /// <summary>
        /// Both are late-bound COM objects; either stays null when creation fails, which disables
        /// that route.
        /// </summary>
        private dynamic sapi, jaws;
        private bool disposed;
        public Output(Options o) {
            options = o;
            // An unregistered ProgID makes CreateInstance throw, and the empty catch leaves sapi
            // null.
            try {
                Type sapiType = Type.GetTypeFromProgID("SAPI.SpVoice");
                sapi = Activator.CreateInstance(sapiType);
            } catch {}
        }
        /// <summary>
        /// async void, so callers cannot await completion; disposed is read after the tone because
        /// Dispose may run while it plays.
        /// </summary>
        public async void Say(string text) {
            if(options.Tone) await ChatSignal.Play(0);
            if(!disposed) SayRoutes(text, options.Speech, options.Braille);
        }
        public async void Phone() {
            await PhoneSignal.Play(options.RingFile);
        }
        public async void OwnState(bool online) {
            if(options.PeerTones) await ChatSignal.PlayOwn(online);
            if(!disposed) SayRoutes(online ? "Du bist jetzt online." : "Du bist jetzt offline.", options.PeerSpeech, options.PeerBraille);
        }

        public async void Peers(Peer[] online, Peer[] offline) {
            if(options.PeerTones) {
                if(online.Length > 0) await ChatSignal.Play(1);
                if(offline.Length > 0) await ChatSignal.Play(-1);
            }
            if(!disposed) {
                foreach(Peer p in online) SayRoutes(p.Name + " ist online gekommen.", options.PeerSpeech, options.PeerBraille);
                foreach(Peer p in offline) SayRoutes(p.Name + " ist offline.", options.PeerSpeech, options.PeerBraille);
            }
        }
        /// <summary>
        /// Speech is tried in the order JAWS, NVDA, then SAPI. "Windows-Stimme" skips both screen
        /// readers, "JAWS" or "NVDA" allows only that one, and "Automatisch" tries both.
        /// </summary>
        private void SayRoutes(string text, bool speech, bool braille) {
            if(!speech && !braille) return;
            bool jawsRunning = Process.GetProcessesByName("jfw").Length > 0;
            bool nvdaRunning = false;
            try { nvdaRunning = nvdaController_testIfRunning() == 0; } catch {}

            if(jawsRunning && jaws == null) {
                try {
                    Type jawsType = Type.GetTypeFromProgID("FreedomSci.JawsApi");
                    jaws = Activator.CreateInstance(jawsType);
                } catch {}
            }

            bool spoken = false;
            if(speech && options.Output != "Windows-Stimme") {
                if(jawsRunning && jaws != null && (options.Output == "Automatisch" || options.Output == "JAWS")) {
                    // A false result or an exception leaves spoken false, so NVDA gets its turn.
                    try { spoken = Convert.ToBoolean(jaws.SayString(text, false)); } catch {}
                }
                if(!spoken) {
                    // Fallback: JAWS ist nicht verfügbar oder soll nicht verwendet werden
                    if(nvdaRunning && (options.Output == "Automatisch" || options.Output == "NVDA"))
                        try { spoken = nvdaController_speakText(text) == 0; } catch {}
                }
            }
            // Also reached when options.Output is "Windows-Stimme", because spoken was never set.
            if(speech && !spoken && sapi != null) {
                try { sapi.Speak(text, 1); } catch {} // SVSFlagsAsync
            }
            // Braille ignores options.Output: JAWS is used when available, otherwise NVDA.
            if(braille) {
                if(jawsRunning && jaws != null) {
                    // The text is embedded in a quoted script call, so double quotes become single
                    // quotes and line breaks become spaces.
                    try { jaws.RunFunction("BrailleString(\"" + text.Replace("\"", "'").Replace("\r", " ").Replace("\n", " ") + "\")"); } catch {}
                } else if(nvdaRunning) try { nvdaController_brailleMessage(text); } catch {}
            }
        }
        public void Dispose() {
            disposed = true;
            if(sapi != null) Marshal.ReleaseComObject(sapi);
            if(jaws != null) Marshal.ReleaseComObject(jaws);
        }
        public void Notice(string text) {
            if(!disposed) SayRoutes(text, true, options.Braille);
        }
        public void VoiceBraille(string text) {
            if(!disposed) SayRoutes(text, false, options.Braille);
        }
        public void StopVoiceSpeech() {
            try { if(sapi != null) sapi.Speak("", 3); } catch {} // SVSFlagsAsync | SVSFPurgeBeforeSpeak
            try { if(jaws != null) jaws.SayString("", true); } catch {}
            try { if(nvdaController_testIfRunning() == 0) nvdaController_cancelSpeech(); } catch {}
        }
	/// <summary>
	/// Speaks, then waits roughly until speech ends. NVDA, and also JAWS, gives no completion
	/// signal here, so the wait is estimated: 100 characters give 100*95+800 = 10300 ms, capped at
	/// 15000, but never below VoiceAnnouncementPause. Otherwise SAPI is polled every 50 ms for at
	/// most 400 rounds, about 20 s.
	/// </summary>
	public async Task VoiceNotice(string text, System.Threading.CancellationToken token) {
		if(disposed) return;
		SayRoutes(text, true, options.Braille);
		// JAWS counts only when options.Output permits it, and it then takes the same timed wait
		// as NVDA.
		bool jawsRunning = options.Output != "Windows-Stimme" && options.Output != "NVDA" && Process.GetProcessesByName("jfw").Length > 0;
		bool nvdaRunning = jawsRunning;
		if(!nvdaRunning && options.Output != "Windows-Stimme" && options.Output != "JAWS") try { nvdaRunning = nvdaController_testIfRunning() == 0; } catch {}
		if(nvdaRunning) {
			await Task.Delay(Math.Max(options.VoiceAnnouncementPause, Math.Min(15000, text.Length * 95 + 800)), token);
		} else if(sapi != null) {
			for(int i = 0; i < 400; i++) {
				token.ThrowIfCancellationRequested();
				if(disposed) break;
				bool done = true;
				// An exception leaves done true, which ends the polling.
				try { done = Convert.ToBoolean(sapi.WaitUntilDone(0)); } catch {}
				if(done) break;
				await Task.Delay(50, token);
			}
		}
	}
        /// <summary>
        /// The NVDA controller calls return 0 on success, and a missing DLL throws, which the
        /// callers' catches absorb.
        /// </summary>
        [DllImport("nvdaControllerClient.dll", CharSet = CharSet.Unicode)] private static extern int nvdaController_speakText(string text);
        [DllImport("nvdaControllerClient.dll", CharSet = CharSet.Unicode)] private static extern int nvdaController_brailleMessage(string text);
        [DllImport("nvdaControllerClient.dll")] private static extern int nvdaController_testIfRunning();
        [DllImport("nvdaControllerClient.dll")] private static extern int nvdaController_cancelSpeech();
    }
}
