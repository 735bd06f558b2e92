/*
 * Shows the player's and the opponent's castle skins at their spawn points by instantiating
 * Addressable prefabs looked up by id in CastleSkinDatabase, and exposes a singleton Instance.
 * ShowPlayerCastle and ShowOpponentCastle start a spawn without waiting. Each spawn bumps a
 * per-side request version, releases the previous castle, clears the spawn point and starts
 * instantiation. When instantiation finishes, the spawn discards the result if a newer request or
 * OnDestroy has changed the version since. An id without a usable prefab falls back to id -1, and
 * shortly after Awake an Agent match with no opponent castle yet gets id -3.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Threading.Tasks;
using Model;

public class CastleBattleDisplayManager : MonoBehaviour
{
    [SerializeField] private CastleSkinDatabase castleSkinDatabase;
    [SerializeField] private Transform playerSpawnPoint;
    [SerializeField] private Transform opponentSpawnPoint;

    public static CastleBattleDisplayManager Instance { get; private set; }

    private GameObject _playerCastle;
    private GameObject _opponentCastle;

    private AsyncOperationHandle<GameObject>? _playerHandle;
    private AsyncOperationHandle<GameObject>? _opponentHandle;

    /// <summary>
    /// These are request counters. A spawn takes the next value and, after its await, proceeds only
    /// if the counter still equals it. With two quick calls taking versions 4 and 5, the first
    /// result is released and only the second is kept.
    /// </summary>
    private int _playerReqVersion;
    private int _opponentReqVersion;

    /// <summary>
    /// Holds int.MinValue until the first spawn request for that side.
    /// </summary>
    private int _playerCastleId = int.MinValue;
    private int _opponentCastleId = int.MinValue;

    private void Awake()
    {
        // A second manager destroys its own GameObject and leaves the existing Instance in place.
        if (Instance && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;        
        EnsureOpponentCastleAsync();
    }

    private void OnDestroy()
    {
        // Bumping both versions makes any spawn still in flight release its result on completion
        // instead of keeping it.
        _playerReqVersion++;
        _opponentReqVersion++;
        ReleasePlayerCastle();
        ReleaseOpponentCastle();
    }

    // ---------- Public API (fire & forget) ----------
    public void ShowPlayerCastle(int id)
    {
        // The task is discarded, so the caller gets no completion signal, and failures show up
        // only as log messages.
        _ = SpawnPlayerAsync(id);
    }

    public void ShowOpponentCastle(int id)
    {
        _ = SpawnOpponentAsync(id);
    }

    // ---------- Async spawn ----------
    private async Task SpawnPlayerAsync(int id)
    {
        var db = castleSkinDatabase;
        if (db == null)
        {
            Debug.LogWarning("[CastleBattleDisplayManager] CastleSkinDatabase is not assigned.");
            return;
        }

        _playerCastleId = id;

        // The version is taken before any await, so a later call always gets a higher number.
        int myVersion = ++_playerReqVersion;

        // This releases only the last finished castle for this side. A spawn still loading is left
        // to the version check below.
        ReleaseOne(ref _playerCastle, ref _playerHandle);

        var parent = playerSpawnPoint;
        if (parent)
        {
            // Removes every child of the spawn point, including any not created by this class.
            for (int i = parent.childCount - 1; i >= 0; --i)
                Destroy(parent.GetChild(i).gameObject);
        }

        var data = db.GetCastleById(id);
        // The fallback order is the requested id, then id -1. If neither has a valid runtime key,
        // nothing is spawned and the previous castle stays released.
        if (data == null || data.castlePrefabRef == null || !data.castlePrefabRef.RuntimeKeyIsValid())
        {
            data = db.GetCastleById(-1);
            if (data == null || data.castlePrefabRef == null || !data.castlePrefabRef.RuntimeKeyIsValid())
            {
                Debug.LogWarning($"[CastleBattleDisplayManager] No valid castle prefab for id {id} and no default.");
                return;
            }
        }

        // Passing false keeps the prefab's local transform relative to the spawn point instead of
        // its world position.
        var op = data.castlePrefabRef.InstantiateAsync(parent, false);
        _playerHandle = op;

        await op.Task;

        // A newer request or OnDestroy has bumped the version during the await, so this result is
        // released rather than shown.
        if (myVersion != _playerReqVersion)
        {
            if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
                Addressables.ReleaseInstance(op.Result);
            _playerHandle = null;
            return;
        }

        if (op.Status != AsyncOperationStatus.Succeeded || op.Result == null)
        {
            Debug.LogError($"[CastleBattleDisplayManager] Failed to instantiate castle (id {id}).");
            _playerHandle = null;
            return;
        }

        // The castle is recorded only after a successful, still-current instantiation.
        _playerCastle = op.Result;
    }

    /// <summary>
    /// Follows the same steps as SpawnPlayerAsync, using the opponent's spawn point, handle,
    /// version and castle fields.
    /// </summary>
    private async Task SpawnOpponentAsync(int id)
    {
        var db = castleSkinDatabase;
        if (db == null)
        {
            Debug.LogWarning("[CastleBattleDisplayManager] CastleSkinDatabase is not assigned.");
            return;
        }

        _opponentCastleId = id;

        int myVersion = ++_opponentReqVersion;

        ReleaseOne(ref _opponentCastle, ref _opponentHandle);

        var parent = opponentSpawnPoint;
        if (parent)
        {
            for (int i = parent.childCount - 1; i >= 0; --i)
                Destroy(parent.GetChild(i).gameObject);
        }

        var data = db.GetCastleById(id);
        if (data == null || data.castlePrefabRef == null || !data.castlePrefabRef.RuntimeKeyIsValid())
        {
            data = db.GetCastleById(-1);
            if (data == null || data.castlePrefabRef == null || !data.castlePrefabRef.RuntimeKeyIsValid())
            {
                Debug.LogWarning($"[CastleBattleDisplayManager] No valid castle prefab for id {id} and no default.");
                return;
            }
        }

        var op = data.castlePrefabRef.InstantiateAsync(parent, false);
        _opponentHandle = op;

        await op.Task;

        if (myVersion != _opponentReqVersion)
        {
            if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
                Addressables.ReleaseInstance(op.Result);
            _opponentHandle = null;
            return;
        }

        if (op.Status != AsyncOperationStatus.Succeeded || op.Result == null)
        {
            Debug.LogError($"[CastleBattleDisplayManager] Failed to instantiate castle (id {id}).");
            _opponentHandle = null;
            return;
        }

        _opponentCastle = op.Result;
    }

    private async Task EnsureOpponentCastleAsync()
    {
        // The delay gives an explicit ShowOpponentCastle call a chance to run first. The check
        // then returns if the component is destroyed or an opponent castle exists or is loading.
        await Task.Delay(200);
        if (!this || _opponentCastle != null || _opponentHandle != null)
        {
            return;
        }

        if (Player.LocalPlayer && Player.LocalPlayer.currentMatch != null && Player.LocalPlayer.currentMatch.matchType == MatchType.Agent)
        {
            // Only a current match of type Agent gets this default opponent castle.
            await SpawnOpponentAsync(-3);
        }
    }

    // ---------- Releases ----------
    private void ReleaseOne(ref GameObject instance, ref AsyncOperationHandle<GameObject>? handle)
    {
        // Both fields are cleared only when a finished instance exists, and a pending handle is
        // left as it is.
        if (instance != null)
        {
            Addressables.ReleaseInstance(instance); 
            instance = null;
            handle = null;
        }
    }

    private void ReleasePlayerCastle()
    {
        // Unlike ReleaseOne, this clears both fields even when no instance exists.
        if (_playerCastle != null)
        {            
            Addressables.ReleaseInstance(_playerCastle);
        }
        _playerCastle = null;
        _playerHandle = null;
    }

    private void ReleaseOpponentCastle()
    {
        if (_opponentCastle != null)
        {            
            Addressables.ReleaseInstance(_opponentCastle);
        }
        _opponentCastle = null;
        _opponentHandle = null;
    }
}
