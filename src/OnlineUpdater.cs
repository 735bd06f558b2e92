/*
 * Displays an online count through a single instance kept across scene loads; callers reach it via
 * Instance, and UpdateOnlineCount reveals the icon and counter text.
 */
using UnityEngine;
using TMPro;

public class OnlineUpdater : MonoBehaviour
{
    public static OnlineUpdater Instance { get; private set; }

    [SerializeField] private GameObject icon;
    [SerializeField] private TextMeshProUGUI counter;

    private void Awake()
    {
        // A later copy destroys itself, so the first instance stays.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        // Only the owning instance clears Instance, so a destroyed duplicate leaves the live one
        // set.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void UpdateOnlineCount(int online)
    {
        if (!isActiveAndEnabled) return;
        if (icon == null || counter == null)
        {
            Debug.LogWarning("[OnlineUpdater] UI elements are missing!");
            return;
        }

        try
        {
            icon.SetActive(true);
            counter.gameObject.SetActive(true);
            counter.text = online.ToString();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[OnlineUpdater] Error updating online count: {e.Message}");
        }
    }
}
