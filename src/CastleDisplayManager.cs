/*
 * Keeps one Addressables castle instance parented under a spawn point and swaps it when a
 * different castle ID is requested. Both show methods bump a shared request counter before
 * awaiting InstantiateAsync. After the await, a call whose captured number no longer matches the
 * counter releases whatever it produced, so a newer request can never be overwritten by an older
 * one that finishes later. ShowCastle is fire-and-forget, while ShowCastleAsync reports success to
 * awaiting callers. ReleaseCurrentCastle returns the shown instance to Addressables and also runs
 * when the manager is destroyed.
 */
using System.Threading.Tasks;
using Thirdweb;
using Thirdweb.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

public class CastleDisplayManager : MonoBehaviour
{
    public static CastleDisplayManager Instance { get; private set; }

    [SerializeField]
    private CastleSkinDatabase castleSkinDatabase;

    [SerializeField]
    private Transform spawnPoint;

    private GameObject currentCastle;
    private AsyncOperationHandle<GameObject>? currentHandle;

    // ⭐️ версия запроса инстанса, чтобы отмена удаляла результат
    private int _requestVersion = 0;

    private void Awake()
    {
        // A second manager destroys its whole GameObject and returns early, so Instance keeps
        // pointing at the first one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnDestroy()
    {
        ReleaseCurrentCastle();
    }

    // Асинхронная версия без результата, с той же версионной защитой.
    public async void ShowCastle(int castleId)
    {
        // Validation happens before the version is bumped, so an invalid ID does not cancel an
        // earlier request that is still loading; that request can still finish and be displayed.
        var data = castleSkinDatabase.GetCastleById(castleId);
        if (
            data == null
            || data.castlePrefabRef == null
            || !data.castlePrefabRef.RuntimeKeyIsValid()
        )
        {
            Debug.LogWarning(
                $"[CastleDisplayManager] Castle ID {castleId} not found or has no addressable prefab."
            );
            return;
        }

        // ⭐️ ОТМЕТЬ новый запрос
        int myVersion = ++_requestVersion;

        // Убираем уже показанный замок, чтобы новый не встал рядом с ним
        ReleaseCurrentCastle();

        // instantiateInWorldSpace false keeps the prefab's local position and rotation relative to
        // spawnPoint.
        var h = data.castlePrefabRef.InstantiateAsync(spawnPoint, instantiateInWorldSpace: false);
        currentHandle = h;

        // Example: calls for ID 1 then ID 2 capture versions 1 and 2. If ID 1 finishes last, it
        // sees 1 != 2 and releases its instance instead of replacing castle 2.
        await h.Task;

        // Если запрос отменён — уничтожаем результат и выходим
        if (myVersion != _requestVersion)
        {
            if (h.Status == AsyncOperationStatus.Succeeded && h.Result != null)
            {
                Addressables.ReleaseInstance(h.Result);
            }
            currentHandle = null;
            return;
        }

        // On failure nothing is shown, because the previous castle was already released before
        // instantiating.
        if (h.Status != AsyncOperationStatus.Succeeded || h.Result == null)
        {
            Debug.LogError(
                $"[CastleDisplayManager] Failed to instantiate castle '{data.castleName}'"
            );
            currentHandle = null;
            return;
        }

        currentCastle = h.Result;
    }

    // Версия с Task<bool> для await из UI, с поддержкой отмены
    public async Task<bool> ShowCastleAsync(int castleId)
    {
        // ⭐️ ОТМЕТЬ новый запрос как ПЕРВОЕ действие
        int myVersion = ++_requestVersion;

        // Сразу удаляем текущий превью, чтобы два не торчали одновременно
        if (currentCastle != null)
        {
            // Unlike ShowCastle, the version is bumped and the current preview released before the
            // ID is validated, so even an invalid ID cancels any pending request and clears the
            // display.
            Addressables.ReleaseInstance(currentCastle);
            currentCastle = null;
            currentHandle = null;
        }

        var data = castleSkinDatabase.GetCastleById(castleId);
        if (
            data == null
            || data.castlePrefabRef == null
            || !data.castlePrefabRef.RuntimeKeyIsValid()
        )
        {
            Debug.LogWarning(
                $"[CastleDisplayManager] Castle ID {castleId} not found or has no addressable prefab."
            );
            return false;
        }

        // Checked only here; ShowCastle instantiates without testing spawnPoint.
        if (spawnPoint == null)
        {
            Debug.LogError("[CastleDisplayManager] spawnPoint is null.");
            return false;
        }

        var h = data.castlePrefabRef.InstantiateAsync(spawnPoint, instantiateInWorldSpace: false);
        currentHandle = h;

        await h.Task;

        // ⭐️ Если кто-то запустил новый запрос, пока мы ждали — уничтожаем результат
        if (myVersion != _requestVersion)
        {
            if (h.Status == AsyncOperationStatus.Succeeded && h.Result != null)
            {
                Addressables.ReleaseInstance(h.Result);
            }
            currentHandle = null;
            return false;
        }

        // Returning false lets the selection panel stay open when the prefab fails to load.
        if (h.Status != AsyncOperationStatus.Succeeded || h.Result == null)
        {
            Debug.LogError(
                $"[CastleDisplayManager] Failed to instantiate castle '{data.castleName}'"
            );
            currentHandle = null;
            return false;
        }

        currentCastle = h.Result;

        return true;
    }

    /// <summary>
    /// Only releases an instance that exists but always clears both fields, so it can run when
    /// nothing is shown.
    /// </summary>
    private void ReleaseCurrentCastle()
    {
        if (currentCastle != null)
        {
            Addressables.ReleaseInstance(currentCastle);
        }
        currentCastle = null;
        currentHandle = null;
    }
}
