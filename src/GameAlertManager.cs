/*
 * Shows one on-screen alert at a time: ShowAlert cancels any alert in progress, then a coroutine
 * sets the text, pops the panel in with a scale tween and an error sound, waits three seconds and
 * scales it out before hiding it.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using DG.Tweening;

public class GameAlertManager : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI alertText;
    [SerializeField] private GameObject alertPanel;

    private Coroutine alertCoroutine;

    public static GameAlertManager Instance { get; private set; }

    /// <summary>
    /// Keeps the first instance as the shared Instance and destroys later copies; the panel is
    /// hidden in either case.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
        
        alertPanel.SetActive(false);
    }

    public void ShowAlert(string message)
    {
        if (alertText == null || alertPanel == null ) return;

        if (alertCoroutine != null)
            StopCoroutine(alertCoroutine);
        // a hide tween still running would deactivate the panel of the new alert on completing
        alertPanel.transform.DOKill();
            
        alertCoroutine = StartCoroutine(ShowAlertCoroutine(message));
    }

    private IEnumerator ShowAlertCoroutine(string message)
    {
        alertText.text = message;
        
        alertPanel.SetActive(true);
        alertPanel.transform.localScale = Vector3.zero;
        
        PlayGameSound.Instance?.GameEffect(SoundType.ErrorAction);
        
        alertPanel.transform.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack);

        // A new ShowAlert during this wait stops the coroutine, so the old hide tween never
        // starts.
        yield return new WaitForSeconds(3f);
        
        alertPanel.transform.DOScale(Vector3.zero, 0.2f).SetEase(Ease.InBack).OnComplete(() =>
        {
            alertPanel.SetActive(false);
        });
    }
}
