/*
 * Installs a newer program version through a helper process started from the staged EXE. Prepare
 * validates a staged EXE against a signed release envelope and writes Installation.json next to
 * it. Start validates again, saves resume data and launches the staged EXE with --apply-update. In
 * that process, RunHelper and Apply wait for the old instance to exit, take the per-user mutex,
 * install over App\BelbeTra-Chat.exe and launch it. The new instance must confirm through
 * ConfirmStartup with the job token within 20 s. If it does not, Apply swaps back a hash-checked
 * .previous copy when one exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VelvoRo
{
    // Wechsel der EXE und Neustart laufen über einen Helferprozess. Erst ein
    // bestätigter Start der neuen Version gilt als Erfolg. Bei einem Startfehler
    // wird die zuvor gesicherte, per Hash geprüfte Fassung zurückgetauscht.
    public static class SelfUpdate
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr process, out long created, out long exited, out long kernel, out long user);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(int pid, out uint session);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns once the process that wrote the job has exited, after proving that the PID still
        /// belongs to that process.
        /// </summary>
        private static void WaitForParent(UpdateJob job)
        {
            // Grants only limited query access and the right to wait on the handle.
            const uint Query = 0x1000, Synchronize = 0x00100000;
            IntPtr parent = OpenProcess(Query | Synchronize, false, job.ParentId);
            if (parent == IntPtr.Zero)
            {
                // Error 87 (invalid parameter) means no process has this PID, so the parent is
                // treated as already gone.
                if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 87) return;
                throw new IOException("Die bisherige Instanz konnte nicht sicher geprüft werden.");
            }
            try
            {
                // A zero-timeout wait that reports signaled means the parent has already exited.
                if (WaitForSingleObject(parent, 0) == 0) return;
                long created, exited, kernel, user; uint session;
                if (!GetProcessTimes(parent, out created, out exited, out kernel, out user)
                    || !ProcessIdToSessionId(job.ParentId, out session))
                    throw new IOException("Die ursprüngliche Instanz konnte nicht geprüft werden.");
                // Checking creation time and session guards against PID reuse. A different process
                // that reuses the id has another start time.
                if (DateTime.FromFileTimeUtc(created).Ticks != job.ParentStartUtcTicks
                    || (int)session != Process.GetCurrentProcess().SessionId)
                    throw new IOException("Die ursprüngliche Instanz konnte nicht eindeutig zugeordnet werden.");
                // Waits at most 30 s. A parent still running after that aborts the update before
                // anything is replaced.
                if (WaitForSingleObject(parent, 30000) != 0)
                    throw new IOException("Die bisherige Instanz wurde noch nicht beendet. Sie bleibt unverändert.");
            }
            finally { CloseHandle(parent); }
        }

        /// <summary>
        /// The creation time as GetProcessTimes reports it, the source that WaitForParent compares
        /// with; Process.StartTime may compute it another way (Mono estimates the boot time).
        /// </summary>
        private static long StartTicks(int pid)
        {
            const uint Query = 0x1000;
            IntPtr process = OpenProcess(Query, false, pid);
            try
            {
                long created, exited, kernel, user;
                // The handle is closed only if OpenProcess returned one.
                if (process == IntPtr.Zero || !GetProcessTimes(process, out created, out exited, out kernel, out user))
                    throw new IOException("Die laufende Instanz konnte nicht geprüft werden.");
                return DateTime.FromFileTimeUtc(created).Ticks;
            }
            finally { if (process != IntPtr.Zero) CloseHandle(process); }
        }

        public static string NewStage()
        {
            // Each stage gets a fresh GUID folder under Root\Updates, which is the prefix that
            // Prepare and ReadJob demand.
            string stage = Path.Combine(Store.Root, "Updates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            return stage;
        }

        static string Quote(string path)
        {
            // Quotes, CR and LF are rejected because they could break out of the single quoted
            // argument.
            if (path.Contains("\"") || path.Contains("\r") || path.Contains("\n"))
                throw new IOException("Ungültiger Programmpfad.");
            return "\"" + path + "\"";
        }

        static string Hash(Stream input)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(input)).Replace("-", "");
        }

        // Die Prüfung erfolgt mit derselben Datei später auch im
        // Helferprozess. Die signierten Dateimaße und der Hash schlagen fehl,
        // falls der Inhalt unterwegs oder vor dem Start ersetzt wird. So wird
        // nur das exakt freigegebene Artefakt installiert.
        public static ReleaseInfo Validate(string source, string envelope, string publicKey)
        {
            if (string.IsNullOrEmpty(envelope)) throw new IOException("Die signierten Freigabeangaben fehlen.");
            // Every release field checked below comes from parsing the envelope with publicKey.
            var release = Updates.Parse(envelope, publicKey);
            var asm = System.Reflection.AssemblyName.GetAssemblyName(source);
            // The assembly name and normalized version must both match the release, so a valid EXE
            // of another version is refused.
            if (asm.Name != "BelbeTra-Chat" || ReleaseInfo.Normalize(asm.Version.ToString()) != release.Number)
                throw new IOException("Die EXE gehört nicht zur angekündigten BelbeTra-Chat-Version.");
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // zip-exe releases are checked against exe_size and exe_sha256 instead of size and
                // sha256.
                long expectedLength = release.package == "zip-exe" ? release.exe_size : release.size;
                string expectedHash = release.package == "zip-exe" ? release.exe_sha256 : release.sha256;
                // Die Größenprüfung vor dem Hashen erspart bei einer falschen
                // Datei das vollständige Einlesen.
                if (input.Length != expectedLength
                    || !string.Equals(Hash(input), expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Die geprüfte Update-EXE wurde verändert.");
            }
            return release;
        }

        // Legt den Updateauftrag nur für eine geprüfte, neuere Version an, die
        // im vorgesehenen Zwischenordner liegt.
        public static string Prepare(string source, ReleaseInfo release)
        {
            // The envelope is parsed again with the built-in key, so a ReleaseInfo from elsewhere
            // is not trusted as it stands.
            var expected = Validate(source, release.Envelope, Updates.PublicKey());
            // An update must be newer than the running version, the one ConfirmStartup reports.
            if (!expected.NewerThan(AppInfo.Version)) throw new IOException("Diese Version ist kein neueres Update.");
            string folder = Path.GetDirectoryName(Path.GetFullPath(source));
            // The trailing separator stops a sibling folder such as "UpdatesX" from passing the
            // prefix check.
            if (!folder.StartsWith(
                Path.GetFullPath(Path.Combine(Store.Root, "Updates")) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) throw new IOException("Das Update liegt nicht im vorgesehenen Zwischenordner.");
            using (var current = Process.GetCurrentProcess())
            {
                // ParentId and ParentStartUtcTicks let WaitForParent recognize this exact process
                // after it exits.
                var job = new UpdateJob
                {
                    Source = Path.GetFullPath(source), Envelope = release.Envelope,
                    ParentId = current.Id, ParentStartUtcTicks = StartTicks(current.Id)
                };
                string path = Path.Combine(folder, "Installation.json");
                File.WriteAllText(path, Store.Json(job));
                return path;
            }
        }

        static UpdateJob ReadJob(string path, string root)
        {
            path = Path.GetFullPath(path);
            // Rejects a job outside Root\Updates, with another file name, or larger than 128 KiB
            // before it is parsed.
            string updates = Path.GetFullPath(Path.Combine(root, "Updates")) + Path.DirectorySeparatorChar;
            if (!path.StartsWith(updates, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(path) != "Installation.json" || new FileInfo(path).Length > 131072)
                throw new IOException("Ungültiger Updateauftrag.");
            UpdateJob job = Store.Parse<UpdateJob>(File.ReadAllText(path));
            // The source EXE must sit in the same folder as the job, which ties the job to its
            // stage.
            if (job == null || job.ParentId <= 0 || job.ParentStartUtcTicks <= 0
                || job.Source == null || !Installation.SamePath(Path.GetDirectoryName(job.Source), Path.GetDirectoryName(path)))
                throw new IOException("Ungültiges Updateziel.");
            // The result is discarded. The call only rejects a token that is not a GUID.
            ReadyPath(root, job.Token);
            return job;
        }

        public static void Start(string jobPath, UpdateResume resume, bool visible)
        {
            var job = ReadJob(jobPath, Store.Root);
            Validate(job.Source, job.Envelope, Updates.PublicKey());
            job.Visible = visible;
            // Visible is written back into the job, because the helper process reads the job file
            // to choose --show or --background.
            File.WriteAllText(jobPath, Store.Json(job));
            // Resume data is saved before the launch and deleted again if the launch fails, so no
            // stale draft is left behind.
            Store.Atomic("Update-Entwurf.json", Store.Json(resume));
            try
            {
                // Holding the EXE open with FileShare.Read keeps writers out between the last
                // validation and the process start.
                using (new FileStream(job.Source, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Validate(job.Source, job.Envelope, Updates.PublicKey());
                    Process.Start(new ProcessStartInfo(job.Source, "--apply-update " + Quote(jobPath)) { UseShellExecute = false,
                        CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(job.Source) });
                }
            }
            catch
            {
                File.Delete(Path.Combine(Store.Root, "Update-Entwurf.json"));
                throw;
            }
        }

        /// <summary>
        /// Single-use: reading the draft deletes it. Returns null when none exists.
        /// </summary>
        public static UpdateResume Resume()
        {
            string path = Path.Combine(Store.Root, "Update-Entwurf.json");
            if (!File.Exists(path)) return null;
            var resume = Store.Parse<UpdateResume>(File.ReadAllText(path));
            File.Delete(path);
            return resume;
        }

        internal static string ReadyPath(string root, string token)
        {
            Guid value;
            // The token must parse as a GUID and is rewritten in N form, so the marker path cannot
            // leave the Updates folder.
            if (!Guid.TryParse(token, out value)) throw new IOException("Ungültige Neustartkennung.");
            return Path.Combine(root, "Updates", "Start-" + value.ToString("N") + ".json");
        }

        public static void ConfirmStartup(string token)
        {
            string path = ReadyPath(Store.Root, token);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to .tmp first and then moving means the polling helper never sees a
            // half-written marker.
            string partial = path + ".tmp";
            File.WriteAllText(partial, Store.Json(new UpdateReady
            { Version = AppInfo.Version, Pid = Process.GetCurrentProcess().Id }));
            // File.Move kann auf Windows keine existierende Zieldatei ersetzen.
            // Bei Wiederholungen muss deshalb auch Replace greifen.
            if (File.Exists(path)) File.Replace(partial, path, path + ".previous", true);
            else File.Move(partial, path);
        }

        /// <summary>
        /// launch must throw when the new version fails to start. Only a throwing launch triggers
        /// the rollback below.
        /// </summary>
        public static void Apply(string jobPath, string root, string publicKey, string mutexName,
            Action<string, string> launch)
        {
            var job = ReadJob(jobPath, root);
            var expected = Validate(job.Source, job.Envelope, publicKey);
            WaitForParent(job);
            using (var instance = new Mutex(false, mutexName))
            {
                // If the mutex cannot be taken, another instance is running, and nothing is
                // replaced.
                if (!Instances.Acquire(instance, 10000))
                    throw new IOException("Eine andere BelbeTra-Chat-Instanz läuft bereits.");
                string target = Path.Combine(root, "App", "BelbeTra-Chat.exe");
                string previous = null; bool changed = false;
                try
                {
                    if (File.Exists(target))
                    {
                        var current = System.Reflection.AssemblyName.GetAssemblyName(target);
                        // Refuses to overwrite a foreign assembly or one that is already newer
                        // than the release.
                        if (current.Name != "BelbeTra-Chat" || current.Version > expected.Number)
                            throw new IOException("Das bestehende Programm ist fremd oder bereits neuer.");
                        // The old EXE's hash is recorded so a rollback can check that the backup
                        // copy is unchanged.
                        using (var input = File.OpenRead(target)) previous = Hash(input);
                    }
                    using (new FileStream(job.Source, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        Validate(job.Source, job.Envelope, publicKey);
                        Installation.Install(job.Source, target);
                        changed = true;
                    }
                }
                catch { instance.ReleaseMutex(); throw; }
                // The mutex is released before launching so the started program can take it.
                instance.ReleaseMutex();
                try { launch(target, (job.Visible ? "--resume-update --show" : "--resume-update --background")
                    + " --update-token " + job.Token); }
                catch
                {
                    // Rolls back only if the install happened, an old hash exists, and no instance
                    // holds the mutex right now.
                    if (changed && previous != null && Instances.Acquire(instance, 0))
                    {
                        try
                        {
                            string backup = target + ".previous";
                            // A backup whose hash differs from the recorded one is refused instead
                            // of being restored.
                            if (File.Exists(backup))
                                using (var input = File.OpenRead(backup))
                                    if (Hash(input) != previous) throw new IOException("Rückfallkopie wurde verändert.");
                            if (!File.Exists(backup)) throw new IOException("Rückfallkopie fehlt.");
                            // Replace tauscht die geprüfte Kopie zurück und behält
                            // die fehlgeschlagene Fassung als .failed.
                            File.Replace(backup, target, target + ".failed", true);
                        }
                        finally { instance.ReleaseMutex(); }
                    }
                    // The launch error is rethrown even after a rollback, so RunHelper still
                    // reports the failure.
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs inside the staged EXE. Any failure is logged, the installed program is restarted if
        /// no instance runs, and a message is shown.
        /// </summary>
        public static void RunHelper(string path)
        {
            try
            {
                var job = ReadJob(path, Store.Root);
                // The helper must be running from the very file the job names.
                if (!Installation.SamePath(job.Source, Application.ExecutablePath))
                    throw new IOException("Der Updatehelfer läuft nicht aus der geprüften Update-Datei.");
                string readyPath = ReadyPath(Store.Root, job.Token);
                // A leftover marker is removed so that only a confirmation from this launch
                // counts.
                if (File.Exists(readyPath)) File.Delete(readyPath);
                Apply(path, Store.Root, Updates.PublicKey(), @"Local\VelvoRo-" + Environment.UserName, (target, args) =>
                {
                    using (var process = Process.Start(new ProcessStartInfo(target, args)
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) }))
                    {
                        if (process == null) throw new IOException("Die neue Version konnte nicht gestartet werden.");
                        var watch = Stopwatch.StartNew();
                        // Polls every 50 ms until the new process exits or 20 s pass.
                        while (!process.HasExited && watch.ElapsedMilliseconds < 20000)
                        {
                            if (File.Exists(readyPath))
                            {
                                try
                                {
                                    var ready = Store.Parse<UpdateReady>(File.ReadAllText(readyPath));
                                    // The marker counts only if its PID is the launched process
                                    // and its version matches the installed EXE.
                                    if (ready.Pid == process.Id && ReleaseInfo.Normalize(ready.Version)
                                        == ReleaseInfo.Normalize(System.Reflection.AssemblyName.GetAssemblyName(target).Version.ToString()))
                                    { File.Delete(readyPath); return; }
                                }
                                catch (IOException) { }
                            }
                            // An IOException, for example from a marker still being written, leads
                            // to another poll.
                            Thread.Sleep(50);
                        }
                        // Reached on timeout or on an early exit without a valid marker. This
                        // makes Apply roll back.
                        throw new IOException("Die neue Version hat ihren erfolgreichen Start nicht bestätigt.");
                    }
                });
            }
            catch (Exception ex)
            {
                // The error log is written on a best-effort basis, and its own failure is ignored.
                try { Store.Atomic("Update-Fehler.txt", ex.ToString()); } catch { }
                try
                {
                    // A free mutex means no instance is running, so the installed program is
                    // started again to restore the chat.
                    using (var probe = new Mutex(false, @"Local\VelvoRo-" + Environment.UserName))
                        if (Instances.Acquire(probe, 0))
                        {
                            probe.ReleaseMutex();
                            if (File.Exists(Installation.ProgramPath))
                                Process.Start(new ProcessStartInfo(Installation.ProgramPath, "--resume-update --show")
                                { UseShellExecute = false });
                        }
                }
                catch { }
                // Shown in every failure case after the log and restart attempts, with the
                // exception message attached.
                MessageBox.Show("Das Update konnte nicht erfolgreich bestätigt werden. Bitte prüfe den laufenden Chat. Bei einem Startfehler liegt die bisherige EXE als Rückfallkopie im Programmordner.\r\n\r\n" + ex.Message, "BelbeTra-Chat – Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
