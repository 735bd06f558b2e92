/*
 * Shows one castle for the player side and one for the opponent side of a battle view, each
 * instantiated from Addressables under its spawn point. A show request bumps that side's version
 * counter, releases the old castle, clears the spawn point and starts an asynchronous instantiate.
 * When the load finishes, the result is kept only if no later request or teardown has bumped the
 * version since. Shortly after Awake, any side with neither a castle nor a load in flight gets the
 * Offline castle.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class SpectatorCastleBattleManager : MonoBehaviour
{
    public static SpectatorCastleBattleManager Instance { get; private set; }

    [SerializeField] private CastleSkinDatabase castleSkinDatabase;
    [SerializeField] private Transform playerSpawnPoint;
    [SerializeField] private Transform opponentSpawnPoint;

    // instances / handles
    private GameObject _playerCastle;
    private GameObject _opponentCastle;
    private AsyncOperationHandle<GameObject>? _playerHandle;
    private AsyncOperationHandle<GameObject>? _opponentHandle;

    // last-known ids + version tokens (to guard concurrency)
    private int _playerCastleId = int.MinValue;
    private int _opponentCastleId = int.MinValue;
    private int _playerReqVersion;
    private int _opponentReqVersion;

    private void Awake()
    {
        // If another live manager is already registered, this object destroys itself and returns
        // before starting the delayed fill.
        if (Instance && Instance != this) { Destroy(gameObject); return; }
        Instance = this;

        // best-effort ensure visible on load (battle view)
        _ = EnsureCastlesAsync();
    }

    private void OnDestroy()
    {
        // a castle still loading is superseded: it is released when it arrives
        _playerReqVersion++; _opponentReqVersion++;
        ReleasePlayerCastle();
        ReleaseOpponentCastle();
    }

    public void ShowPlayerCastle(int id)   => _ = SpawnAsync(id, true);
    public void ShowOpponentCastle(int id) => _ = SpawnAsync(id, false);

    private async Task SpawnAsync(int id, bool isPlayer)
    {
        var db = castleSkinDatabase;
        if (db == null)
        {
            Debug.LogWarning("[SpectatorCastleBattleManager] CastleSkinDatabase is not assigned.");
            return;
        }

        var spawn   = isPlayer ? playerSpawnPoint : opponentSpawnPoint;
        // Each call captures a fresh version; only the load holding the latest version may keep
        // its result.
        var reqVer  = isPlayer ? ++_playerReqVersion : ++_opponentReqVersion;
        if (isPlayer) _playerCastleId = id; else _opponentCastleId = id;

        // release previous instance for this side
        if (isPlayer) ReleaseOne(ref _playerCastle, ref _playerHandle);
        else          ReleaseOne(ref _opponentCastle, ref _opponentHandle);

        // clean stray children on spawn (avoid leftovers)
        if (spawn)
        {
            // Removes every child of the spawn point, including objects no handle tracks; Unity
            // defers the actual destruction to the end of the frame.
            for (int i = spawn.childCount - 1; i >= 0; i--)
                Destroy(spawn.GetChild(i).gameObject);
        }

        // if the requested id has no valid prefab, fall back to id -1.
        var skinData = db.GetCastleById(id);
        // For example, id 7 with no entry, no prefab reference or an invalid runtime key loads
        // entry -1 instead; if that entry is also unusable, the side stays empty.
        if (skinData == null || skinData.castlePrefabRef == null || !skinData.castlePrefabRef.RuntimeKeyIsValid())
        {
            skinData = db.GetCastleById(-1); // default castle
            if (skinData == null || skinData.castlePrefabRef == null || !skinData.castlePrefabRef.RuntimeKeyIsValid())
            {
                Debug.LogWarning($"[SpectatorCastleBattleManager] No valid castle prefab for id {id}.");
                return;
            }
        }

        // spawn under the given spawn transform but without world coords
        var handle = skinData.castlePrefabRef.InstantiateAsync(spawn, instantiateInWorldSpace: false);
        // The handle is stored before awaiting so EnsureCastlesAsync treats this side as loading.
        if (isPlayer) _playerHandle = handle; else _opponentHandle = handle;

        await handle.Task;

        // superseded?
        var liveVer = isPlayer ? _playerReqVersion : _opponentReqVersion;
        // Example: requests for ids 3 and then 5 capture versions 1 and 2; when the first load
        // finishes the live version is 2, so its instance is released and only castle 5 is kept.
        if (reqVer != liveVer)
        {
            // release the late arrival and exit
            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                Addressables.ReleaseInstance(handle.Result);
            if (isPlayer) _playerHandle = null; else _opponentHandle = null;
            return;
        }

        // A failed load leaves the side with no castle and no handle.
        if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
        {
            Debug.LogError($"[SpectatorCastleBattleManager] Failed to instantiate castle (id {id}).");
            if (isPlayer) _playerHandle = null; else _opponentHandle = null;
            return;
        }

        if (isPlayer) _playerCastle = handle.Result;
        else          _opponentCastle = handle.Result;
    }

    private async Task EnsureCastlesAsync()
    {
        // short delay before filling in any side that is still empty (nothing shown, none loading)
        await Task.Delay(200);
        // Unity's destroyed-object check is true after teardown, so no spawn starts once the
        // manager is gone.
        if (!this) return;

        // The sides are filled one after the other, the opponent only after the player load
        // completes.
        if (_playerCastle == null && _playerHandle == null)     await SpawnAsync((int)CastleState.Offline, true);
        if (_opponentCastle == null && _opponentHandle == null) await SpawnAsync((int)CastleState.Offline, false);
    }

    /// <summary>
    /// An instance is released only if one exists; a handle that is still loading is left set, and
    /// the version check drops its result later.
    /// </summary>
    private void ReleaseOne(ref GameObject instance, ref AsyncOperationHandle<GameObject>? handle)
    {
        if (instance != null)
        {
            Addressables.ReleaseInstance(instance);
            instance = null;
            handle = null;
        }
    }

    private void ReleasePlayerCastle()
    {
        // Unlike ReleaseOne, this clears the handle even when no instance exists.
        if (_playerCastle != null) Addressables.ReleaseInstance(_playerCastle);
        _playerCastle = null; _playerHandle = null;
    }

    private void ReleaseOpponentCastle()
    {
        if (_opponentCastle != null) Addressables.ReleaseInstance(_opponentCastle);
        _opponentCastle = null; _opponentHandle = null;
    }
}
