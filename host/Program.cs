// The start: reads the settings, builds the first scene and runs frames, taking commands one a line from stdin.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine.StandIn;

namespace SpaceCom.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try { LoadSettings(args); }
            catch (Exception e) { Console.Error.WriteLine("spacecom: " + e.Message); return 2; }
            string logFile = Environment.GetEnvironmentVariable("SPACECOM_LOG");
            using var log = string.IsNullOrEmpty(logFile) ? null : new StreamWriter(logFile, false) { AutoFlush = true };
            Engine.Log = log;

            // Commands are read on their own thread so that frames run in real time while none is waiting.
            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();
            bool interactive = !Console.IsInputRedirected;

            using var session = new Session();
            session.Start();
            var clock = Stopwatch.StartNew();
            double due = 0, step = Session.Step * 1000;
            while (!session.Ended)
            {
                // Piped commands: time only moves by the frames they run. Without any (end of input, or a terminal
                // with nothing typed) frames run in real time until the game quits.
                bool realTime = interactive || commands.IsCompleted;
                int wait = realTime ? Math.Max(0, (int)(due - clock.Elapsed.TotalMilliseconds)) : Timeout.Infinite;
                if (commands.TryTake(out string command, wait))
                {
                    foreach (var line in session.Run(command)) Console.WriteLine(line);
                    Console.Out.Flush();
                    due = clock.Elapsed.TotalMilliseconds + step;
                }
                else if (realTime)
                {
                    session.Frames(1);
                    due = Math.Max(due + step, clock.Elapsed.TotalMilliseconds - 10 * step);
                }
            }
            return 0;
        }

        // KEY=VALUE lines of spacecom.settings (or --settings PATH), exported unless the environment already sets them.
        static void LoadSettings(string[] args)
        {
            string path = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--settings" && i + 1 < args.Length) path = args[++i];
                else throw new ArgumentException("usage: spacecom [--settings PATH]");
            }
            if (path == null && File.Exists("spacecom.settings")) path = "spacecom.settings";
            if (path == null) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (eq <= 0) throw new FormatException(path + ": not KEY=VALUE: " + line);
                string key = line.Substring(0, eq).Trim();
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(key)))
                    Environment.SetEnvironmentVariable(key, line.Substring(eq + 1).Trim());
            }
        }
    }
}
