using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Model;

public class MatchLoader : MonoBehaviour
{
    // ──────────────────────────────────────────────────────────────────────────
    //  ADDRESSABLE SCENE PATHS (tweak to match your Addressable keys)
    // ──────────────────────────────────────────────────────────────────────────
    private const string TutorialSceneAddress = "Tutorial";
    private const string SwitchSceneAddress = "Switch";
    private const string LobbySceneAddress = "Lobby";
    private const string HalloweenSceneAddress = "Game";
    private const string HalloweenSpectatorAddress = "GameSpectator";
    // ──────────────────────────────────────────────────────────────────────────
    //  Handles for each scene so we can fade + unload/reload when needed
    // ──────────────────────────────────────────────────────────────────────────
    // Currently used Scene setups, these will be swap depending on if it's a GameScene or SpectatorScene
    public static AsyncOperationHandle<SceneInstance>? GameSceneHandle { get; private set; }
    public static AsyncOperationHandle<SceneInstance>? SpectatorSceneHandle { get; private set; }
    // Tutorial and Lobby scene handles
    public static AsyncOperationHandle<SceneInstance>? TutorialSceneHandle { get; private set; }
    public static AsyncOperationHandle<SceneInstance>? LobbySceneHandle { get; private set; }

    [Header("Flow / FX")]
    [SerializeField] private bool hapticOnLoad = true;

    public static MatchLoader Instance { get; private set; }
    private AsyncOperationHandle<VideoClip>? lobbyVideoHandle;
    private static bool HasGameSceneHandle => IsValid(GameSceneHandle);
    private static bool HasSpectatorSceneHandle => IsValid(SpectatorSceneHandle);
    private static bool HasTutorialSceneHandle => IsValid(TutorialSceneHandle);
    private static bool HasLobbySceneHandle => IsValid(LobbySceneHandle);
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
            return;
        }



        // Unload Tutorial if it was already loaded 
        if (string.IsNullOrEmpty(TutorialSceneAddress))
        {
            return;
        }
        Scene scene = SceneManager.GetSceneByName(TutorialSceneAddress);
        if (scene.isLoaded)
        {
            SceneManager.UnloadSceneAsync(scene);
        }
    }

    void OnDestroy()
    {
        if (Instance == this)
            ReleaseLobbyVideo();
    }

    public IEnumerator LoadViaLoadingThenGame()
    {
        // Show Loading first
        yield return StartCoroutine(LoadLoadingScene());

        // Then bring the Game scene in, replacing the current one
        yield return StartCoroutine(LoadGameReplacingCurrent());
    }
    IEnumerator LoadLoadingScene()
    {
        Debug.Log("LoadLoadingScene");
        if (SceneManager.GetActiveScene().name == LobbySceneAddress)
        {
            var wantedGO = GameObject.Find("TipsTitle");
            if (wantedGO != null)
            {
                var cg = wantedGO.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.DOFade(1f, 0.5f);
                }
            }
            var hud = GameObject.Find("GlobalUIMenu");
            if (hud != null)
            {
                hud.SetActive(false);
            }

            // Preload the video and transition it from black to transparent
            yield return StartCoroutine(RunPreloadTransition());
        }


        yield return new WaitForSeconds(2f);
    }
    IEnumerator LoadGameReplacingCurrent()
    {
        PlayLoadHaptic();

        string chosenAddress = ResolveGameAddress();
        yield return base.StartCoroutine(LoadReplaceAsync(address: chosenAddress, (h) => GameSceneHandle = h));

        if (!HasGameSceneHandle)
        {
            LogInit.Error($"[MatchLoader] Failed to load addressable scene '{chosenAddress}'");
            yield break;
        }
        // If LobbyScene is addressable and currently loaded, unload it async


        yield return base.StartCoroutine(UnloadLobby());

        // If Spectator was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => SpectatorSceneHandle, (h) => SpectatorSceneHandle = h));

        // If Tutorial was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => TutorialSceneHandle, (h) => TutorialSceneHandle = h));

    }
    public IEnumerator UnloadGameAndLoadLobby()
    {
        yield return StartCoroutine(LoadLobbyReplacingCurrent());
        if (HasGameSceneHandle)
            yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => GameSceneHandle, (h) => GameSceneHandle = h));
    }

    public IEnumerator LoadGameAfterConnection()
    {
        string chosenAddress = ResolveGameAddress();
        yield return base.StartCoroutine(LoadReplaceAsync(address: chosenAddress, (h) => GameSceneHandle = h));

        if (!HasGameSceneHandle)
        {
            LogInit.Error($"[MatchLoader] Failed to load addressable scene '{chosenAddress}'");
            yield break;
        }
    }


    // ──────────────────────────────────────────────────────────────────────────
    //  FROM ANY STATE → SPECTATOR: fade cam → load Spectator (replace current) → fade cam
    // ──────────────────────────────────────────────────────────────────────────
    public IEnumerator LoadSpectatorReplacingCurrent(MatchType matchType)
    {
        PlayLoadHaptic();

        string chosenAddress = ResolveSpectatorAddress(matchType);
        yield return base.StartCoroutine(LoadReplaceAsync(address: chosenAddress, (h) => SpectatorSceneHandle = h));

        if (!HasSpectatorSceneHandle)
        {
            LogInit.Error($"[MatchLoader] Failed to load addressable scene '{chosenAddress}'");
            yield break;
        }
        // If LobbyScene is addressable and currently loaded, unload it async


        yield return base.StartCoroutine(UnloadLobby());

        // If Game was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => GameSceneHandle, (h) => GameSceneHandle = h));

        // If Tutorial was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => TutorialSceneHandle, (h) => TutorialSceneHandle = h));

    }
    public IEnumerator UnloadSpectatorAndLoadLobby()
    {
        yield return StartCoroutine(LoadLobbyReplacingCurrent());

        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => SpectatorSceneHandle, (h) => SpectatorSceneHandle = h));
    }
    // ──────────────────────────────────────────────────────────────────────────
    //  FROM ANY STATE → TUTORIAL: fade cam → load Tutorial (replace current) → fade cam
    // ──────────────────────────────────────────────────────────────────────────
    public IEnumerator LoadTutorialReplacingCurrent()
    {
        PlayLoadHaptic();

        yield return base.StartCoroutine(LoadReplaceAsync(address: TutorialSceneAddress, (h) => TutorialSceneHandle = h));

        if (!HasTutorialSceneHandle)
        {
            LogInit.Error("[MatchLoader] Failed to load addressable scene 'Tutorial'");
            yield break;
        }

        // If LobbyScene is addressable and currently loaded, unload it async
        yield return base.StartCoroutine(UnloadLobby());

        // If Game was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => GameSceneHandle, (h) => GameSceneHandle = h));

        // If Spectator was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => SpectatorSceneHandle, (h) => SpectatorSceneHandle = h));
    }
    public IEnumerator UnloadTutorialAndLoadLobby()
    {
        yield return StartCoroutine(LoadLobbyReplacingCurrent());
        if (HasTutorialSceneHandle)
            yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => TutorialSceneHandle, (h) => TutorialSceneHandle = h));
    }
    // ──────────────────────────────────────────────────────────────────────────
    //  LOAD (or RELOAD) THE LOBBY SCENE
    //
    //  This method:
    //    1) Checks if “Lobby” is the currently active SceneManager scene (using
    //       SceneManager.GetActiveScene()). If it is, skip reload entirely.
    //    2) Otherwise, load “Lobby” Addressable (with fade) → unload whichever of
    //       Game/Spectator/Tutorial is loaded → call Player.CmdOnStartLobby()
    // ──────────────────────────────────────────────────────────────────────────
    public IEnumerator LoadLobbyReplacingCurrent()
    {
        // 1) If the active scene is already “Lobby,” do not unload or reload; just notify the local player
        if (SceneManager.GetActiveScene().name == LobbySceneAddress)
        {
            if (Player.LocalPlayer != null)
                Player.LocalPlayer.CmdOnStartLobby();

            yield break;
        }

        yield return base.StartCoroutine(LoadReplaceAsync(LobbySceneAddress, (h) => LobbySceneHandle = h));
        if (!HasLobbySceneHandle)
        {
            LogInit.Error("[MatchLoader] Failed to load addressable scene 'Lobby'");
            yield break;
        }
        // If Game was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => GameSceneHandle, (h) => GameSceneHandle = h));

        // If Spectator was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => SpectatorSceneHandle, (h) => SpectatorSceneHandle = h));

        // If Tutorial was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => TutorialSceneHandle, (h) => TutorialSceneHandle = h));

        if (Player.LocalPlayer != null)
            Player.LocalPlayer.CmdOnStartLobby();

    }


    private IEnumerator UnloadLobby()
    {


        // If LobbyScene is addressable and currently loaded, unload it async
        if (HasLobbySceneHandle)
        {
            yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => LobbySceneHandle, (h) => LobbySceneHandle = h));
        }

        // Hide any dialogs, panels etc.
        DialogManager dlg = DialogManager.Instance;
        if (dlg != null)
        {
            dlg.HideAllPanels();
        }



    }

    public IEnumerator ForceSwitchAddressable()
    {
        // Unload all loaded scenes other than SwitchSceneAddress
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var s = SceneManager.GetSceneAt(i);
            if (s.isLoaded && s.name != SwitchSceneAddress)
            {
                // Unload the scene
                SceneManager.UnloadSceneAsync(s);

            }
        }
        // Preload Switch
        var loadSwitch = Addressables.LoadSceneAsync(SwitchSceneAddress, LoadSceneMode.Single, activateOnLoad: false);
        yield return loadSwitch;
        if (loadSwitch.Status != AsyncOperationStatus.Succeeded)
        {
            LogInit.Error("[MatchLoader] Failed to load addressable scene 'Switch'");
            Addressables.Release(loadSwitch);
            yield break;
        }

        //Fade out
        if (GlobalSceneFader.Instance != null)
            yield return GlobalSceneFader.Instance.FadeOut();

        // Activate Switch
        var act = loadSwitch.Result.ActivateAsync();
        while (!act.isDone)
            yield return null;

        // Fade in
        if (GlobalSceneFader.Instance != null)
            yield return GlobalSceneFader.Instance.FadeIn();

        // If LobbyScene is addressable and currently loaded, unload it async
        yield return base.StartCoroutine(UnloadLobby());

        // If Spectator was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => SpectatorSceneHandle, (h) => SpectatorSceneHandle = h));

        // If Game was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => GameSceneHandle, (h) => GameSceneHandle = h));

        // If Tutorial was loaded before, unload it (async)
        yield return base.StartCoroutine(UnloadHandleIfLoadedAsync(() => TutorialSceneHandle, (h) => TutorialSceneHandle = h));

    }

    private IEnumerator RunPreloadTransition()
    {
        // 1) Preload the video “IntroLobby”
        var vpGO = GameObject.Find("VPMoving");
        if (vpGO != null)
        {
            var vp = vpGO.GetComponent<VideoPlayer>();
            if (vp != null)
            {
                vp.playOnAwake = false;
                vp.skipOnDrop = false;
                vp.waitForFirstFrame = true;

                var videoClipHandle = Addressables.LoadAssetAsync<VideoClip>("IntroLobby");
                // Held while it plays; an earlier transition's clip is let go now that this load holds it
                ReleaseLobbyVideo();
                lobbyVideoHandle = videoClipHandle;
                while (!videoClipHandle.IsDone)
                    yield return null;

                if (videoClipHandle.Status == AsyncOperationStatus.Succeeded)
                    vp.clip = videoClipHandle.Result;

                vp.Prepare();
                while (vp.clip != null && !vp.isPrepared)
                    yield return null;

                // Start exactly at frame 15
                vp.frame = 15;

                vp.Play();
            }
        }

        // 2) Hide the “VPBackground” object
        var bgVPGO = GameObject.Find("VPBackground");
        if (bgVPGO != null)
        {
            bgVPGO.SetActive(false);
        }

        // 3) HIDE the two GameObjects BEFORE grabbing their CanvasGroups
        var lobbyAnim = GameObject.Find("LobbyAnimation");
        if (lobbyAnim != null)
        {
            lobbyAnim.SetActive(false);
        }

        var createGame = GameObject.Find("CreateGame");
        if (createGame != null)
        {
            createGame.SetActive(false);
        }

        // 4) Fade out the lobby background objects
        // ——————————————————————————————————————

        // Find the three GameObjects by name:
        var bgObjects = GameObject.Find("LobbyBackgroundObjects");
        var bgGO = GameObject.Find("Background");
        var cryptoGO = GameObject.Find("CryptoTable");

        // Grab the CanvasGroups from only the ones that still exist:
        CanvasGroup cgBackground = (bgGO != null) ? bgGO.GetComponent<CanvasGroup>() : null;
        CanvasGroup cgCrypto = (cryptoGO != null) ? cryptoGO.GetComponent<CanvasGroup>() : null;
        CanvasGroup cgObjects = (bgObjects != null) ? bgObjects.GetComponent<CanvasGroup>() : null;


        // 5) Fade the three CanvasGroups simultaneously from 1 → 0
        if (cgBackground != null || cgCrypto != null || cgObjects != null)
        {
            yield return base.StartCoroutine(
                FadeCanvasGroupsToZero(cgBackground, cgCrypto, cgObjects, duration: 1.0f)
            );
        }

        // 6) TWO SECONDS of static hold at the Halloween Lobby

        yield return new WaitForSeconds(2.0f);
    }
    /// <summary>
    /// Fades three CanvasGroup components (cg1, cg2 and cg3)
    /// from their current alpha down to 0 over <paramref name="duration"/> seconds.
    /// </summary>
    private IEnumerator FadeCanvasGroupsToZero(CanvasGroup cg1, CanvasGroup cg2, CanvasGroup cg3, float duration)
    {
        float t = 0f;
        float start1 = (cg1 != null) ? cg1.alpha : 0f;
        float start2 = (cg2 != null) ? cg2.alpha : 0f;
        float start3 = (cg3 != null) ? cg3.alpha : 0f;

        while (t < duration)
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / duration);
            if (cg1 != null)
                cg1.alpha = Mathf.Lerp(start1, 0f, p);
            if (cg2 != null)
                cg2.alpha = Mathf.Lerp(start2, 0f, p);
            if (cg3 != null)
                cg3.alpha = Mathf.Lerp(start3, 0f, p);

            yield return null; // wait until the next frame
        }

        // Ensure exact 0 at the end
        if (cg1 != null) cg1.alpha = 0f;
        if (cg2 != null) cg2.alpha = 0f;
        if (cg3 != null) cg3.alpha = 0f;
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  UNLOAD ANY LOADED HANDLE (Game/Spectator/Tutorial/Lobby), AWAITING ITS OPERATION
    // ──────────────────────────────────────────────────────────────────────────
    private IEnumerator UnloadHandleIfLoadedAsync(Func<AsyncOperationHandle<SceneInstance>?> getHandle, Action<AsyncOperationHandle<SceneInstance>?> setHandle)
    {
        var h = getHandle();
        if (!IsValid(h))
        {
            setHandle(null);
            yield break;
        }

        var wasLoaded = h.HasValue && h.Value.IsValid() && h.Value.Result.Scene.isLoaded;

        if (h.HasValue)
        {
            // Unload the scene, autoReleaseHandle: true
            AsyncOperationHandle<SceneInstance> unload = Addressables.UnloadSceneAsync(h.Value, autoReleaseHandle: true);
            yield return unload;

            if (unload.Status != AsyncOperationStatus.Succeeded && wasLoaded)
                LogInit.Warn("[MatchLoader] Unload returned non-success status, but scene was loaded.");
        }

        setHandle(null);
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  SHARED FADE + HAPTIC UTILITIES
    // ──────────────────────────────────────────────────────────────────────────
    private void PlayLoadHaptic()
    {
        if (hapticOnLoad)
        {
            HapticManager.Play(HapticStrength.Long);
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  SELECT THE CORRECT GAME SCENE BASED ON MatchType
    // ──────────────────────────────────────────────────────────────────────────
    private string ResolveGameAddress()
    {
        string chosen = HalloweenSceneAddress;
        Player local = Player.LocalPlayer;
        if (local != null && local.currentMatch != null)
        {
            chosen = HalloweenSceneAddress;
        }
        return chosen;
    }
    private string ResolveSpectatorAddress(MatchType matchType)
    {
        return HalloweenSpectatorAddress;

    }

    // ──────────────────────────────────────────────────────────────────────────
    //  ADDRESSABLE LOAD (PRELOAD) + FADE OUT/IN
    //
    //    1) Preload (activateOnLoad=false), fading the camera, then activate, then fade camera back.
    //    2) Callback (setHandle) receives the handle once loading starts, or null on failure.
    // ──────────────────────────────────────────────────────────────────────────
    private IEnumerator LoadReplaceAsync(string address, Action<AsyncOperationHandle<SceneInstance>?> setHandle )
    {
        LogInit.Warn("[MatchLoader] Loading replace address " + address);
        if (string.IsNullOrWhiteSpace(address))
        {
            LogInit.Error("[MatchLoader] Address is empty.");
            setHandle(null);
            yield break;
        }

        // Load Addressable scene
        var h = Addressables.LoadSceneAsync(address, LoadSceneMode.Single, activateOnLoad: false);
        setHandle(h);
        yield return h;

        if (h.Status != AsyncOperationStatus.Succeeded)
        {
            LogInit.Error($"[MatchLoader] Failed to load addressable scene '{address}'");
            Addressables.Release(h);
            setHandle(null);
            yield break;
        }
        // Fade
        if (GlobalSceneFader.Instance != null)
            yield return GlobalSceneFader.Instance.FadeOut();
        var act = h.Result.ActivateAsync();
        while (!act.isDone)
            yield return null;
        // One more frame for deterministic "Awake/Start of new scene objects"
        yield return null;

        // Fade
        if (GlobalSceneFader.Instance != null)
            yield return GlobalSceneFader.Instance.FadeIn();
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  HELPERS
    // ──────────────────────────────────────────────────────────────────────────
    private static bool IsValid(AsyncOperationHandle<SceneInstance>? handle)
    {
        return handle.HasValue && handle.Value.IsValid();
    }

    private void ReleaseLobbyVideo()
    {
        if (lobbyVideoHandle.HasValue && lobbyVideoHandle.Value.IsValid())
            Addressables.Release(lobbyVideoHandle.Value);
        lobbyVideoHandle = null;
    }

}
