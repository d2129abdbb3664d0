// The stand-in Unity player: passes its command line through (the game reads Environment.GetCommandLineArgs),
// runs the game's [RuntimeInitializeOnLoadMethod] methods around loading the boot scene, then runs the frame
// loop in real time. A client reads typed commands from the terminal or a piped file (see Commands.cs); a
// dedicated server (-server or -batchmode) reads none and runs until the game quits. SIGTERM and SIGINT ask
// the game to quit (Application.Quit), as Unity's player does; a second signal ends the process at once.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using HotelTogether.Core;
using UnityEngine;

namespace UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Boot();
            bool headless = args.Any(a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(a, "-server", StringComparison.OrdinalIgnoreCase));
            var loop = new FrameLoop(headless ? null : Console.In);
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, loop.OnSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, loop.OnSignal))
            {
                loop.Run();
            }

            Console.Out.Flush();
            return Application.ExitCode;
        }

        /// <summary>What the player does before its first frame: the start-up methods around loading the boot scene.</summary>
        public static void Boot()
        {
            Engine.InstallSyncContext();
            var game = typeof(BuildInfo).Assembly;
            Engine.RunRuntimeInitializeMethods(game, RuntimeInitializeLoadType.SubsystemRegistration,
                RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen,
                RuntimeInitializeLoadType.BeforeSceneLoad);
            BootScene.Load();
            Engine.RunRuntimeInitializeMethods(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }
    }

    /// <summary>Steps the engine at its frame time, sleeping to keep real time, and runs queued commands between frames.</summary>
    public sealed class FrameLoop
    {
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>False runs frames back to back without sleeping (scripted tries and tests).</summary>
        public bool RealTime = true;
        private volatile bool inputEnded;
        private volatile bool signalled;
        private bool signalHandled;
        private double due;

        public Commands Commands { get; }

        public FrameLoop(TextReader input)
        {
            Commands = new Commands(this, Console.IsInputRedirected);
            if (input == null)
            {
                return;
            }

            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    lines.Enqueue(line);
                }

                inputEnded = true;
            }) { IsBackground = true, Name = "stdin" }.Start();
        }

        public void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            if (signalled)
            {
                Environment.Exit(1);
            }

            signalled = true;
        }

        public void Run()
        {
            // The first frame (Start, the first screen) comes before any typed command.
            Frame();
            while (!Application.QuitRequested)
            {
                if (lines.TryDequeue(out string line))
                {
                    Commands.Execute(line);
                    continue;
                }

                if (inputEnded)
                {
                    // The typed input is over: one more second, then quit as a closed window would.
                    RunFor(1f);
                    Application.Quit();
                    return;
                }

                Frame();
            }
        }

        /// <summary>One frame, then sleeps until the next is due; a loop that fell behind carries on from now.</summary>
        public void Frame()
        {
            if (signalled && !signalHandled)
            {
                signalHandled = true;
                Application.Quit();
            }

            if (Application.QuitRequested)
            {
                return;
            }

            if (Application.targetFrameRate > 0)
            {
                Engine.FrameTime = 1f / Application.targetFrameRate;
            }

            Engine.Step();
            due += Engine.FrameTime;
            double wait = due - clock.Elapsed.TotalSeconds;
            if (wait > 0 && RealTime)
            {
                Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            else if (wait < -0.25)
            {
                due = clock.Elapsed.TotalSeconds;
            }
        }

        /// <summary>Frames for the given seconds of game time (stops early if the game quits).</summary>
        public void RunFor(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Engine.FrameTime));
            for (int i = 0; i < frames && !Application.QuitRequested; i++)
            {
                Frame();
            }
        }
    }
}
