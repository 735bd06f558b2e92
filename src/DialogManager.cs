/*
 * Opens, tracks and closes the game's UI dialogs from one persistent singleton. Most panels load
 * by address through Addressables. A Show method starts an async instantiate, and the completion
 * callback keeps the first instance that arrives in a per-panel field and in a shared set. The
 * matching Hide method removes, releases and clears that instance. The request panel instead loads
 * in a coroutine that waits for the UI parent and then fills its table with the most recent data
 * passed in. Three overlay panels are plain prefab copies kept outside the set, and HideAllPanels
 * releases everything in the set at once.
 */
using System.Collections;
using System.Collections.Generic;
using Thirdweb.Examples.Scripts.Smartcontract;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Model;

public class DialogManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first DialogManager to wake and kept across scene loads. Callers reach the Show
    /// and Hide methods through it, and it stays null until some Awake has run.
    /// </summary>
    public static DialogManager Instance;

    [Header("Old Prefabs")]
    [SerializeField] GameObject walletConnect;
    [SerializeField] GameObject batteryManager;
    /// <summary>
    /// Copied with Instantiate by the overlay methods. Unlike the address-loaded panels, these
    /// copies are never added to _openAddressablePanels, so HideAllPanels leaves them in place.
    /// </summary>
    [SerializeField] GameObject prefabVersionMissMatch;
    [SerializeField] GameObject prefabMaintenanceWork;
    [SerializeField] GameObject prefabNoInternet;




    // Instances of the currently open panels
    GameObject currentCreateGameInstance = null;
    /// <summary>
    /// Each field stays null until its panel's load callback succeeds, and the matching Hide method
    /// clears it again. The Show guards test it with Unity's implicit bool, which also reads false
    /// once the object has been destroyed.
    /// </summary>
    GameObject currentCancelGameInstance = null;
    GameObject currentJoinGameInstance = null;
    GameObject currentRequestGameInstance = null;
    GameObject currentWaitingGameInstance = null;
    GameObject currentLoseTimeGameInstance = null;
    /// <summary>
    /// These three hold plain Instantiate copies of the serialized prefabs rather than Addressables
    /// instances, and only the overlay methods set them.
    /// </summary>
    GameObject currentNoInternetInstance = null;
    GameObject currentVersionMissMatchInstance = null;
    GameObject currentMaintenanceWorkInstance = null;
    GameObject currentStoneGameInstance = null;
    GameObject currentTransferAmberInstance = null;
    GameObject currentTransferMaticInstance = null;
    GameObject currentSocialNetworkInstance = null;
    GameObject currentMoreGamesInstance = null;
    GameObject currentTutorialInstance = null;
    GameObject currentWikiInstance = null;
    GameObject currentHowToPlayInstance = null;
    GameObject currentProfileInstance = null;
    GameObject currentReferrerInstance = null;
    GameObject currentAchievementInstance = null;
    GameObject currentChangeModeInstance = null;
    GameObject currentChangeCastleInstance = null;

    // Addressables panel instances we open, so they can all be released at once.
    readonly HashSet<GameObject> _openAddressablePanels = new HashSet<GameObject>();

    /// <summary>
    /// Addressables keys handed to InstantiateAsync. The defaults apply unless the Inspector
    /// overrides them, and a key with no matching entry makes the load fail, which the callbacks
    /// only log.
    /// </summary>
    [Header("Addressables")]
    [SerializeField] string createGamePanelAddress = "CreateGame";
    [SerializeField] string cancelGamePanelAddress = "CancelGame";
    [SerializeField] string joinGamePanelAddress = "JoinGame";
    [SerializeField] string requestGamePanelAddress = "RequestGame";
    [SerializeField] string waitingGamePanelAddress = "WaitingGame";
    [SerializeField] string loseTimeGamePanelAddress = "LoseTimeGame";
    [SerializeField] string stoneGamePanelAddress = "StoneGame";
    [SerializeField] string transferAmberPanelAddress = "TransferAmber";
    [SerializeField] string transferMaticPanelAddress = "TransferMatic";
    [SerializeField] string socialNetworkPanelAddress = "SocialNetwork";
    [SerializeField] string moreGamesPanelAddress = "MoreGames";
    [SerializeField] string tutorialPanelAddress = "Tutorial";
    [SerializeField] string howToPlayPanelAddress = "HowToPlay";
    [SerializeField] string wikiPanelAddress = "Wiki";
    [SerializeField] string profilePanelAddress = "Profile";
    [SerializeField] string referrerPanelAddress = "Referrer";
    [SerializeField] string achievementPanelAddress = "Achievement";
    [SerializeField] string changeModePanelAddress = "ChangeMode";
    [SerializeField] string changeCastlePanelAddress = "ChangeCastle";

    /// <summary>
    /// Only the latest list survives. Each call made while the panel is loading overwrites it, and
    /// the coroutine clears it after a successful load has applied it.
    /// </summary>
    List<PlayerRequest> _pendingRequestsForPanel;          // data waiting for panel instantiation
    /// <summary>
    /// Raised when the spawn coroutine starts and lowered as soon as the instantiate finishes,
    /// before its status is checked, so a failed load does not block a later attempt.
    /// </summary>
    bool _requestGameLoading;                              // prevent multiple async loads for panel
    /// <summary>
    /// Keeps one DialogManager alive across scene loads. The first to wake claims Instance and is
    /// exempted from scene unloading, and any later copy destroys its own GameObject.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            // A copy placed in a newly loaded scene ends here, so its own serialized references
            // are never used.
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Activates both scene objects; the hide method below turns off only walletConnect and leaves
    /// batteryManager as it is.
    /// </summary>
    public void ShowUtilityThirdWeb(){
        walletConnect.gameObject.SetActive(true);
        batteryManager.gameObject.SetActive(true);

    }

    public void HideUtilityThirdWeb(){
        walletConnect.gameObject.SetActive(false);

    }


    #region Create Game

    /// <summary>
    /// Uses the same pattern as most panels below: return if an instance is already alive,
    /// otherwise start an async instantiate under the UI panel transform. The field is set only in
    /// the callback, so two calls in quick succession both start loads, and the callback check
    /// keeps the first result.
    /// </summary>
    public void ShowCreateGamePanel()
    {
        if (currentCreateGameInstance) return;
        // When UIManager.Instance is null, or its PanelUITransform is null, the parent is null and
        // Addressables creates the instance at the scene root.
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(createGamePanelAddress, parent).Completed += op =>
        {
            // A failed load leaves the field null and the set unchanged, so the next Show call
            // tries again.
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{createGamePanelAddress}'");
                return;
            }
            // Example: two taps before the first load finishes start loads A and B. A's callback
            // stores A, then B's callback finds the field set and releases B, so only one panel
            // stays open.
            if (currentCreateGameInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentCreateGameInstance = op.Result;
            // Tracking it in the set lets HideAllPanels release it even if HideCreateGamePanel is
            // never called.
            _openAddressablePanels.Add(currentCreateGameInstance);
        };
    }

    /// <summary>
    /// Removes the instance from the set before releasing it, so HideAllPanels will not touch it
    /// again. Releasing through Addressables destroys the GameObject and drops the load's
    /// reference, and clearing the field lets the next Show load a fresh copy. A call made while a
    /// load is still in flight does nothing, so that load still opens the panel afterwards.
    /// </summary>
    public void HideCreateGamePanel()
    {
        if (currentCreateGameInstance == null) return;
        _openAddressablePanels.Remove(currentCreateGameInstance);
        Addressables.ReleaseInstance(currentCreateGameInstance);
        currentCreateGameInstance = null;
    }
    #endregion

    #region Cancel Game

    /// <summary>
    /// Same load-and-keep-first pattern as the create panel, with nothing set up after the instance
    /// is stored.
    /// </summary>
    public void ShowCancelGamePanel()
    {
        if (currentCancelGameInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(cancelGamePanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{cancelGamePanelAddress}'");
                return;
            }
            if (currentCancelGameInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentCancelGameInstance = op.Result;
            _openAddressablePanels.Add(currentCancelGameInstance);
        };
    }

    public void HideCancelGamePanel()
    {
        if (currentCancelGameInstance == null) return;
        _openAddressablePanels.Remove(currentCancelGameInstance);
        Addressables.ReleaseInstance(currentCancelGameInstance);
        currentCancelGameInstance = null;
    }
    #endregion

    #region Join Game

    /// <summary>
    /// The callback captures the match id and bet and uses them only after the panel exists. If the
    /// panel is already open, the call returns early and they are dropped.
    /// </summary>
    public void ShowJoinGamePanel(string matchId, string betAmount)
    {
        if (currentJoinGameInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(joinGamePanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{joinGamePanelAddress}'");
                return;
            }
            if (currentJoinGameInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentJoinGameInstance = op.Result;
            _openAddressablePanels.Add(currentJoinGameInstance);
            // Runs only when this callback's instance is the one kept, so a released duplicate
            // never triggers a second Approve.
            JoinGame.Instance.Approve(matchId, betAmount);
        };
    }

    /// <summary>
    /// Releases the join panel only; the Approve call made on open is not undone here.
    /// </summary>
    public void HideJoinGamePanel()
    {
        if (currentJoinGameInstance == null) return;
        _openAddressablePanels.Remove(currentJoinGameInstance);
        Addressables.ReleaseInstance(currentJoinGameInstance);
        currentJoinGameInstance = null;
    }

    #endregion

    #region Request Game
    /// <summary>
    /// Unlike the other panels, an open request panel is refreshed in place rather than ignored,
    /// and a first call goes through a coroutine that waits for the UI parent. Example: calls with
    /// list A and then list B before the load finishes store A and start one coroutine. The second
    /// call overwrites the list with B and returns at the loading check, so when the panel appears
    /// its table shows B.
    /// </summary>
    public void ShowRequestGamePanel(List<PlayerRequest> playerRequests)
    {
        if (currentRequestGameInstance != null)
        {
            // Reuse existing instance
            currentRequestGameInstance.SetActive(true);
            // The instance is reactivated first in case something deactivated it, and its table is
            // then refilled with the new list.
            TryUpdateRequestTable(currentRequestGameInstance, playerRequests);
            return;
        }
        _pendingRequestsForPanel = playerRequests; // store for deferred instantiation
        // A load already running will pick up the list just stored, so no second coroutine is
        // started.
        if (_requestGameLoading) return; // wait until load completes
        _requestGameLoading = true;
        StartCoroutine(SpawnRequestGamePanelCoroutine());
    }

    /// <summary>
    /// Polls once per frame until UIManager and its PanelUITransform both exist, so the panel
    /// always gets a real parent. It then waits for the instantiate handle, stores the result and
    /// applies whatever list is pending at that moment.
    /// </summary>
    IEnumerator SpawnRequestGamePanelCoroutine()
    {
        // Wait until UIManager & its panel transform are available
        while (UIManager.Instance == null || UIManager.Instance.PanelUITransform == null)
            yield return null;

        var parent = UIManager.Instance.PanelUITransform;
        var handle = Addressables.InstantiateAsync(requestGamePanelAddress, parent);
        // Yielding an AsyncOperationHandle resumes the coroutine when the operation completes,
        // whether it succeeded or failed.
        yield return handle; // wait for instantiate

        // Cleared before the status check so that after a failure the next ShowRequestGamePanel
        // call can start a fresh load. The pending list is kept on failure, and that next call
        // replaces it.
        _requestGameLoading = false;
        if (handle.Status != AsyncOperationStatus.Succeeded)
        {
            Debug.LogError($"[DialogManager] Failed to instantiate panel '{requestGamePanelAddress}'");
            yield break;
        }

        // No duplicate check is needed because the loading flag allows only one coroutine at a
        // time, and nothing yields between clearing the flag and this assignment.
        currentRequestGameInstance = handle.Result;
        _openAddressablePanels.Add(currentRequestGameInstance);
        // Re-parents with worldPositionStays false if the instance ended up without a parent, so
        // it keeps its local layout under the panel transform.
        if (currentRequestGameInstance.transform.parent == null)
            currentRequestGameInstance.transform.SetParent(UIManager.Instance.PanelUITransform, false);

        // If we have pending data to display right away
        if (_pendingRequestsForPanel != null)
        {
            // The pending list is read now rather than when the coroutine started, so the latest
            // call's data wins.
            TryUpdateRequestTable(currentRequestGameInstance, _pendingRequestsForPanel);
            _pendingRequestsForPanel = null;
        }
    }

    /// <summary>
    /// Static helper shared by the refresh and spawn paths. It skips a null panel or list, and it
    /// passes includeInactive true so a table on an inactive child is still found.
    /// </summary>
    static void TryUpdateRequestTable(GameObject panel, List<PlayerRequest> data)
    {
        if (panel == null || data == null) return;
        var table = panel.GetComponentInChildren<RequestTableManager>(true);
        if (table != null) table.UpdateRequestTable(data); else Debug.LogWarning("[DialogManager] RequestTableManager not found in panel");
    }

    /// <summary>
    /// Releasing while the coroutine is still loading finds a null field and does nothing, so that
    /// load still opens the panel with its pending list.
    /// </summary>
    public void HideRequestGamePanel()
    {
        if (currentRequestGameInstance == null) return;
        _openAddressablePanels.Remove(currentRequestGameInstance);
        Addressables.ReleaseInstance(currentRequestGameInstance);
        currentRequestGameInstance = null;
    }
    #endregion

    #region Waiting Game

    /// <summary>
    /// Same load-and-keep-first pattern. The stored instance is also set active, so it shows even
    /// if the prefab is saved inactive.
    /// </summary>
    public void ShowWaitingGamePanel()
    {
        if (currentWaitingGameInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(waitingGamePanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{waitingGamePanelAddress}'");
                return;
            }
            if (currentWaitingGameInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentWaitingGameInstance = op.Result;
            _openAddressablePanels.Add(currentWaitingGameInstance);
            currentWaitingGameInstance.SetActive(true); // ensure visible
        };
    }

    public void HideWaitingGamePanel()
    {
        if (currentWaitingGameInstance == null) return;
        _openAddressablePanels.Remove(currentWaitingGameInstance);
        Addressables.ReleaseInstance(currentWaitingGameInstance);
        currentWaitingGameInstance = null;
    }
    #endregion

    #region GameLosePlayerTimer

    /// <summary>
    /// Same pattern for the lose-time panel, with no data passed to it.
    /// </summary>
    public void ShowGameLosePlayerTimerPanel()
    {
        if (currentLoseTimeGameInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(loseTimeGamePanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{loseTimeGamePanelAddress}'");
                return;
            }
            if (currentLoseTimeGameInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentLoseTimeGameInstance = op.Result;
            _openAddressablePanels.Add(currentLoseTimeGameInstance);
        };
    }

    public void HideGameLosePlayerTimerPanel()
    {
        if (currentLoseTimeGameInstance == null) return;
        _openAddressablePanels.Remove(currentLoseTimeGameInstance);
        Addressables.ReleaseInstance(currentLoseTimeGameInstance);
        currentLoseTimeGameInstance = null;
    }

    #endregion

    #region Overlays

    /// <summary>
    /// Overlays are copied synchronously from serialized prefabs under the scene object named
    /// "Preview", which is looked up by name on every call that creates one. While a copy exists,
    /// further calls do nothing, and these copies stay out of _openAddressablePanels.
    /// </summary>
    public void ShowVersionMissMatchPanel()
    {
        if (currentVersionMissMatchInstance == null)
        {
            currentVersionMissMatchInstance = Instantiate(prefabVersionMissMatch, GameObject.Find("Preview").transform, false);
        }
    }

    /// <summary>
    /// Same guard as the version overlay: only one maintenance copy exists while the field holds a
    /// live object.
    /// </summary>
    public void ShowMaintenanceWorkPanel()
    {
        if (currentMaintenanceWorkInstance == null)
        {
            currentMaintenanceWorkInstance = Instantiate(prefabMaintenanceWork, GameObject.Find("Preview").transform, false);
        }
    }

    /// <summary>
    /// Same create-once guard for the no-internet overlay.
    /// </summary>
    public void ShowNoInternetPanel()
    {
        if (currentNoInternetInstance == null)
        {
            currentNoInternetInstance = Instantiate(prefabNoInternet, GameObject.Find("Preview").transform, false);
        }
    }


    #endregion

    #region Stone

    /// <summary>
    /// The callback captures the stone time and choice state and hands them to StoneGame after the
    /// panel is stored. The null-conditional call skips the sync when StoneGame.Instance is null.
    /// </summary>
    public void ShowStoneGamePanel(int stoneTime, int choiceState)
    {
        if (currentStoneGameInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(stoneGamePanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{stoneGamePanelAddress}'");
                return;
            }
            if (currentStoneGameInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentStoneGameInstance = op.Result;
            _openAddressablePanels.Add(currentStoneGameInstance);
            StoneGame.Instance?.SyncStone(stoneTime, choiceState);
        };
    }

    public void HideStoneGamePanel()
    {
        if (currentStoneGameInstance == null) return;
        _openAddressablePanels.Remove(currentStoneGameInstance);
        Addressables.ReleaseInstance(currentStoneGameInstance);
        currentStoneGameInstance = null;
    }
    #endregion

    #region TransferAmber
    /// <summary>
    /// The amber and matic transfer panels are kept mutually exclusive: each Show hides the other
    /// before loading and again when its own load completes. Example: matic is requested, then
    /// amber before matic finishes. Amber's first hide finds nothing, and whichever load completes
    /// last hides the other, so only the later-finishing panel stays open.
    /// </summary>
    public void ShowTransferAmberPanel()
    {
        if (currentTransferAmberInstance) return;
        HideTransferMaticPanel();
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(transferAmberPanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{transferAmberPanelAddress}'");
                return;
            }
            if (currentTransferAmberInstance) { Addressables.ReleaseInstance(op.Result); return; }
            HideTransferMaticPanel(); // it may have finished loading after this panel was asked for
            currentTransferAmberInstance = op.Result;
            _openAddressablePanels.Add(currentTransferAmberInstance);
        };
    }

    /// <summary>
    /// Also called from ShowTransferMaticPanel, often when no amber panel is open, which the early
    /// return handles.
    /// </summary>
    public void HideTransferAmberPanel()
    {
        if (currentTransferAmberInstance == null) return;
        _openAddressablePanels.Remove(currentTransferAmberInstance);
        Addressables.ReleaseInstance(currentTransferAmberInstance);
        currentTransferAmberInstance = null;
    }
    #endregion

    #region TransferMatic

    /// <summary>
    /// Mirror of the amber panel, with the roles of the two transfer panels swapped.
    /// </summary>
    public void ShowTransferMaticPanel()
    {
        if (currentTransferMaticInstance) return;
        HideTransferAmberPanel();
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(transferMaticPanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{transferMaticPanelAddress}'");
                return;
            }
            if (currentTransferMaticInstance) { Addressables.ReleaseInstance(op.Result); return; }
            HideTransferAmberPanel(); // it may have finished loading after this panel was asked for
            currentTransferMaticInstance = op.Result;
            _openAddressablePanels.Add(currentTransferMaticInstance);
        };
    }

    /// <summary>
    /// Also called from both points in ShowTransferAmberPanel.
    /// </summary>
    public void HideTransferMaticPanel()
    {
        if (currentTransferMaticInstance == null) return;
        _openAddressablePanels.Remove(currentTransferMaticInstance);
        Addressables.ReleaseInstance(currentTransferMaticInstance);
        currentTransferMaticInstance = null;
    }

    #endregion

    #region SocialNetworks

    /// <summary>
    /// Same load-and-keep-first pattern for the social network panel.
    /// </summary>
    public void ShowSocialNetworkPanel()
    {
        if (currentSocialNetworkInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(socialNetworkPanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{socialNetworkPanelAddress}'");
                return;
            }
            if (currentSocialNetworkInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentSocialNetworkInstance = op.Result;
            _openAddressablePanels.Add(currentSocialNetworkInstance);
        };
    }

    public void HideSocialNetworkPanel()
    {
        if (currentSocialNetworkInstance == null) return;
        _openAddressablePanels.Remove(currentSocialNetworkInstance);
        Addressables.ReleaseInstance(currentSocialNetworkInstance);
        currentSocialNetworkInstance = null;
    }

    #endregion

    #region MoreGames

    /// <summary>
    /// The serialized moreGamesPanelAddress, not this argument, selects what to load. The argument
    /// is lower-cased and passed to the panel's MoreLastGamesForm after the instance is stored.
    /// </summary>
    public void ShowMoreGamesPanel(string address)
    {
        if (currentMoreGamesInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null; // make sure parent exists
        Addressables.InstantiateAsync(moreGamesPanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded) { Debug.LogError($"[DialogManager] Failed to instantiate panel '{moreGamesPanelAddress}'"); return; }
            if (currentMoreGamesInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentMoreGamesInstance = op.Result;
            _openAddressablePanels.Add(currentMoreGamesInstance);
            var form = currentMoreGamesInstance.GetComponentInChildren<MoreLastGamesForm>(true);
            // If the form is missing, the panel stays open and tracked, just without setup.
            if (form == null) { Debug.LogError("MoreLastGamesForm not found in MoreGames panel prefab!"); return; }
            form.Setup(address.ToLower());
        };
    }

    #endregion

    #region Tutorial

    /// <summary>
    /// Loaded with no parent, so the instance starts at the scene root. If the prefab root has a
    /// Canvas, it is switched to screen-space-camera mode and given the camera found on the object
    /// named "MainCamera".
    /// </summary>
    public void ShowTutorialPanel()
    {
        if (currentTutorialInstance) return;
        Addressables.InstantiateAsync(tutorialPanelAddress).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{tutorialPanelAddress}'");
                return;
            }
            if (currentTutorialInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentTutorialInstance = op.Result;
            _openAddressablePanels.Add(currentTutorialInstance);
            var canvasComponent = currentTutorialInstance.GetComponent<Canvas>();
            if (!canvasComponent) return;
            canvasComponent.renderMode = RenderMode.ScreenSpaceCamera;
            // GameObject.Find matches by object name, not by tag, and returns null when no active
            // object has that name. A screen-space-camera canvas with no camera is drawn like an
            // overlay canvas.
            var mainCamera = GameObject.Find("MainCamera")?.GetComponent<Camera>();
            canvasComponent.worldCamera = mainCamera;
        };
    }

    /// <summary>
    /// Also called by the how-to-play and wiki Show methods, so the tutorial closes when either of
    /// them opens.
    /// </summary>
    public void HideTutorialPanel()
    {
        if (currentTutorialInstance == null) return;
        _openAddressablePanels.Remove(currentTutorialInstance);
        Addressables.ReleaseInstance(currentTutorialInstance);
        currentTutorialInstance = null;
    }

    #endregion

    #region HowToPlay

    /// <summary>
    /// Closes the tutorial first, then loads and configures this panel the same way as the
    /// tutorial, keeping the first instance if two loads race.
    /// </summary>
    public void ShowHowToPlayPanel()
    {
        if (currentHowToPlayInstance) return;
        HideTutorialPanel();
        Addressables.InstantiateAsync(howToPlayPanelAddress).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{howToPlayPanelAddress}'");
                return;
            }
            if (currentHowToPlayInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentHowToPlayInstance = op.Result;
            _openAddressablePanels.Add(currentHowToPlayInstance);
            var canvasComponent = currentHowToPlayInstance.GetComponent<Canvas>();
            if (!canvasComponent) return;
            canvasComponent.renderMode = RenderMode.ScreenSpaceCamera;
            var mainCamera = GameObject.Find("MainCamera")?.GetComponent<Camera>();
            canvasComponent.worldCamera = mainCamera;
        };
    }

    #endregion

    #region Wiki

    /// <summary>
    /// Same flow as the how-to-play panel: the tutorial is hidden, then the wiki panel loads at the
    /// scene root and its canvas is bound to the main camera.
    /// </summary>
    public void ShowWikiPanel()
    {
        if (currentWikiInstance) return;
        HideTutorialPanel();
        Addressables.InstantiateAsync(wikiPanelAddress).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate panel '{wikiPanelAddress}'");
                return;
            }
            if (currentWikiInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentWikiInstance = op.Result;
            _openAddressablePanels.Add(currentWikiInstance);
            var canvasComponent = currentWikiInstance.GetComponent<Canvas>();
            if (!canvasComponent) return;
            canvasComponent.renderMode = RenderMode.ScreenSpaceCamera;
            var mainCamera = GameObject.Find("MainCamera")?.GetComponent<Camera>();
            canvasComponent.worldCamera = mainCamera;
        };
    }

    #endregion

    #region Profile

    /// <summary>
    /// Same scene-root load and canvas camera binding as the tutorial panel, but it closes no other
    /// panel before opening.
    /// </summary>
    public void ShowProfilePanel()
    {
        if (currentProfileInstance) return;
        Addressables.InstantiateAsync(profilePanelAddress).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate {profilePanelAddress} prefab");
                return;
            }
            if (currentProfileInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentProfileInstance = op.Result;
            _openAddressablePanels.Add(currentProfileInstance);
            var canvasComponent = currentProfileInstance.GetComponent<Canvas>();
            if (!canvasComponent) return;
            canvasComponent.renderMode = RenderMode.ScreenSpaceCamera;
            var mainCamera = GameObject.Find("MainCamera")?.GetComponent<Camera>();
            canvasComponent.worldCamera = mainCamera;
        };
    }

    /// <summary>
    /// A call with no open profile panel returns at once; otherwise it removes, releases and clears
    /// in the usual order.
    /// </summary>
    public void HideProfilePanel()
    {
        if (currentProfileInstance == null) return;
        _openAddressablePanels.Remove(currentProfileInstance);
        Addressables.ReleaseInstance(currentProfileInstance);
        currentProfileInstance = null;
    }

    #endregion

    #region Referrer

    /// <summary>
    /// Same flow as the profile panel, for the referrer address.
    /// </summary>
    public void ShowReferrerPanel()
    {
        if (currentReferrerInstance) return;
        Addressables.InstantiateAsync(referrerPanelAddress).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate {referrerPanelAddress} prefab");
                return;
            }
            if (currentReferrerInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentReferrerInstance = op.Result;
            _openAddressablePanels.Add(currentReferrerInstance);
            var canvasComponent = currentReferrerInstance.GetComponent<Canvas>();
            if (!canvasComponent) return;
            canvasComponent.renderMode = RenderMode.ScreenSpaceCamera;
            var mainCamera = GameObject.Find("MainCamera")?.GetComponent<Camera>();
            canvasComponent.worldCamera = mainCamera;
        };
    }

    /// <summary>
    /// Same remove, release and clear order as the other Hide methods.
    /// </summary>
    public void HideReferrerPanel()
    {
        if (currentReferrerInstance == null) return;
        _openAddressablePanels.Remove(currentReferrerInstance);
        Addressables.ReleaseInstance(currentReferrerInstance);
        currentReferrerInstance = null;
    }

    #endregion


    
    #region Achievement

    /// <summary>
    /// Same scene-root load and canvas camera binding as the profile panel.
    /// </summary>
    public void ShowAchievementPanel()
    {
        if (currentAchievementInstance) return;
        Addressables.InstantiateAsync(achievementPanelAddress).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate {achievementPanelAddress} prefab");
                return;
            }
            if (currentAchievementInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentAchievementInstance = op.Result;
            _openAddressablePanels.Add(currentAchievementInstance);
            var canvasComponent = currentAchievementInstance.GetComponent<Canvas>();
            if (!canvasComponent) return;
            canvasComponent.renderMode = RenderMode.ScreenSpaceCamera;
            var mainCamera = GameObject.Find("MainCamera")?.GetComponent<Camera>();
            canvasComponent.worldCamera = mainCamera;
        };
    }
    /// <summary>
    /// Removes, releases and clears the achievement instance in the usual order.
    /// </summary>
    public void HideAchievementPanel()
    {
        if (currentAchievementInstance == null) return;
        _openAddressablePanels.Remove(currentAchievementInstance);
        Addressables.ReleaseInstance(currentAchievementInstance);
        currentAchievementInstance = null;
    }

    #endregion

    #region ChangeMode

    /// <summary>
    /// Loads the mode picker under the UI panel transform. If the stored instance has a
    /// PrefabChangeModeHandler on its root, the caller's callback is forwarded to its
    /// OnModeSelected event and its OnClosed event is routed to HideChangeModePanel. A call made
    /// while the panel is open returns early, so that caller's callback is never subscribed.
    /// </summary>
    public void ShowChangeModePanel(System.Action<Mode> onModeSelected)
    {
        if (currentChangeModeInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null;
        Addressables.InstantiateAsync(changeModePanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate {changeModePanelAddress} prefab");
                return;
            }
            if (currentChangeModeInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentChangeModeInstance = op.Result;
            _openAddressablePanels.Add(currentChangeModeInstance);
            var handler = currentChangeModeInstance.GetComponent<PrefabChangeModeHandler>();
            if (handler != null)
            {
                // The subscriptions are made on this instance's handler, so each newly loaded
                // panel gets its own, and a released duplicate never receives them.
                handler.OnModeSelected += onModeSelected;
                handler.OnClosed += HideChangeModePanel;
            }
        };
    }
    /// <summary>
    /// Invoked through the handler's OnClosed event as well as directly.
    /// </summary>
    public void HideChangeModePanel()
    {
        if (currentChangeModeInstance == null) return;
        _openAddressablePanels.Remove(currentChangeModeInstance);
        Addressables.ReleaseInstance(currentChangeModeInstance);
        currentChangeModeInstance = null;
    }

    #endregion

    #region ChangeCastle

    /// <summary>
    /// Same load-and-keep-first pattern under the UI panel transform, with no handler wiring.
    /// </summary>
    public void ShowChangeCastlePanel()
    {
        if (currentChangeCastleInstance) return;
        var parent = UIManager.Instance != null ? UIManager.Instance.PanelUITransform : null;
        Addressables.InstantiateAsync(changeCastlePanelAddress, parent).Completed += op =>
        {
            if (op.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[DialogManager] Failed to instantiate {changeCastlePanelAddress} prefab");
                return;
            }
            if (currentChangeCastleInstance) { Addressables.ReleaseInstance(op.Result); return; }
            currentChangeCastleInstance = op.Result;
            _openAddressablePanels.Add(currentChangeCastleInstance);
        };
    }
    public void HideChangeCastlePanel()
    {
        if (currentChangeCastleInstance == null) return;
        _openAddressablePanels.Remove(currentChangeCastleInstance);
        Addressables.ReleaseInstance(currentChangeCastleInstance);
        currentChangeCastleInstance = null;
    }


    #endregion

    #region HideAll

    /// <summary>
    /// Releases every instance in the set, skipping entries that Unity already reports as
    /// destroyed, then empties the set. The per-panel fields are left as they are; once the
    /// released objects are destroyed, the implicit bool in the Show guards reads false for them.
    /// Overlays are never in the set and remain open.
    /// </summary>
    public void HideAllPanels()
    {
        // Release every tracked Addressables panel.
        if (_openAddressablePanels.Count == 0) return;
        // A HashSet throws if it is changed during a foreach, so looping over a copy keeps
        // iteration valid even if something run during a release alters the set.
        var copy = new List<GameObject>(_openAddressablePanels); // iterate over copy safely
        foreach (var instance in copy)
        {
            // Unity's overloaded == makes destroyed objects compare equal to null, so such entries
            // are skipped instead of being released again.
            if (instance == null) continue;
            Addressables.ReleaseInstance(instance);
        }
        _openAddressablePanels.Clear();
    }

    #endregion
}
