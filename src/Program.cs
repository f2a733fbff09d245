/*
 * Starts the desktop app: it handles the command-line modes that need no running instance, keeps
 * one instance per Windows user through a named mutex, and copies itself into a fixed program
 * folder, relaunching from there. After that it prepares the data folder, the native DLL search
 * path, settings, certificate and launchers, then runs the main window alongside an instance pipe
 * server. Installation supplies the fixed program path, the version-checked copy into it, and the
 * upkeep of the login autostart and shortcuts. The mutex is held while installing and released
 * before the relaunch so the new process can acquire it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace VelvoRo
{
    static class Program
    {
        /// <summary>
        /// Adds Store.Root to the native DLL search path, so the DLL extracted below can be loaded
        /// by file name alone.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string path);

        [STAThread]
        static void Main(string[] args)
        {
            WebViewRuntime.Register();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The autostart entry written by ConfigureLaunchers passes --background; show may be
            // overwritten later by Instances.Resolve.
            bool background = args.Any(a => a == "--background");
            bool show = args.Any(a => a == "--show");
            // These modes are handled before the mutex is taken, so they run even while another
            // instance holds it.
            if(args.Length >= 1 && args[0] == "--visual-preview-demo")
            {
                int seconds = 3;
                // The default of 3 only survives when no second argument is given; if the second
                // argument does not parse, TryParse sets seconds to 0.
                if(args.Length == 2) int.TryParse(args[1], out seconds);
                VisualPreview.Demo(VisualPreview.Seconds(seconds));
                return;
            }
            if(args.Length == 2 && args[0] == "--apply-update")
            {
                SelfUpdate.RunHelper(args[1]);
                return;
            }

            // The name includes the user name, so each user gets their own instance; the Local
            // prefix limits it to the current session namespace.
            using(Mutex appMutex = new Mutex(false, "Local\\VelvoRo-" + Environment.UserName))
            {
                bool holds=false;
                try
                {
                    // A timeout of 0 makes this a non-blocking attempt.
                    holds=Instances.Acquire(appMutex, 0);
                    if(!holds)
                    {
                        // A login start quietly gives up when an instance already runs; an
                        // interactive start lets Instances.Resolve decide, and it may change show.
                        if(background) return;
                        holds=Instances.Resolve(appMutex, out show);
                        if(!holds) return;
                    }

                    // When the running file is not the one in the fixed folder, it is copied there
                    // and started from there instead.
                    if(!Installation.SamePath(Application.ExecutablePath, Installation.ProgramPath))
                    {
                        string target = Installation.Install(Application.ExecutablePath, Installation.ProgramPath);
                        appMutex.ReleaseMutex();
                        // Clearing holds stops the finally block from releasing a mutex this
                        // thread no longer owns, which would throw.
                        holds = false;
                        Process.Start(new ProcessStartInfo(target)
                        {
                            UseShellExecute = true,
                            Arguments = background ? "--background" : show ? "--show" : ""
                        });
                        return;
                    }

                    Directory.CreateDirectory(Store.Root);
                    TransferFiles.CleanupPending();

                    // Native NVDA-DLL bei jedem Start in den Programmordner entpacken.
                    string nvdaDllPath = Path.Combine(Store.Root, "nvdaControllerClient.dll");
                    // The DLL is overwritten on every start via FileMode.Create; if the resource
                    // is absent, extraction is skipped and nothing is reported.
                    using (Stream nvdaStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("nvda"))
                    {
                        if(nvdaStream != null)
                        {
                            using (FileStream fs = new FileStream(nvdaDllPath, FileMode.Create, FileAccess.Write))
                                nvdaStream.CopyTo(fs);
                        }
                    }

                    SetDllDirectory(Store.Root);

                    Options opt = Store.Load();
                    // A background start cannot prompt for the name, so it fails here, and the
                    // catch below writes the message to a file.
                    if(background && string.IsNullOrEmpty(opt.Name)) throw new IOException("Für den Hintergrundstart fehlt der Teilnehmername.");
                    // Launcher failures never abort startup; in background mode they are swallowed
                    // without any notice.
                    try { Installation.ConfigureLaunchers(opt, Application.ExecutablePath); }
                    catch(Exception startupShortcutError) { if(!background) MessageBox.Show("BelbeTra-Chat startet. Eine Verknüpfung oder der Autostarteintrag konnte noch nicht aktualisiert werden: " + startupShortcutError.Message, "BelbeTra-Chat – Startverknüpfung"); }
                    using(X509Certificate2 cert = Store.Certificate(opt))
                    using(MainWindow form = new MainWindow(opt, cert, background, show, false))
                    {
                        // The token is taken from the argument after --update-token; if the flag
                        // is the last argument, it is ignored.
                        int updateTokenIndex = Array.IndexOf(args, "--update-token");
                        if(updateTokenIndex >= 0 && updateTokenIndex + 1 < args.Length) form.UpdateStartupToken = args[updateTokenIndex+1];
                        if(args.Any(a => a == "--resume-update")) form.ResumeAfterUpdate();
                        // Reading Handle forces the window handle to be created before the
                        // instance server starts calling form.InstanceCommand.
                        _ = form.Handle;
                        // The pipe server lives exactly as long as the message loop and is
                        // disposed when Application.Run returns.
                        using(new InstanceServer(Instances.PipeName, form.InstanceCommand))
                            Application.Run(form);
                    }
                }
                catch(Exception ex)
                {
                    if(background)
                    {
                        // With no user at the screen, the error text goes to a file through
                        // Store.Atomic; a failure there is ignored, so the process just exits.
                        try { Store.Atomic("Startfehler.txt", ex.Message); } catch {}
                    }
                    else
                    {
                        MessageBox.Show(ex.Message, "BelbeTra-Chat – Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    // The mutex is released only by a thread that still holds it.
                    if(holds) appMutex.ReleaseMutex();
                }
            }
        }
    }
    public static class Installation
    {
        public static string ProgramPath
        {
            // The fixed install location is the App subfolder of Store.Root.
            get { return Path.Combine(Store.Root,"App","BelbeTra-Chat.exe"); }
        }

        public static bool SamePath(string first,string second)
        {
            // Both paths are made absolute first, so a relative path or a difference only in
            // letter case still counts as the same file.
            return string.Equals(Path.GetFullPath(first),Path.GetFullPath(second),StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies source over destination unless destination holds a different assembly name (which
        /// throws) or a newer version (which is kept as is). Example: installed 1.4 with source 1.3
        /// returns destination untouched, while 1.3 over 1.3 copies again.
        /// </summary>
        public static string Install(string source,string destination)
        {
            source=Path.GetFullPath(source);
            destination=Path.GetFullPath(destination);
            if(SamePath(source,destination)) return destination;
            var sourceName=System.Reflection.AssemblyName.GetAssemblyName(source);
            if(File.Exists(destination))
            {
                var current=System.Reflection.AssemblyName.GetAssemblyName(destination);
                if(current.Name!=sourceName.Name) throw new IOException("Im Programmordner liegt eine fremde Anwendung. Sie wurde nicht ersetzt.");
                if(current.Version>sourceName.Version) return destination;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The temp file sits in the target folder, so the later Replace or Move stays on one
            // volume.
            var temp=Path.Combine(Path.GetDirectoryName(destination),"update-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read))
                using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    input.CopyTo(output);
                    // Flush(true) forces the bytes to disk before the copy is checked and swapped
                    // in.
                    output.Flush(true);
                }
                var tempName=System.Reflection.AssemblyName.GetAssemblyName(temp);
                // FullName covers name, version, culture and public key token, so the copy must
                // match the source in all of them.
                if(tempName.FullName!=sourceName.FullName) throw new IOException("Die Programmdatei wurde während der Übernahme verändert.");
                // Replace keeps the old file as a .previous backup; a first install simply moves
                // the temp file into place.
                if(File.Exists(destination)) File.Replace(temp,destination,destination+".previous",true);
                else File.Move(temp,destination);
                return destination;
            }
            catch(IOException ex)
            {
                // Only IOExceptions are wrapped with this hint; any other exception passes through
                // unchanged.
                throw new IOException("BelbeTra-Chat konnte im festen Programmordner nicht aktualisiert werden. Beende zuerst die dort laufende Version und versuche es erneut. Die bisherige Datei bleibt erhalten.",ex);
            }
            finally
            {
                // After a successful Replace or Move the temp file is gone; this only cleans up
                // after a failure.
                if(File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Keeps the per-user Run entry in step with options.AutoStart and refreshes the shortcuts
        /// so they point at executable.
        /// </summary>
        public static void ConfigureLaunchers(Options options,string executable)
        {
            if(options.AutoStart)
            {
                using(var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The login start runs in the background, without prompts.
                    string command="\"" + executable + "\" --background";
                    // The registry is written only when the stored command differs.
                    if((string)key.GetValue("BelbeTra-Chat")!=command) key.SetValue("BelbeTra-Chat",command);
                }
            }
            else
            {
                // Switching the option off removes the login start again.
                using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true))
                    if(key!=null) key.DeleteValue("BelbeTra-Chat",false);
            }
            string programs=Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // The Start menu shortcut is always written, with no arguments.
            WriteShortcut(Path.Combine(programs,"BelbeTra-Chat.lnk"),executable);
            string desktopShortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"BelbeTra-Chat.lnk");
            // A desktop shortcut is only refreshed when one already exists, and it gets --show.
            if(File.Exists(desktopShortcut)) WriteShortcut(desktopShortcut,executable,"--show");
        }

        public static string CreateDesktopShortcut()
        {
            return CreateDesktopShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        /// <summary>
        /// Points the shortcut at the installed ProgramPath rather than the running file, and fails
        /// if nothing is installed there yet.
        /// </summary>
        internal static string CreateDesktopShortcut(string folder)
        {
            if(string.IsNullOrWhiteSpace(folder)) throw new IOException("Der Windows-Desktopordner konnte nicht ermittelt werden.");
            if(!File.Exists(ProgramPath)) throw new IOException("Die installierte Programmdatei wurde nicht gefunden.");
            Directory.CreateDirectory(folder);
            string shortcut=Path.Combine(folder,"BelbeTra-Chat.lnk");
            WriteShortcut(shortcut,ProgramPath,"--show");
            return shortcut;
        }

        /// <summary>
        /// Uses the shell COM object late bound. CreateShortcut loads an existing .lnk or starts a
        /// new one, and the file is saved only when target, arguments, folder, description or icon
        /// differ.
        /// </summary>
        private static void WriteShortcut(string path,string executable,string arguments="")
        {
            object shell=null,link=null;
            try
            {
                shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                link=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path});
                // Icon index 0 of the executable is used as the shortcut icon.
                string description="BelbeTra-Chat",workingFolder=Path.GetDirectoryName(executable),icon=executable+",0";
                if(!string.Equals((string)link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,link,null),executable,StringComparison.OrdinalIgnoreCase)||
                   (string)link.GetType().InvokeMember("Arguments",System.Reflection.BindingFlags.GetProperty,null,link,null)!=arguments||
                   !string.Equals((string)link.GetType().InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.GetProperty,null,link,null),workingFolder,StringComparison.OrdinalIgnoreCase)||
                   (string)link.GetType().InvokeMember("Description",System.Reflection.BindingFlags.GetProperty,null,link,null)!=description||
                   (string)link.GetType().InvokeMember("IconLocation",System.Reflection.BindingFlags.GetProperty,null,link,null)!=icon)
                {
                    link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{executable});
                    link.GetType().InvokeMember("Arguments",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{arguments});
                    link.GetType().InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{workingFolder});
                    link.GetType().InvokeMember("Description",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{description});
                    link.GetType().InvokeMember("IconLocation",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{icon});
                    link.GetType().InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,link,null);
                }
            }
            finally
            {
                // Both COM objects are released even when a call throws.
                if(link!=null && Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
                if(shell!=null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }
        }
    }
}
