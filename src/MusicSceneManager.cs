/*
 * Swaps background music on scene loads through one persistent instance listening to
 * SceneManager.sceneLoaded. For each scene other than LoadingMatch, it releases the previous
 * scene's clips, finds the scene's entry in sceneMusicSet, loads its addressable clips and hands
 * the loaded ones to SoundManager. Load handles stay in _loadedHandles until the next scene change
 * or the owning instance's destruction releases them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

public class MusicSceneManager : MonoBehaviour
{
    public static MusicSceneManager Instance { get; private set; }

    #region Unity Methods

    private void Awake()
    {
        // A duplicate copy destroys itself before subscribing, so the handler is registered only
        // once.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            ReleaseAll();
        }
    }
    #endregion

    #region Private Methods

    [SerializeField] private SceneMusicSet sceneMusicSet;
    private readonly List<AsyncOperationHandle<AudioClip>> _loadedHandles = new();

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "LoadingMatch")
        {
            return;
        }
        _ = PlaySceneMusic(scene.name);
    }

    private async Task PlaySceneMusic(string sceneName)
    {
        ReleaseAll();

        // Scene names must match exactly; a missing entry, or one with no clips, stops the current
        // music.
        var entry = sceneMusicSet.entries.Find(e => e.sceneName == sceneName);
        if (entry == null || entry.clips.Count == 0)
        {
            Debug.Log($"[MusicSceneManager] No music for scene {sceneName}");
            SoundManager.Instance?.StopMusic();
            return;
        }

        var clips = new List<AudioClip>();

        foreach (var clipRef in entry.clips)
        {
            if (clipRef == null || !clipRef.RuntimeKeyIsValid())
            {
                continue;
            }

            var handle = clipRef.LoadAssetAsync<AudioClip>();
            _loadedHandles.Add(handle);
            // The handle is recorded before awaiting so ReleaseAll frees it even if the load
            // fails; awaiting inside the loop loads clips one at a time and keeps their list
            // order.
            await handle.Task;

            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
            {
                clips.Add(handle.Result);
            }
        }

        // If every clip fails or is skipped, the music playing now is left untouched.
        if (clips.Count > 0 && SoundManager.Instance != null)
        {
            SoundManager.Instance.StopMusic();
            SoundManager.Instance.SetAudioClips(clips);
        }
    }

    private void ReleaseAll()
    {
        foreach (var handle in _loadedHandles)
        {
            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }
        }
        _loadedHandles.Clear();
    }
    #endregion
}
