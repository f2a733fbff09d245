using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvoRo.Tests
{
    static class Support
    {
        static readonly Lazy<X509Certificate2> first = new Lazy<X509Certificate2>(() => MakeCertificate("BelbeTra-Chat")), second = new Lazy<X509Certificate2>(() => MakeCertificate("BelbeTra-Chat"));
        public static X509Certificate2 First => first.Value;
        public static X509Certificate2 Second => second.Value;

        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "belbetra-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Points Store.Root at a new empty folder, as a first start sees it.</summary>
        public static string NewRoot() { return Store.Root = Folder(); }

        public static string Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception(file + " " + arguments + ": " + output);
                return output;
            }
        }

        /// <summary>A self-signed RSA 2048 certificate with its private key, made by openssl.</summary>
        public static X509Certificate2 MakeCertificate(string name)
        {
            string folder = Folder();
            Run("openssl", "req -x509 -newkey rsa:2048 -sha256 -days 30 -nodes -subj /CN=" + name + " -keyout " + folder + "/key.pem -out " + folder + "/cert.pem");
            Run("openssl", "pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey " + folder + "/key.pem -in " + folder + "/cert.pem -out " + folder + "/cert.pfx -passout pass:test");
            return new X509Certificate2(folder + "/cert.pfx", "test", X509KeyStorageFlags.Exportable);
        }

        public static Options Options(string name) { return new Options { Name = name, Speech = true, Tone = false, PeerTones = false }; }

        public static void WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Bedingung nicht erfüllt. " + Trace());
                Thread.Sleep(50);
            }
        }

        public static Func<string> Trace = () => "";

        public static string Speech => File.Exists(Environment.GetEnvironmentVariable("BELBETRA_SPEECH_FILE") ?? "") ? File.ReadAllText(Environment.GetEnvironmentVariable("BELBETRA_SPEECH_FILE")) : "";
    }

    /// <summary>
    /// A MainWindow on its own UI thread, as Program.Main runs it; private members are reached by
    /// reflection on that thread.
    /// </summary>
    sealed class Window : IDisposable
    {
        public readonly MainWindow Form;

        /// <summary>
        /// One UI thread for all windows of the test run, as the program has one: WinForms under
        /// Mono hands async continuations to the first UI thread it saw.
        /// </summary>
        static readonly Lazy<Control> uiThread = new Lazy<Control>(() =>
        {
            Control host = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { host = new Control(); IntPtr handle = host.Handle; ready.Set(); Application.Run(); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return host;
        });

        public Window(Options options, X509Certificate2 certificate, bool show = true, bool startupUpdate = false)
        {
            Form = (MainWindow)uiThread.Value.Invoke(new Func<MainWindow>(() => { var form = new MainWindow(options, certificate, !show, show, !startupUpdate); form.Show(); return form; }));
            Support.Trace = () => { try { return "Status: " + Ui(() => Get<Label>("status").Text) + " Formulare: " + string.Join(", ", Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.Text).ToArray())); } catch (Exception e) { return e.Message; } };
            Support.WaitFor(() => Engine.Port != 0 || !Engine.Online);
        }

        /// <summary>Runs on the UI thread that the windows share.</summary>
        public static T OnUi<T>(Func<T> action) { return (T)uiThread.Value.Invoke(action); }

        public Engine Engine => Get<Engine>("engine");

        public T Ui<T>(Func<T> action) { return (T)uiThread.Value.Invoke(action); }
        public void Ui(Action action) { uiThread.Value.Invoke(action); }

        public T Get<T>(string field) { return (T)typeof(MainWindow).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form); }
        public void Set(string field, object value) { Ui(() => typeof(MainWindow).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, value)); }

        public object Call(string method, params object[] arguments)
        {
            return Ui(() => typeof(MainWindow).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).First(m => m.Name == method && m.GetParameters().Length == arguments.Length).Invoke(Form, arguments));
        }

        /// <summary>Starts a method that opens a modal dialog without waiting for it.</summary>
        public void Start(string method, params object[] arguments)
        {
            uiThread.Value.BeginInvoke(new Action(() => typeof(MainWindow).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).First(m => m.Name == method && m.GetParameters().Length == arguments.Length).Invoke(Form, arguments)));
        }

        /// <summary>Waits for an open form whose title contains the text, or that matches, and acts on it on the UI thread.</summary>
        public Form Answer(string title, Action<Form> action) { return Answer(f => f.Text.Contains(title), action); }

        public Form Answer(Func<Form, bool> match, Action<Form> action)
        {
            Form found = null;
            Support.WaitFor(() => (found = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f)))) != null);
            // Without waiting, since the action may open another modal dialog.
            uiThread.Value.BeginInvoke(new Action(() => action(found)));
            return found;
        }

        public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T typed && (match == null || match(typed))) return typed;
                var inner = Find(child, match);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Waits for a message box and answers it, again until it is gone: a box that is asked to
        /// close before its modal loop runs stays open under Mono.
        /// </summary>
        public void DismissMessageBox()
        {
            Form box = Answer(MessageBox, form => { });
            Support.WaitFor(() =>
            {
                uiThread.Value.BeginInvoke(new Action(() => { if (box.Visible) box.DialogResult = DialogResult.OK; }));
                Thread.Sleep(200);
                return !Ui(() => box.Visible);
            });
        }

        /// <summary>A message box (its title is the program's name, like the main window's).</summary>
        public static bool MessageBox(Form form) { return form.GetType().Name == "MessageBoxForm"; }

        public static void Click(Form form, string text) { Find<Button>(form, b => b.Text.Replace("&", "").StartsWith(text)).PerformClick(); }

        public void Dispose()
        {
            Ui(() => { typeof(MainWindow).GetMethod("Quit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, null); });
        }
    }
}
