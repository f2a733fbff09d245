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
        /// </summary>
        public static bool Acquire(Mutex mutex, int timeout)
        {
            try { return mutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { return true; }
        }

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

        public static bool Send(string command)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(2000);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    writer.WriteLine(command);
                    return new StreamReader(pipe).ReadLine() == "ok";
                }
            }
            catch { return false; }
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
