/*
 * Checks the update path against signed release texts. Envelope signs a release JSON with the test
 * key through openssl, Updates.Parse verifies it with Updates.PublicKey, and a local HttpListener
 * serves release texts and program bytes. The tests cover signature and version checks, downloads
 * checked against the signed size and hash, the start-up check's dependence on AutoCheckUpdates,
 * and the update dialog's text. They also cover installation with rollback when the new program's
 * start is not confirmed, and the refusal of a job file outside the updates folder. Each pass gets
 * a fresh root from Support.NewRoot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace VelvoRo.Tests
{
    public class UpdateTests
    {
        static string Root => Environment.GetEnvironmentVariable("BELBETRA_ROOT");
        static string Program => Path.Combine(Root, "src", "bin", "Debug", "net48", "BelbeTra-Chat.exe");

        /// <summary>A release text signed with the update stand-in's test key, as the server sends it.</summary>
        public static string Envelope(string release)
        {
            // openssl signs its standard input with SHA-256 and writes the raw signature bytes to
            // standard output.
            var sign = new ProcessStartInfo("openssl", "dgst -sha256 -sign " + Path.Combine(Root, "stubs", "update-server", "test-signing-key.pem")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(sign))
            {
                byte[] text = Encoding.UTF8.GetBytes(release);
                process.StandardInput.BaseStream.Write(text, 0, text.Length);
                // Closing standard input lets openssl see the end of the text; without this, the
                // read below would wait forever.
                process.StandardInput.Close();
                var signature = new MemoryStream();
                // Reading all the output before WaitForExit keeps a full pipe from blocking the
                // child.
                process.StandardOutput.BaseStream.CopyTo(signature);
                process.WaitForExit();
                return Store.Json(new { release = release, signature = Convert.ToBase64String(signature.ToArray()) });
            }
        }

        static string Release(string version, byte[] program, string url = "")
        {
            // BitConverter gives dash-separated pairs such as AB-CD; removing the dashes leaves 64
            // uppercase hex characters.
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(program)).Replace("-", "");
            // The package and the exe are given the same size and hash, since the package is the
            // exe itself.
            return Store.Json(new { version = version, notes = "Neu in " + version, package = "exe", url = url, size = program.Length, sha256 = hash, exe_size = program.Length, exe_sha256 = hash });
        }

        [Fact]
        public void SignedReleaseIsReadAndATamperedOneRefused()
        {
            string release = Release("0.6.17", new byte[] { 1, 2, 3 });
            ReleaseInfo info = Updates.Parse(Envelope(release), Updates.PublicKey());
            Assert.Equal("0.6.17", info.version);
            // Both the raw version field and the Version property carry the text, and Number is
            // the four-part form with 0 as its last part.
            Assert.Equal("0.6.17", info.Version);
            Assert.Equal(3, info.size);
            Assert.Equal(new Version(0, 6, 17, 0), info.Number);
            // Replacing the version inside the envelope changes the signed text, so Parse throws
            // CryptographicException.
            string forged = Envelope(release).Replace("0.6.17", "0.6.99");
            Assert.Throws<CryptographicException>(() => Updates.Parse(forged, Updates.PublicKey()));
        }

        [Fact]
        public void VersionsCompareByNumberNotByText()
        {
            // Normalize pads three parts to four, so both spellings compare equal.
            Assert.Equal(ReleaseInfo.Normalize("0.6.16.0"), ReleaseInfo.Normalize("0.6.16"));
            // As numbers, 100 is greater than 16, even though "1" sorts before "6" as text.
            Assert.True(Updates.IsNewer("0.6.100", "0.6.16"));
            Assert.False(Updates.IsNewer("0.6.16", "0.6.16"));
            // 0.5.99 is not newer than the running version.
            Assert.False(Updates.Parse(Envelope(Release("0.5.99", new byte[1])), Updates.PublicKey()).NewerThan(Updates.CurrentVersion));
        }

        /// <summary>Serves what content gives for each request on 127.0.0.1 and returns the address.</summary>
        static string Serve(HttpListener listener, Func<byte[]> content)
        {
            // The port is picked at random between 18000 and 19999.
            int port = 18000 + new Random().Next(2000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        // GetContext throws once the listener is stopped, which ends the loop
                        // through the empty catch.
                        var context = listener.GetContext();
                        // content is called for every request, so a test can change what is served
                        // between requests.
                        byte[] served = content();
                        context.Response.ContentLength64 = served.Length;
                        context.Response.OutputStream.Write(served, 0, served.Length);
                        context.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + port + "/";
        }

        [Fact]
        public void DownloadIsVerifiedAgainstTheSignedSizeAndHash()
        {
            Support.NewRoot();
            byte[] program = File.ReadAllBytes(Program);
            var listener = new HttpListener();
            byte[] served = program;
            // The delegate reads served at request time, so reassigning served changes the later
            // responses.
            string address = Serve(listener, () => served);
            try
            {
                ReleaseInfo release = Updates.Parse(Envelope(Release("0.6.16", program, address + "BelbeTra-Chat.exe")), Updates.PublicKey());
                // The current build matches the signed size and hash and is accepted, because its
                // own version is the one that was signed.
                string exe = Updates.DownloadTo(release, SelfUpdate.NewStage(), CancellationToken.None, delegate { });
                Assert.Equal(program, File.ReadAllBytes(exe));
                served = (byte[])program.Clone();
                // Flipping the last bit keeps the size but changes the hash, so the download is
                // refused with IOException.
                served[served.Length - 1] ^= 1;
                Assert.Throws<IOException>(() => Updates.DownloadTo(release, SelfUpdate.NewStage(), CancellationToken.None, delegate { }));
                // The signed version must be the EXE's own: a valid build of another release is refused.
                served = program;
                ReleaseInfo other = Updates.Parse(Envelope(Release("0.6.17", program, address + "BelbeTra-Chat.exe")), Updates.PublicKey());
                Assert.Throws<IOException>(() => Updates.DownloadTo(other, SelfUpdate.NewStage(), CancellationToken.None, delegate { }));
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void StartUpCheckAnnouncesANewerVersionOnlyWhenAutomaticChecksAreOn()
        {
            byte[] envelope = Encoding.UTF8.GetBytes(Envelope(Release("0.6.17", new byte[1])));
            // requests is never reset: one request in the automatic pass and none in the manual
            // pass leave it at 1 after both.
            int requests = 0;
            var listener = new HttpListener();
            string address = Serve(listener, () => { Interlocked.Increment(ref requests); return envelope; });
            try
            {
                foreach (bool automatic in new[] { true, false })
                {
                    Support.NewRoot();
                    Options options = Support.Options("Anna");
                    options.AutoCheckUpdates = automatic;
                    options.UpdateAddress = address + "release.json";
                    Store.Atomic("Einstellungen.json", Store.Json(options));
                    // startupUpdate: true makes the window run its start-up check.
                    using (var window = new Window(options, Support.First, startupUpdate: true))
                    {
                        Func<string> status = () => window.Ui(() => window.Get<System.Windows.Forms.Label>("status").Text);
                        if (automatic) Support.WaitFor(() => status() == "Die BelbeTra-Chat Version 0.6.17 steht zum Download und zur Installation bereit.");
                        else
                        {
                            // Without automatic checks, the label gets two seconds and must not
                            // mention the newer version.
                            Thread.Sleep(2000);
                            Assert.DoesNotContain("0.6.17", status());
                        }
                    }
                    Assert.Equal(1, requests);
                }
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void UpdateFormShowsTheNewVersionWithItsNotesOrThatNoneIsNewer()
        {
            foreach (string version in new[] { "0.6.17", "0.6.16" })
            {
                string envelope = Envelope(Release(version, new byte[1]));
                // The dialog is given a check delegate that parses the envelope and a download
                // delegate that returns an empty path; it is created and shown on the UI thread.
                UpdateForm form = Window.OnUi(() => { var shown = new UpdateForm(null, token => Updates.Parse(envelope, Updates.PublicKey()), (release, token, percent) => "", null, null); shown.Show(); return shown; });
                Func<string> details = () => Window.OnUi(() => Window.Find<System.Windows.Forms.TextBox>(form).Text);
                // The text starts with a waiting message until the check has finished.
                Support.WaitFor(() => !details().StartsWith("Bitte warten"));
                if (version == "0.6.17") Assert.StartsWith("Update auf Version 0.6.17 installieren?\r\n\r\nNeu in 0.6.17", details());
                else Assert.StartsWith("Es ist keine neuere Version verfügbar.", details());
                Window.OnUi(() => { form.Close(); return 0; });
            }
        }

        [Fact]
        public void InstallKeepsThePreviousVersionAndRollsBackWhenTheLaunchFails()
        {
            string folder = Support.Folder();
            var name = new AssemblyName("BelbeTra-Chat") { Version = new Version(0, 6, 17, 0) };
            // Emits an empty assembly carrying the program's name and version 0.6.17 and saves it
            // as an exe, so its own version matches the signed release.
            AssemblyBuilder emitted = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            emitted.DefineDynamicModule("BelbeTra-Chat", "BelbeTra-Chat.exe");
            emitted.Save("BelbeTra-Chat.exe");
            // newer is the emitted file, and older is the current build.
            byte[] newer = File.ReadAllBytes(Path.Combine(folder, "BelbeTra-Chat.exe")), older = File.ReadAllBytes(Program);
            ReleaseInfo release = Updates.Parse(Envelope(Release("0.6.17", newer)), Updates.PublicKey());
            // The parent that Apply waits for has already ended.
            var parent = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            parent.WaitForExit();
            foreach (bool launched in new[] { true, false })
            {
                // Each pass starts from a fresh root with the current build installed in App.
                string root = Support.NewRoot(), target = Path.Combine(root, "App", "BelbeTra-Chat.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, older);
                string source = Path.Combine(SelfUpdate.NewStage(), "BelbeTra-Chat.exe");
                File.WriteAllBytes(source, newer);
                // Prepare writes a job file for the staged exe and returns its path.
                string job = SelfUpdate.Prepare(source, release);
                var written = Store.Parse<UpdateJob>(File.ReadAllText(job));
                // The job is rewritten with the id of that process and saved back before Apply
                // reads it.
                written.ParentId = parent.Id;
                File.WriteAllText(job, Store.Json(written));
                string arguments = null;
                // The last argument is the launch callback: it gets the exe and its argument line,
                // and throwing from it counts as an unconfirmed start; the fourth argument is a
                // new unique string on every pass.
                Action apply = () => SelfUpdate.Apply(job, root, Updates.PublicKey(), "belbetra-test-" + Guid.NewGuid().ToString("N"), (exe, line) =>
                {
                    arguments = line;
                    if (!launched) throw new IOException("Start nicht bestätigt.");
                });
                if (launched)
                {
                    apply();
                    Assert.Equal(newer, File.ReadAllBytes(target));
                    Assert.Equal(older, File.ReadAllBytes(target + ".previous"));
                    // A confirmed launch resumes the update in the background, passing the job's
                    // token.
                    Assert.Equal("--resume-update --background --update-token " + written.Token, arguments);
                }
                else
                {
                    Assert.Equal("Start nicht bestätigt.", Assert.Throws<IOException>(apply).Message);
                    // After a failed launch, the old program is back in place and the new one is
                    // kept as .failed.
                    Assert.Equal(older, File.ReadAllBytes(target));
                    Assert.Equal(newer, File.ReadAllBytes(target + ".failed"));
                }
            }
        }

        [Fact]
        public void JobOutsideTheUpdatesFolderIsRefused()
        {
            Support.NewRoot();
            string outside = Path.Combine(Support.Folder(), "Installation.json");
            // The job names a real program and a parent, so only its location outside the updates
            // folder causes the refusal.
            File.WriteAllText(outside, Store.Json(new UpdateJob { Source = Program, ParentId = 1, ParentStartUtcTicks = 1 }));
            var error = Assert.Throws<IOException>(() => SelfUpdate.Start(outside, new UpdateResume(), true));
            Assert.Equal("Ungültiger Updateauftrag.", error.Message);
        }
    }
}
