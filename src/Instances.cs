using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace VelvoRo
{
    public static class Instances
    {
        public static string PipeName => "VelvoRo-" + Environment.UserName;

        /// <summary>
        /// A mutex left behind by a process that ended without releasing it counts as acquired.
        /// Where a named mutex does not reach other processes (Mono), an instance that still
        /// answers "ping" on the pipe until the timeout keeps it taken.
        /// </summary>
        public static bool Acquire(Mutex mutex, int timeout)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            bool held;
            try { held = mutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { held = true; }
            while (held && Answers())
            {
                if (watch.ElapsedMilliseconds >= timeout) { mutex.ReleaseMutex(); return false; }
                Thread.Sleep(100);
            }
            return held;
        }

        static bool Answers() { return Send("ping", 300); }

        /// <summary>
        /// Asks the running instance to show its window. When it answers, this start ends; when it
        /// does not, it may be closing, so this start waits briefly and takes over with a visible
        /// window.
        /// </summary>
        public static bool Resolve(Mutex mutex, out bool show)
        {
            show = true;
            if (Send("show")) return false;
            return Acquire(mutex, 5000);
        }

        /// <summary>
        /// Tries again until the timeout, since the server is briefly away between two
        /// connections.
        /// </summary>
        public static bool Send(string command, int timeout = 2000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            do
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                    {
                        pipe.Connect(Math.Max(1, timeout - (int)watch.ElapsedMilliseconds));
                        var writer = new StreamWriter(pipe) { AutoFlush = true };
                        writer.WriteLine(command);
                        if (new StreamReader(pipe).ReadLine() == "ok") return true;
                    }
                }
                catch { Thread.Sleep(50); }
            } while (watch.ElapsedMilliseconds < timeout);
            return false;
        }
    }

    /// <summary>
    /// Hands each line that another start sends through the pipe to the handler and answers "ok".
    /// </summary>
    public sealed class InstanceServer : IDisposable
    {
        readonly string name;
        readonly Action<string> handler;
        volatile bool stopped;
        NamedPipeServerStream current;

        public InstanceServer(string pipeName, Action<string> handler)
        {
            name = pipeName; this.handler = handler;
            Task.Run(new Action(Serve));
        }

        void Serve()
        {
            while (!stopped)
            {
                try
                {
                    using (var pipe = current = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
                    {
                        pipe.WaitForConnection();
                        if (stopped) return;
                        string command = new StreamReader(pipe).ReadLine();
                        if (command != null) handler(command.Trim());
                        new StreamWriter(pipe) { AutoFlush = true }.WriteLine("ok");
                    }
                }
                catch { if (!stopped) Thread.Sleep(500); }
            }
        }

        public void Dispose()
        {
            stopped = true;
            try { if (current != null) current.Dispose(); } catch { }
        }
    }
}
