/*
 * Starts the game through Harness under different conditions: batch-mode server, normal client,
 * wrong version, no internet, no game server, failing Addressables downloads, a dropped
 * connection, and one wallet on two clients. Each test checks which scene is reached, which panel
 * sits under Preview, and whether the network client became active. Failing swaps an Addressables
 * key's factory for one that throws, and restores the real asset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Mirror;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Xunit;

public class ConnectionTests
{
    /// <summary>
    /// Long is used wherever startup steps have to pass before the lobby or a panel appears.
    /// </summary>
    const float Long = 600f; // game seconds: the version check, the probe and the intro wait in real time

    static bool InLobby() => SceneManager.GetActiveScene().name == "Lobby" && Player.LocalPlayer != null;

    /// <summary>
    /// GetComponentsInChildren lists Preview's own Transform first, which Skip(1) drops; the parent
    /// filter keeps only direct children, and only active ones are found.
    /// </summary>
    static string[] PanelsShown() =>
        GameObject.Find("Preview").GetComponentsInChildren<Transform>().Skip(1).Where(t => t.parent.name == "Preview").Select(t => t.name).ToArray();

    [Fact]
    public void BatchModeStartsTheServerOnTheProfilePortWithItsMatchMaker()
    {
        Harness.Start(batchMode: true);

        Harness.Until(() => MatchMaker.Instance != null);

        Assert.True(NetworkServer.active);
        // Connect throws when nothing listens on the port, so reaching the next line shows the
        // server is listening.
        using var probe = new TcpClient();
        probe.Connect(IPAddress.Loopback, EnvironmentManager.Current.networkPort);
        Assert.False(NetworkClient.active);
    }

    [Fact]
    public void ClientStartPreloadsTheDeckThenSpawnsItsPlayerAndOpensTheLobby()
    {
        Harness.Start();

        Harness.Until(InLobby, Long);

        Assert.True(Player.LocalPlayer.isLocalPlayer);
        Assert.True(NetworkClient.isConnected);
        Assert.NotNull(MatchMaker.Instance);
        var ids = DeckService.Deck.cards.Select(c => c.card.id).ToList();
        // At least 11 cards, with no repeated id.
        Assert.True(ids.Count >= 11 && ids.Distinct().Count() == ids.Count);
        Assert.Empty(new[] { "bison", "essence", "spell_book", "forest_arrow", "lost_magic", "sandglass", "jihn", "cruel_execution",
            "explosive_mixture", "swap_potion" }.Except(ids));
        // Single throws unless exactly one ability in the whole deck has the SelectChoise effect.
        var choices = DeckService.Deck.cards.SelectMany(c => c.card.abilities).Single(a => a.effect == AbilityEffect.SelectChoise).choices;
        Assert.Equal(new[] { "gain_mana_red2_coin", "gain_mana_green2_coin", "gain_mana_blue2_coin" }, choices.Select(a => a.id));
    }

    [Fact]
    public void AClientOfAnotherVersionGetsTheVersionPanelAndDoesNotConnect()
    {
        Harness.Start();
        // Set after Start but before any frame runs, so the version check first sees "0.9".
        Application.version = "0.9";

        Harness.Until(() => GameObject.FindObjectOfType<VersionMissMatch>() != null, Long);
        // Runs two more seconds of frames so the panels settle before they are read.
        Harness.Frames(2);

        Assert.Equal(new[] { "VersionMissMatch(Clone)" }, PanelsShown());
        Assert.False(NetworkClient.active);
    }

    [Fact]
    public void WithoutInternetTheClientShowsTheNoInternetPanel()
    {
        Harness.Start();
        // One second of frames is enough for the reachability check to show its panel.
        Application.internetReachability = NetworkReachability.NotReachable;

        Harness.Frames(1);

        Assert.Equal(new[] { "NoInternet(Clone)" }, PanelsShown());
        Assert.False(NetworkClient.active);
    }

    [Fact]
    public void AGameServerThatDoesNotAnswerShowsTheMaintenancePanel()
    {
        // Set only around Start and cleared in finally, so the starts of later tests do not see
        // it.
        System.Environment.SetEnvironmentVariable("GAME_NO_SERVER", "1");
        try { Harness.Start(); }
        finally { System.Environment.SetEnvironmentVariable("GAME_NO_SERVER", null); }

        Harness.Until(() => PanelsShown().Length > 0, Long);

        Assert.Equal(new[] { "MaintenanceWork(Clone)" }, PanelsShown());
        Assert.False(NetworkClient.active);
    }

    /// <summary>Runs the job while the asset at the key fails to load, as a download that broke off; then serves it again.</summary>
    static void Failing<T>(string key, Action job)
    {
        // Loads and keeps the real asset first; the finally block re-registers a factory returning
        // it, even when the job fails.
        var asset = Harness.Run(Addressables.LoadAssetAsync<T>(key).Task);
        Addressables.RegisterFactory(key, () => throw new KeyNotFoundException($"'{key}' could not be downloaded"));
        try { job(); }
        finally { Addressables.RegisterFactory(key, () => asset); }
    }

    [Fact]
    public void WithoutItsVideosTheClientStillConnectsAndABotMatchStillStarts()
    {
        Harness.Start();
        // Nested, so both videos fail during the same run.
        Failing<VideoClip>("Intro", () => Failing<VideoClip>("IntroLobby", () =>
        {
            Harness.Until(InLobby, Long);
            new GameObject("VPMoving").AddComponent<VideoPlayer>();
            Player.LocalPlayer.NetworkwalletName = "0xaaaa000000000000000000000000000000000001";
            Player.LocalPlayer.CmdCreateAgentMatch();

            Harness.Until(() => SceneManager.GetActiveScene().name == "Game", 60);
        }));
    }

    [Fact]
    public void AContentPreloadThatFailsShowsTheNoInternetPanel()
    {
        Harness.Start();
        Failing<UnityEngine.U2D.SpriteAtlas>("Cards", () => Harness.Until(() => PanelsShown().Length > 0, Long));

        Assert.Equal(new[] { "NoInternet(Clone)" }, PanelsShown());
        Assert.False(NetworkClient.active);
    }

    [Fact]
    public void ALostConnectionGoesBackToBootstrapAndReconnects()
    {
        Harness.Start();
        Harness.Until(InLobby, Long);
        var first = Player.LocalPlayer;
        var loaded = new List<string>();
        // Records every scene loaded from the disconnect until the new lobby, so the exact order
        // can be asserted.
        void Loaded(Scene scene, LoadSceneMode mode) => loaded.Add(scene.name);
        SceneManager.sceneLoaded += Loaded;
        try
        {
            NetworkClient.connection.Disconnect();

            Harness.Until(() => InLobby() && Player.LocalPlayer != first, Long);
        }
        finally { SceneManager.sceneLoaded -= Loaded; }

        Assert.Equal(new[] { "Bootstrap", "Lobby" }, loaded);
        // A destroyed Unity object compares equal to null, so this shows the first player object
        // was destroyed.
        Assert.True(first == null);
        // Only the new connection remains on the server.
        Assert.Single(NetworkServer.connections);
    }

    [Fact]
    public void TheSameWalletOnASecondClientSendsTheFirstToTheSwitchScene()
    {
        const string wallet = "0x00000000000000000000000000000000000000a1";
        Harness.Start();
        Harness.Until(InLobby, Long);
        var first = Player.LocalPlayer;
        bool synced = false;
        // Any domain change on the first player shows the server has answered its wallet check.
        first.OnDomainWalletChanged += _ => synced = true;
        first.CmdSetCastleSkin(0);
        _ = first.WaitForCastleSyncAndReconnect(wallet);
        Harness.Until(() => synced, Long);

        var second = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        second.CmdSetCastleSkin(0);
        _ = second.WaitForCastleSyncAndReconnect(wallet);

        Harness.Until(() => SceneManager.GetActiveScene().name == "Switch", Long);
        Assert.Equal(wallet, second.walletName);
        // The first client's wallet is cleared to the empty string.
        Assert.Equal("", first.walletName);
    }
}
