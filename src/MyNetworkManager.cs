/*
 * Runs both sides of a Mirror game connection. In batch mode it starts a server that tracks player
 * counts and cleans up matches when players leave. Otherwise, as a client, it checks internet
 * access, the app version and server reachability before connecting. It then downloads and loads
 * Addressables content, plays an intro video and starts the client. After a client disconnect, it
 * reloads the bootstrap scene and reconnects through the same reachability check.
 */
using System;
using System.Net.Sockets;
using UnityEngine;
using Mirror;
using UnityEngine.Video;
using UnityEngine.SceneManagement;
using System.Threading.Tasks;
using System.Net;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Thirdweb.Examples.Scripts.Services;
using Model;

public class MyNetworkManager : NetworkManager
{
    [SerializeField] private GameObject backgroundImage;
    [SerializeField] private ProgressBarUI progressBarUI;
    [SerializeField] private VideoPlayer introVideoPlayer;
    [SerializeField] private CanvasGroup imageCanvasGroup;
    [SerializeField] private CanvasGroup logoCanvasGroup;
    [SerializeField] private float imageFadeDuration = 1f;
    [SerializeField] private string bootstrapSceneName = "Bootstrap";
    private Coroutine reconnectCoroutine;
    private bool isHandlingDisconnect = false;
    private bool isVersionValid = false;
    /// <summary>
    /// Null until the intro clip has loaded successfully; OnDestroy releases it only when it holds
    /// a valid handle.
    /// </summary>
    private AsyncOperationHandle<VideoClip>? currentVideoHandle;

    public override void OnStartServer()
    {
        base.OnStartServer();
    }

    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        base.OnServerAddPlayer(conn);

        UpdatePlayersOnline();
    }
    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // Player cleanup runs only when the connection had spawned an identity.
        if (conn.identity)
        {
            Player leaver = conn.identity.GetComponent<Player>();
            if (leaver)
            {
                leaver.NetworkmyCastle = CastleState.Offline;

                var match = leaver.currentMatch;
                if (match != null && MatchMaker.Instance.TryGetMatchManager(match.matchID, out var matchManager))
                {
                    // A free match that never filled is cancelled outright, while a match already
                    // in play is told which wallet left so it can carry on without that player.
                    if (match.matchType == MatchType.Free && !match.matchFull)
                    {
                        MatchMaker.Instance.CancelFreeMatchOnServer(match.matchID);
                    }
                    else if (match.inMatch)
                    {
                        matchManager.HandlePlayerDisconnected(leaver.walletName);
                    }
                }

                // The spectator check is separate from the match check, so a player who is both in
                // a match and spectating is handled for both.
                var specMatchId = leaver.spectatorMatchId;
                if (specMatchId != null && MatchMaker.Instance.TryGetMatchManager(specMatchId, out var matchManagerSpec))
                {
                    matchManagerSpec.HandleSpectatorDisconnected(conn);
                }
            }

            // The player object is destroyed before the base call and the player count refresh.
            NetworkServer.Destroy(conn.identity.gameObject);
        }
        base.OnServerDisconnect(conn);
        UpdatePlayersOnline();
    }

    [Server]
    private void UpdatePlayersOnline()
    {
        // Guard for the Server attribute: called on a non-server instance, it only logs a warning
        // and does nothing.
        if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void MyNetworkManager::UpdatePlayersOnline()' called when server was not active"); return; }

        // The count covers every connection, including ones that have no Player yet, and is
        // written to each Player. For example, three connections with two spawned players give
        // both players a count of 3.
        int count = NetworkServer.connections.Count;

        foreach (var conn in NetworkServer.connections.Values)
        {
            if (conn != null && conn.identity != null && conn.identity.TryGetComponent<Player>(out var player))
            {
                player.NetworkplayerCount = count;
            }
        }
    }

    public override async void Start()
    {
        // A batch-mode build acts as the server. The port from the current environment is set
        // before base.Start, so the transport uses it when the server starts.
        if (Application.isBatchMode)
        {
            GetComponent<TelepathyTransport>().port = EnvironmentManager.Current.networkPort;
            base.Start();
            LogInit.Info("[NetworkManager] Start Server]");
            return;
        }

        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            ShowNoInternetMessage();
            return;
        }

        // Client start order: internet check, version check, server reachability, content preload,
        // base.Start, then the intro and connection. Each failed step shows a panel and stops the
        // chain.
        try
        {
            isVersionValid = await VersionService.CheckVersionAsync(Application.version);
        }
        catch (Exception e)
        {
            LogInit.Error($"[NetworkManager] Error checking version: {e}");
            ShowNoInternetMessage();
            return;
        }

        if (!isVersionValid)
        {
            ShowVersionMissMatchMessage();
            return;
        }

        // Any exception from reachability or preloading, including a failed download or asset
        // load, ends in the no-internet panel.
        try
        {
            bool reachable = await IsServerReachableAsync(3, 5000);
            if (reachable)
            {
                await PreloadContentAsync();
                
                base.Start();
                
                await PlayIntroThenConnectAndOpenLobbyAsync();
            }
            else
            {
                ShowMaintenanceWorkMessage();
            }
        }
        catch (Exception e)
        {
            LogInit.Error($"[NetworkManager] Addressables preload failed: {e}");
            ShowNoInternetMessage();
        }
    }

    private void ShowNoInternetMessage()
    {
        DialogManager.Instance?.ShowNoInternetPanel();
    }

    private void ShowMaintenanceWorkMessage()
    {
        DialogManager.Instance?.ShowMaintenanceWorkPanel();
    }

    private void ShowVersionMissMatchMessage()
    {
        DialogManager.Instance?.ShowVersionMissMatchPanel();
    }


    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();
        // Fire-and-forget, so Mirror's disconnect callback returns right away while the bootstrap
        // sequence runs on.
        _ = ReturnToBootstrapOnDisconnect();
    }

    private async Task ReturnToBootstrapOnDisconnect()
    {
        // StopClient further down can raise OnClientDisconnect again. This flag turns those repeat
        // calls away until the current sequence finishes.
        if (isHandlingDisconnect) return;
        isHandlingDisconnect = true;

        try
        {
            // Errors from hiding panels are swallowed, so the scene reload still happens.
            try
            {
                DialogManager.Instance?.HideAllPanels();
                DialogManager.Instance?.HideUtilityThirdWeb();
            }
            catch { }

            var op = SceneManager.LoadSceneAsync(bootstrapSceneName, LoadSceneMode.Single);
            // Polls once per yield until the Single-mode load replaces the current scenes, so the
            // panels below show in the bootstrap scene.
            while (op != null && !op.isDone)
                await Task.Yield();

            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                ShowNoInternetMessage();
                return;
            }

            if (NetworkClient.isConnected || NetworkClient.active)
                StopClient();

            bool reachable = await IsServerReachableAsync(3, 5000);
            if (!reachable)
            {
                ShowMaintenanceWorkMessage();
                return;
            }

            // Address and port are read again from the environment before StartClient, as on first
            // launch.
            networkAddress = EnvironmentManager.Current.networkAddress;
            GetComponent<TelepathyTransport>().port = EnvironmentManager.Current.networkPort;

            StartClient();
        }
        catch (Exception e)
        {
            LogInit.Error($"[NetworkManager] Error in bootstrap: {e}");
        }
        finally
        {
            // Cleared even after an exception, so a later disconnect can run the sequence again.
            isHandlingDisconnect = false;
        }
    }

    private async Task PreloadContentAsync()
    {
        // Addressables must initialise before the catalog check. Updated catalogs are applied
        // before download sizes are measured, so the sizes match the newest content.
        var initHandle = Addressables.InitializeAsync();
        await initHandle.Task;
        
        var checkHandle = Addressables.CheckForCatalogUpdates(false);
        await checkHandle.Task;
        if (checkHandle.Status == AsyncOperationStatus.Succeeded)
        {
            var catalogs = checkHandle.Result;
            if (catalogs != null && catalogs.Count > 0)
            {
                var updateHandle = Addressables.UpdateCatalogs(checkHandle.Result, true);
                await updateHandle.Task;
                Addressables.Release(updateHandle);
            }
        }
        Addressables.Release(checkHandle);

        var keys = new System.Collections.Generic.List<object> { "game-prefab", "game-video", "game-audio", "game-sfx", "game-cards", "game-scenes", "game-panels", "game-castles" };

        var sizeHandle = Addressables.GetDownloadSizeAsync(keys);
        await sizeHandle.Task;
        // A failed size query counts as 0 bytes, which takes the "already cached" branch and skips
        // the download.
        long totalBytes = sizeHandle.Status == AsyncOperationStatus.Succeeded ? sizeHandle.Result : 0L;
        Addressables.Release(sizeHandle);

        progressBarUI?.SetVisible(true);

        if (totalBytes > 0)
        {
            LogInit.Info("[NetworkManager] Download total: " + FormatBytes(totalBytes));
            var dlHandle = Addressables.DownloadDependenciesAsync(keys, Addressables.MergeMode.Union, false);

            // Progress is pushed once per frame while the combined download for all keys runs.
            while (!dlHandle.IsDone)
            {
                progressBarUI?.SetProgress(dlHandle.PercentComplete);
                await Task.Yield();
            }

            if (dlHandle.Status != AsyncOperationStatus.Succeeded)
            {
                Addressables.Release(dlHandle);
                throw new Exception("DownloadDependenciesAsync failed for combined keys");
            }

            Addressables.Release(dlHandle);
            progressBarUI?.SetProgress(1f);
            LogInit.Info("[NetworkManager] Download complete");
        }
        else
        {
            progressBarUI?.SetProgress(1f);
            LogInit.Info("[NetworkManager] Everything already cached");
        }

        // The atlas handle is not released here, so the atlas stays loaded for the deck sprites
        // taken from it below.
        var atlasHandle = Addressables.LoadAssetAsync<UnityEngine.U2D.SpriteAtlas>("Cards");
        await atlasHandle.Task;

        if (atlasHandle.Status != AsyncOperationStatus.Succeeded)
        {
            Addressables.Release(atlasHandle);
            throw new Exception("Failed to load SpriteAtlas 'Cards'");
        }

        var deckHandle = Addressables.LoadAssetAsync<DeckAsset>("DeckAsset");
        await deckHandle.Task;
        if (deckHandle.Status != AsyncOperationStatus.Succeeded)
        {
            Addressables.Release(deckHandle);
            throw new Exception("Failed to load DeckAsset 'DeckAsset'");
        }

        var deck = deckHandle.Result;
        // The deck's sprites need the atlas loaded first; the deck is then set in DeckService for
        // other code to use.
        deck.LoadSpritesFromAtlas(atlasHandle.Result);
        DeckService.SetDeck(deck);

        await DeckAudioService.Instance.PreloadDeckSfxAsync();

        // Short pause so the full progress bar is visible before it is hidden.
        await Task.Delay(150);
        progressBarUI?.SetVisible(false);
    }
    
    /// <summary>
    /// Divides by 1024 until the value is under 1024 in the current unit. For example, 1536 gives
    /// "1.5 KB" and 2621440 gives "2.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double kb = bytes / 1024.0; if (kb < 1024) return $"{kb:0.0} KB";
        double mb = kb / 1024.0; if (mb < 1024) return $"{mb:0.0} MB";
        double gb = mb / 1024.0; return $"{gb:0.0} GB";
    }
    /// <summary>
    /// Tries up to the given number of times, waiting one second after each failure, including the
    /// last. With the defaults, the worst case is about 3 × (5 s + 1 s) plus DNS time.
    /// </summary>
    private async Task<bool> IsServerReachableAsync(int retries = 3, int timeoutMs = 5000)
    {
        for (int i = 0; i < retries; i++)
        {
            if (await TryConnectAsync(timeoutMs)) return true;
            await Task.Delay(1000);
        }
        return false;
    }

    private async Task<bool> TryConnectAsync(int timeoutMs)
    {
        try
        {
            var host = EnvironmentManager.Current.networkAddress;
            var port = EnvironmentManager.Current.networkPort;

            var addrs = await Dns.GetHostAddressesAsync(host);
            // Only the first IPv4 address is tried, because the TcpClient is created for
            // InterNetwork; a host with only IPv6 addresses counts as unreachable.
            var ipv4 = Array.Find(addrs, ip => ip.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 == null) return false;

            using (var client = new TcpClient(AddressFamily.InterNetwork))
            {
                var connect = client.ConnectAsync(ipv4, port);
                var timeout = Task.Delay(timeoutMs);
                // Whichever task finishes first decides the result. If the timeout wins, the using
                // block disposes the client and abandons the pending connect. DNS or socket
                // exceptions also return false.
                var firstIsConnect = await Task.WhenAny(connect, timeout) == connect;
                return firstIsConnect && client.Connected;
            }
        }
        catch { return false; }
    }

    private async Task PlayIntroThenConnectAndOpenLobbyAsync()
    {
        networkAddress = EnvironmentManager.Current.networkAddress;
        GetComponent<TelepathyTransport>().port = EnvironmentManager.Current.networkPort;

        await PlayIntroVideoAsync("Intro");
    }

    /// <summary>
    /// If the clip fails to load, the client connects at once with no video. Otherwise playback
    /// starts, and the connection follows one second later without waiting for the video to end.
    /// </summary>
    private async Task PlayIntroVideoAsync(string videoName)
    {
        var handle = Addressables.LoadAssetAsync<VideoClip>(videoName);
        await handle.Task;

        if (handle.Status != AsyncOperationStatus.Succeeded)
        {
            Addressables.Release(handle);
            base.StartClient();
            return;
        }

        currentVideoHandle = handle;
        introVideoPlayer.clip = handle.Result;
        // The fade of the image overlay is tied to the player's started event, so it begins when
        // playback really starts, not when Play is called.
        introVideoPlayer.started += OnIntroVideoStarted;
        introVideoPlayer.Play();

        await Task.Delay(1000);
        base.StartClient();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // Frees the intro clip only if it was loaded and its handle is still valid.
        if (currentVideoHandle.HasValue && currentVideoHandle.Value.IsValid())
            Addressables.Release(currentVideoHandle.Value);
    }

    private async void OnIntroVideoStarted(VideoPlayer source)
    {
        if (imageCanvasGroup != null)
        {
            float elapsed = 0f;
            // Alpha falls linearly with time; with a 1-second duration, it is 0.5 after half a
            // second. The final assignment sets alpha to 0 even when the duration is zero or
            // negative and the loop never runs.
            while (elapsed < imageFadeDuration)
            {
                elapsed += Time.deltaTime;
                imageCanvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / imageFadeDuration);
                await Task.Yield();
            }
            imageCanvasGroup.alpha = 0f;
        }
    }
}
