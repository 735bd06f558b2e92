// The host: Unity's part of the start and no more. It sets the Application paths, runs the game's
// [RuntimeInitializeOnLoadMethod]s, registers the scene factories, loads Bootstrap and runs the frame loop,
// reading typed commands from standard input the way a person acts on the screen (see README).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        public const float FrameTime = 1f / 60f;

        public static int Main(string[] args)
        {
            bool batch = Array.IndexOf(args, "-batchmode") >= 0;
            var commands = new Commands();
            Start(batch);
            var input = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) input.Add(line);
                if (!batch) input.Add("quit");
            }) { IsBackground = true };
            reader.Start();
            bool running = true;
            Application.quitting += () => running = false;
            while (running)
            {
                var began = DateTime.UtcNow;
                if (commands.Idle && input.TryTake(out var line)) commands.Run(line);
                if (commands.Quit) break;
                PlayerLoop.RunFrame(FrameTime);
                commands.Frame();
                var rest = TimeSpan.FromSeconds(FrameTime) - (DateTime.UtcNow - began);
                if (rest > TimeSpan.Zero) Thread.Sleep(rest);
            }
            PlayerPrefs.Save(); // as the player writes them when it quits
            return 0;
        }

        /// <summary>Steps 1-5 of the start: paths and settings, the game's load hooks, scene factories, Bootstrap, and the
        /// game server (player mode: started on the first frame, before the client path of MyNetworkManager.Start runs).</summary>
        public static void Start(bool batchMode)
        {
            Application.dataPath = Setting("GAME_ASSETS", FindAssets());
            Application.streamingAssetsPath = Path.Combine(Application.dataPath, "StreamingAssets");
            Application.persistentDataPath = Setting("GAME_DATA", Path.Combine(Path.GetTempPath(), "castle-game"));
            Directory.CreateDirectory(Application.persistentDataPath);
            Application.isBatchMode = batchMode;
            Application.version = Setting("GAME_VERSION", "1.0");
            Application.internetReachability = Setting("GAME_OFFLINE", "") == "1" ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
            PlayerLoop.Install();
            var game = typeof(EnvironmentManager).Assembly;
            RuntimeInitializeOnLoadMethodAttribute.RunAll(game, RuntimeInitializeLoadType.SubsystemRegistration,
                RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            Scenes.Register();
            SceneManager.Load("Bootstrap", LoadSceneMode.Single);
            RuntimeInitializeOnLoadMethodAttribute.RunAll(game, RuntimeInitializeLoadType.AfterSceneLoad);
            if (batchMode) Bootstrap.SpawnMatchMakerWhenServerStarts();
            else if (Setting("GAME_NO_SERVER", "") != "1") PlayerLoop.Post(Bootstrap.StartServer); // first frame, before MyNetworkManager.Start
        }

        static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v != "" ? v : fallback;

        static string FindAssets()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "Assets", "Resources"))) return Path.Combine(dir.FullName, "Assets");
            return Path.GetFullPath("Assets");
        }
    }
}
