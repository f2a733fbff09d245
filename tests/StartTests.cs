/*
 * Launches the built program under mono as a user would, in a HOME prepared by stubs/home.sh, and
 * checks installation, the start-up error file, certificate creation, the cleanup of partial files
 * and the preview demo's running time. The program's path comes from BELBETRA_ROOT. Some tests
 * call the program's classes directly instead of launching it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace VelvoRo.Tests
{
    public class StartTests
    {
        static string Program => Path.Combine(Environment.GetEnvironmentVariable("BELBETRA_ROOT"), "src", "bin", "Debug", "net48", "BelbeTra-Chat.exe");

        /// <summary>Starts the program as a user would, with a HOME of its own prepared by stubs/home.sh.</summary>
        static Process Start(string home, string arguments)
        {
            string root = Environment.GetEnvironmentVariable("BELBETRA_ROOT");
            string environment = Support.Run("bash", root + "/stubs/home.sh " + home).Trim();
            var start = new ProcessStartInfo("mono", "\"" + Program + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = home + "/run" };
            // home.sh prints space-separated NAME=VALUE pairs; each is split at its first =, so a
            // value may contain = but not a space.
            foreach (string pair in environment.Split(' ')) start.EnvironmentVariables[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
            return Process.Start(start);
        }

        [Fact]
        public void BackgroundStartWithoutANameInstallsItselfAndWritesStartfehler()
        {
            string home = Support.Folder();
            // Without a participant name, --background must exit within a minute; the test then
            // waits up to a minute for Startfehler.txt.
            using (Process first = Start(home, "--background"))
                Assert.True(first.WaitForExit(60000));
            string root = Path.Combine(home, ".local", "share", "BelbeTra", "Chat");
            Support.WaitFor(() => File.Exists(Path.Combine(root, "Startfehler.txt")), 60000);
            // Even though the start failed, the program has copied itself into the App folder of
            // its data folder.
            Assert.True(File.Exists(Path.Combine(root, "App", "BelbeTra-Chat.exe")));
            Assert.Equal("Für den Hintergrundstart fehlt der Teilnehmername.", File.ReadAllText(Path.Combine(root, "Startfehler.txt")));
        }

        [Fact]
        public void PersonalKeyIsMadeOnceAndFoundAgain()
        {
            Support.NewRoot();
            // The stand-in for PowerShell lies where stubs/home.sh put it, as for a run.
            Environment.CurrentDirectory = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "run");
            var options = new Options();
            // The first call makes a certificate with a private key and records its thumbprint in
            // the saved settings.
            using (X509Certificate2 made = Store.Certificate(options))
            {
                Assert.True(made.HasPrivateKey);
                Assert.Equal("CN=BelbeTra-Chat", made.Subject);
                Assert.Equal(made.Thumbprint, Store.Load().Certificate);
                // Loading the settings and asking again finds the same certificate instead of
                // making a new one.
                using (X509Certificate2 found = Store.Certificate(Store.Load()))
                    Assert.Equal(made.Thumbprint, found.Thumbprint);
            }
            // A thumbprint that matches no stored certificate makes Certificate throw.
            Assert.Throws<Exception>(() => Store.Certificate(new Options { Certificate = new string('A', 40) }));
        }

        [Fact]
        public void NextStartRemovesPartialFilesOfAnEarlierRun()
        {
            Support.NewRoot();
            string partial = Path.Combine(Support.Folder(), ".belbetra-chat-x.part");
            File.WriteAllText(partial, "halb");
            TransferFiles.RegisterPartial(partial);
            // Running CleanupPending, as a new start does, deletes every registered partial file.
            TransferFiles.CleanupPending();
            Assert.False(File.Exists(partial));
        }

        [Fact]
        public void InstallReplacesTheSameProgramAndRefusesAForeignOne()
        {
            string folder = Support.Folder(), destination = Path.Combine(folder, "App", "BelbeTra-Chat.exe");
            // Install returns the destination and copies the bytes unchanged.
            Assert.Equal(destination, Installation.Install(Program, destination));
            Assert.Equal(File.ReadAllBytes(Program), File.ReadAllBytes(destination));
            // Installing the same program again keeps the replaced copy as .previous.
            Installation.Install(Program, destination);
            Assert.True(File.Exists(destination + ".previous"));
            string foreign = typeof(StartTests).Assembly.Location;
            // The test assembly is a different program, so installing it over the destination
            // throws IOException.
            Assert.Throws<IOException>(() => Installation.Install(foreign, destination));
        }

        [Fact]
        public void VisualPreviewDemoEndsAfterItsSeconds()
        {
            string home = Support.Folder();
            var watch = Stopwatch.StartNew();
            using (Process demo = Start(home, "--visual-preview-demo 2"))
                Assert.True(demo.WaitForExit(30000));
            // The run must last at least the 2 seconds asked for and end within 30.
            Assert.InRange(watch.ElapsedMilliseconds, 2000, 30000);
        }
    }
}
