using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HotelTogether.Backend;
using HotelTogether.Config;
using HotelTogether.Core;
using UnityEngine;
using UnityPlayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HotelTogether.Tests
{
    /// <summary>
    /// The game started as the stand-in player starts it (start-up methods, boot scene, frame loop), driven by the
    /// player's typed commands with frames run back to back. Each game gets its own data folder.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public readonly FrameLoop Loop;
        public readonly string DataDir;

        /// <summary>A client, or a dedicated server started with the given command line.</summary>
        public Game(string dataDir = null, string serverArguments = null)
        {
            DataDir = dataDir ?? NewDataDir();
            Environment.SetEnvironmentVariable("HOTEL_TOGETHER_DATA", DataDir);
            Engine.Reset();
            ServiceFactory.Reset();
            // A hosted game listens on a free port, so a game or server running beside the tests can't hold it.
            EnvironmentConfig.Instance.LocalServerPort = Process.FreePort();
            // A new run reads its settings and its command line again (both are read once per process).
            typeof(GameSettings).GetField("_loaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            GameRuntime.OverrideForTests(serverArguments == null ? GameRole.Client : GameRole.DedicatedServer, serverArguments?.Split(' '));
            UnityPlayer.Program.Boot();
            Loop = new FrameLoop(null) { RealTime = false };
            Loop.Frame();
        }

        public static string NewDataDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ht-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs typed commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                foreach (string command in commands) Loop.Commands.Execute(command);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public string Screen() => Do("screen");

        /// <summary>Runs frames until the condition holds (or fails after the given game seconds).</summary>
        public void WaitUntil(Func<bool> condition, float seconds = 30f, string what = "condition")
        {
            for (float t = 0f; t < seconds; t += Engine.FrameTime)
            {
                if (condition()) return;
                Loop.Frame();
            }
            Assert.True(condition(), "timed out waiting for " + what + "\n" + Screen());
        }

        /// <summary>Hosts a game from the menu (DEV: LOCAL HOST). False, with the refusal checked, once the beta has ended.</summary>
        public bool HostDevelopmentGame()
        {
            Do("click DEV: LOCAL HOST", "wait 0.5");
            if (BetaAccess.IsExpired)
            {
                Assert.Contains(BetaAccess.ExpiredPlayerMessage, Screen());
                return false;
            }
            Assert.Contains("START SHIFT", Screen());
            return true;
        }

        public void Dispose()
        {
            Engine.Reset();
            ServiceFactory.Reset();
        }
    }

    /// <summary>A stand-in program (the backend or a dedicated server) run as its own process on a free loopback port.</summary>
    public sealed class Process : IDisposable
    {
        private readonly System.Diagnostics.Process process;
        private readonly StringBuilder output = new StringBuilder();

        private Process(string program, string arguments, string dataDir)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, program)}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            start.Environment["HOTEL_TOGETHER_DATA"] = dataDir ?? Game.NewDataDir();
            process = System.Diagnostics.Process.Start(start);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public bool HasExited => process.HasExited;
        public int ExitCode => process.ExitCode;

        /// <summary>The backend stand-in on a free port; its URL is http://127.0.0.1:port.</summary>
        public static Process Backend(out int port)
        {
            port = FreePort();
            var backend = new Process("Backend.dll", "--port " + port, null);
            backend.WaitFor("127.0.0.1:" + port);
            return backend;
        }

        /// <summary>A dedicated server (the player with -server) with the given extra arguments.</summary>
        public static Process Server(string arguments, string dataDir = null) =>
            new Process("UnityPlayer.dll", "-server -batchmode -nographics " + arguments, dataDir);

        /// <summary>The client player fed typed commands from a piped file, run to its end.</summary>
        public static string Client(string dataDir, params string[] commands)
        {
            var client = new Process("UnityPlayer.dll", string.Empty, dataDir);
            client.process.StandardInput.Write(string.Join("\n", commands) + "\n");
            client.process.StandardInput.Close();
            Assert.True(client.process.WaitForExit(60000), "the client did not quit\n" + client.Output);
            client.process.WaitForExit();
            return client.Output;
        }

        /// <summary>Waits for the text in the output (also after the process ended) and returns its line.</summary>
        public string WaitFor(string text, float seconds = 20f)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                if (process.HasExited)
                {
                    process.WaitForExit();
                    Assert.True(Output.Contains(text), "no '" + text + "' in:\n" + Output);
                    break;
                }
                Assert.False(clock.Elapsed.TotalSeconds > seconds, "no '" + text + "' in:\n" + Output);
                System.Threading.Thread.Sleep(50);
            }
            string all = Output;
            int at = all.LastIndexOf('\n', all.IndexOf(text, StringComparison.Ordinal)) + 1;
            int end = all.IndexOf('\n', at);
            return end < 0 ? all.Substring(at) : all.Substring(at, end - at);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
            process.Dispose();
        }
    }
}
