/*
 * Shows one notification at a time. The static ShowNotification forwards to the first instance,
 * which persists across scene loads, and later instances destroy themselves. Each call replaces
 * any visible panel, writes the message and counts the lifetime down in whole seconds on the
 * panel's timer text before destroying the panel.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class NotificationManager : MonoBehaviour
{
    private static NotificationManager _instance;
    private Transform globalParent;

    [SerializeField] private GameObject notificationPrefab;
    [SerializeField] private float notificationLifetime = 3.0f;

    private GameObject currentPanel;

    private void Awake() {
        if (!_instance) {
            _instance = this;
            // The parent is looked up once, by name, when the surviving instance wakes.
            globalParent = GameObject.Find("MenuManager").transform;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this) {
            Destroy(gameObject);
        }
    }

    public static void ShowNotification(string message) {
        if (!_instance) {
            Debug.LogError("NotificationManager instance is null");
            return;
        }

        _instance.CreateNotification(message);
    }

    private void CreateNotification(string message) {
        if (!notificationPrefab) {
            Debug.LogError("Notification prefab is not assigned.");
            return;
        }

        if (currentPanel) {
            // Stopping the previous countdown is required: RunTimer destroys whatever currentPanel
            // holds, so left running it would remove the new panel early.
            StopAllCoroutines();
            Destroy(currentPanel);
        }

        currentPanel = Instantiate(notificationPrefab, globalParent.position, Quaternion.identity, globalParent);

        var messageText = currentPanel.transform.Find("DialogAlert/Description/Text_Description").GetComponent<TextMeshProUGUI>();
        if (messageText) {
            messageText.text = message;
        }

        var timerText = currentPanel.transform.Find("DialogAlert/Timer/Timer_Text").GetComponent<TextMeshProUGUI>();
        if (timerText) {
            StartCoroutine(RunTimer(timerText, notificationLifetime));
        }
        else
        {
            // Without a timer text the panel still goes away, after the same lifetime.
            Destroy(currentPanel, notificationLifetime);
        }
    }

    private IEnumerator RunTimer(TextMeshProUGUI timerText, float duration)
    {
        // Rounding up means a lifetime of 2.5 shows 3, 2, 1, and the panel is destroyed about 3 s
        // after it appears.
        int seconds = Mathf.CeilToInt(duration);
        while (seconds > 0)
        {
            timerText.text = seconds.ToString();
            yield return new WaitForSeconds(1f);
            seconds--;
        }

        if (currentPanel) Destroy(currentPanel);
    }
}
