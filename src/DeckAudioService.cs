using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// Загружает AudioClip из DeckAsset через Addressables.
/// Положи на сцену/префаб (в DontDestroyOnLoad).
/// </summary>
public sealed class DeckAudioService : MonoBehaviour
{
    public static DeckAudioService Instance { get; private set; }

    private readonly Dictionary<string, AsyncOperationHandle<AudioClip>> _cache = new();
    private void Awake()
    {
        if (Instance == null) { Instance = this; DontDestroyOnLoad(gameObject); }
        else { Destroy(gameObject); }          // дубликат‑service мы уничтожим
    }
    /// <summary>Вернёт AudioClip или null, если ссылка пустая/ошибка.</summary>
    public async Task<AudioClip> GetClipAsync(string cardId)
    {
        if (!DeckService.IsReady() || string.IsNullOrEmpty(cardId))
            return null;

        var cardSprite = DeckService.Deck.cards.FirstOrDefault(c => c.card != null && c.card.id == cardId);
        var assetRef = cardSprite?.spawnSoundRef;
        if (assetRef == null || !assetRef.RuntimeKeyIsValid())
            return null;                                                // звука нет

        // 3. если уже в кеше – отдаём
        if (_cache.TryGetValue(cardId, out var handle) && handle.IsValid())
        {
            if (!handle.IsDone) await handle.Task;
            return handle.Status == AsyncOperationStatus.Succeeded
                   ? handle.Result : null;
        }

        // 4. иначе грузим
        handle = assetRef.OperationHandle.IsValid()
                 ? assetRef.OperationHandle.Convert<AudioClip>()        // если уже грузился
                 : assetRef.LoadAssetAsync<AudioClip>();                // первая загрузка

        _cache[cardId] = handle;

        if (!handle.IsDone) await handle.Task;
        return handle.Status == AsyncOperationStatus.Succeeded
               ? handle.Result : null;
    }

    /// <summary>
    /// Загружает все аудиоклипы, найденные в Deck (uses spawnSoundRef), параллельно.
    /// </summary>
    public async Task PreloadDeckSfxAsync()
    {
        if (!DeckService.IsReady())
            return;

        var ops = new List<Task>();

        foreach (var cs in DeckService.Deck.cards)
        {
            string id = cs.card?.id;
            var audioRef = cs.spawnSoundRef;

            if (string.IsNullOrEmpty(id) || audioRef == null || !audioRef.RuntimeKeyIsValid())
                continue;

            // уже в кеше → пропускаем
            if (!_cache.TryGetValue(id, out var h) || !h.IsValid())
            {
                h = audioRef.OperationHandle.IsValid()
                      ? audioRef.OperationHandle.Convert<AudioClip>()   // alredy loading
                      : audioRef.LoadAssetAsync<AudioClip>();            // first time
                _cache[id] = h;
            }

            if (!h.IsDone)
                ops.Add(h.Task);
        }

        if (ops.Count > 0)
            await Task.WhenAll(ops);   // параллельная загрузка всех звуков
    }
}
