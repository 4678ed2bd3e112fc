// The start: plays the game's part. Program reads the options, boots the game, shows what the game
// would show (centre messages, console lines; the log prints itself) and runs the commands from a
// script file or standard input. The end of the input is a quit (shutdown with save).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Hoard.Play
{
    public static class Program
    {
        const string Usage =
            "usage: Play [--data <dir>] [--headless] [--name <character>] [--world <name>] [--server <port> | --connect <port>] [script]";

        public static int Main(string[] args)
        {
            var opt = new Boot.Options();
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(a + " needs a value");
                try
                {
                    switch (a)
                    {
                        case "--data": opt.DataFolder = Next(); break;
                        case "--headless": opt.Headless = true; break;
                        case "--name": opt.Name = Next(); break;
                        case "--world": opt.World = Next(); break;
                        case "--server": opt.ServerPort = int.Parse(Next()); break;
                        case "--connect": opt.ConnectPort = int.Parse(Next()); break;
                        case "-h": case "--help": System.Console.WriteLine(Usage + "\n" + Commands.Help); return 0;
                        default:
                            if (a.StartsWith("-") || script != null) throw new ArgumentException("unknown option " + a);
                            script = a;
                            break;
                    }
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException)
                {
                    System.Console.Error.WriteLine(e.Message + "\n" + Usage);
                    return 2;
                }
            }
            if (opt.ServerPort > 0 && opt.ConnectPort > 0) { System.Console.Error.WriteLine("--server and --connect exclude each other\n" + Usage); return 2; }
            if (script != null && !File.Exists(script)) { System.Console.Error.WriteLine("no script file " + script); return 2; }

            // What the player sees: centre messages and the console's lines.
            MessageHud.Shown += text => { foreach (string l in text.Split('\n')) System.Console.WriteLine("[msg] " + l); };
            Terminal.Output += text => System.Console.WriteLine("[console] " + text);

            Boot boot;
            try { boot = Boot.Start(opt); }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("[play] start failed: " + e);
                return 1;
            }
            Commands.Say(boot.Dedicated ? "dedicated server of world '" + opt.World + "' on 127.0.0.1:" + opt.ServerPort
                : boot.Client ? "joined 127.0.0.1:" + opt.ConnectPort + " as " + opt.Name
                : "in world '" + opt.World + "' as " + opt.Name + " (type help)");

            var cmd = new Commands(boot);
            if (script != null)
            {
                foreach (string line in File.ReadAllLines(script))
                {
                    if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) System.Console.WriteLine("> " + line.Trim());
                    if (!cmd.Run(line)) return 0;
                }
            }
            else
            {
                // Standard input is read on its own thread: the game keeps running frames while the player types.
                var lines = new BlockingCollection<string>();
                new Thread(() => { string l; while ((l = System.Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
                while (!lines.IsCompleted)
                {
                    if (lines.TryTake(out string line)) { if (!cmd.Run(line)) return 0; }
                    else boot.Frames(1);
                }
            }
            cmd.Run("quit");
            return 0;
        }
    }
}
