/*
 * Starts the HTTP server on the port given as the first argument, or 8765 without one. It hands
 * the server a reader for embedded resources and the text of the embedded db.json, prints the
 * local address, and then blocks until Ctrl+C stops the server.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace CheatDetector
{
    public static class Program
    {
        public static void Log(string msg)
        {
            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + msg);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            Assembly asm = Assembly.GetExecutingAssembly();
            Func<string, byte[]> www = delegate (string name)
            {
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    // A missing resource gives null rather than throwing, so db.json must be
                    // embedded for the UTF-8 decoding below to succeed.
                    if (s == null) return null;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            };
            Server.Start(port, www, Encoding.UTF8.GetString(www("db.json")));
            if (!Server.IsRunning) Environment.Exit(1);
            Console.WriteLine("http://127.0.0.1:" + port + "/");

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling keeps the process alive, so Stop runs and WaitOne below returns,
                // which lets Main end normally.
                e.Cancel = true;
                Server.Stop();
                stop.Set();
            };
            stop.WaitOne();
        }
    }
}
