// Runs the game for the tests the way the host does: the stand-in back end in-process on a free loopback port,
// the host's start, and the frame loop pumped while a job runs.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public static class Harness
{
    static string backendUrl;

    /// <summary>The stand-in back end (REST, operator, chain), started once, and the settings that point the game at it.</summary>
    public static string Backend()
    {
        if (backendUrl != null) return backendUrl;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        backendUrl = $"http://127.0.0.1:{port}";
        StandIn.Backend.BackendHost.Build(new[] { "--urls", backendUrl, "--ACCESS_TOKEN_SECONDS=3" }).StartAsync().Wait();
        Environment.SetEnvironmentVariable("OPERATOR_URL", backendUrl);
        Environment.SetEnvironmentVariable("CHAIN_URL", backendUrl);
        Environment.SetEnvironmentVariable("GAS_STATION_URL", backendUrl + "/gasstation/v2");
        Environment.SetEnvironmentVariable("DATABASE_URL", backendUrl + "/api");
        return backendUrl;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A fresh world started as the host starts it (player mode unless batchMode), pointed at the back end;
    /// keepData: a restart, with the saved data (PlayerPrefs) of the last start.</summary>
    public static void Start(bool batchMode = false, bool keepData = false)
    {
        Backend();
        PlayerLoop.Reset();
        if (!keepData) Environment.SetEnvironmentVariable("GAME_DATA", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "castle-game-tests", Guid.NewGuid().ToString("N")));
        PlayerPrefs.Reload();
        int gamePort = FreePort();
        PlayerLoop.Post(() => EnvironmentManager.Current.networkPort = (ushort)gamePort); // first in the first frame: the game server on a free port
        Host.Program.Start(batchMode);
        EnvironmentManager.Current.apiUrl = backendUrl;
    }

    /// <summary>Runs frames until the condition holds; fails after timeout seconds of game time.</summary>
    public static void Until(Func<bool> condition, float timeout = 20f)
    {
        float end = Time.time + timeout;
        while (!condition())
        {
            if (Time.time > end) throw new TimeoutException("the game did not get there in time");
            PlayerLoop.RunFrame(Host.Program.FrameTime);
            Thread.Sleep(1);
        }
    }

    public static void Frames(float seconds) { float end = Time.time + seconds; Until(() => Time.time >= end, seconds + 1); }

    public static T Run<T>(Task<T> task) { Until(() => task.IsCompleted); return task.GetAwaiter().GetResult(); }
    public static void Run(Task task) { Until(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
}
