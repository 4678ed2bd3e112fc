using System;
using System.IO;
using System.Text;
using Hoard.Play;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hoard.Tests.Jobs
{
    /// <summary>One game booted by the start's own Boot (listen host, plug-ins, world, player) for every job
    /// test: the plug-in patches the process once, so all job tests share it. Each test works at its own spot.</summary>
    public sealed class Game : IDisposable
    {
        public readonly Boot Boot;
        public readonly Commands Commands;
        public readonly string Data;
        readonly StringWriter _out = new StringWriter();
        readonly TextWriter _console = System.Console.Out;

        public Game()
        {
            Data = Path.Combine(Path.GetTempPath(), "hoard-tests-" + Guid.NewGuid().ToString("N"));
            System.Console.SetOut(_out);
            MessageHud.Shown += text => System.Console.WriteLine("[msg] " + text);
            Terminal.Output += text => System.Console.WriteLine("[console] " + text);
            Boot = Boot.Start(new Boot.Options { DataFolder = Data });
            Commands = new Commands(Boot);
        }

        /// <summary>Everything printed since the game booted (log, messages, console, the start's lines).</summary>
        public string Output => _out.ToString();

        /// <summary>Runs the lines as typed into the start and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int from = _out.GetStringBuilder().Length;
            foreach (string line in lines) Commands.Run(line);
            return _out.GetStringBuilder().ToString(from, _out.GetStringBuilder().Length - from);
        }

        public void Dispose()
        {
            Boot.LeaveWorld(true);
            System.Console.SetOut(_console);
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
