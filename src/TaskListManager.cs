/*
 * Builds the task list for one referral step from inspector task groups, marks each task done or
 * pending from the cached profile, and sets the step logo and highlight. UpdateTaskListForStep
 * stops earlier coroutines and clears the rows. It then starts a coroutine that creates every row
 * hidden, waits 0.2 seconds and fades the rows in. A row's next button, shown only on the player's
 * current step, asks the server to complete that step, refetches the profile and has ReferralTable
 * refresh with its dissolve effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;

public class TaskListManager : MonoBehaviour
{
    /// <summary>
    /// The first Awake claims the singleton, and any later instance destroys its own GameObject.
    /// </summary>
    public static TaskListManager Instance { get; private set; }

    public StepHighlight[] stepHighlights;
    public Transform taskListContainer;
    public GameObject taskPrefab;
    public StepTaskGroup[] stepTaskGroups;
    private readonly List<GameObject> _spawnedTasks = new List<GameObject>();
    /// <summary>
    /// Handles of the spawn and fade coroutines, stopped together before each rebuild so an older
    /// spawn cannot add rows to the new list.
    /// </summary>
    private readonly List<Coroutine> _activeCoroutines = new List<Coroutine>();

    [Header("Task Status Sprites")]
    public Sprite statusCompleted;
    public Sprite statusNotComplete;

    [Header("Step Logo Sprites")]
    public SpriteRenderer stepLogo;
    public Sprite basicLogo;
    public Sprite agentLogo;
    public Sprite freeLogo;
    public Sprite cryptoLogo;
    public Sprite nftLogo;

    [Header("Loading Panel")]
    public GameObject loadingPanel;

    private void Awake()
    {
        // The logo stays empty until a step is chosen; OnDisable clears it and the rows again, so
        // the panel reopens blank.
        stepLogo.sprite = null;
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void OnDisable()
    {
        stepLogo.sprite = null;
        foreach (Transform child in taskListContainer)
        {
            Destroy(child.gameObject);
        }
    }

    public void UpdateTaskListForStep(StepType stepType)
    {
        if (taskListContainer == null)
        {
            Debug.LogError("TaskListContainer is not assigned!");
            return;
        }

        // Destroyed rows vanish at the end of the frame, while _spawnedTasks is cleared at once so
        // the new spawn tracks only its own rows.
        StopAllActiveCoroutines();

        foreach (Transform child in taskListContainer)
        {
            Destroy(child.gameObject);
        }

        _spawnedTasks.Clear();

        // Array.Find takes the first matching group, so later duplicates are ignored. With no
        // group or no tasks, a warning is logged and the list stays empty.
        var group = Array.Find(stepTaskGroups, g => g.stepType == stepType);
        if (group == null || group.tasks == null || group.tasks.Length == 0)
        {
            Debug.LogWarning("No task group found or empty for step: " + stepType);
            return;
        }

        _activeCoroutines.Add(StartCoroutine(SpawnTasksWithDelay(group.tasks, stepType)));
    }

    /// <summary>
    /// Reads the cached profile once for all rows. Every row is created inactive in one frame, so
    /// after the 0.2 second wait the whole list appears together.
    /// </summary>
    private IEnumerator SpawnTasksWithDelay(TaskItem[] tasks, StepType currentStep)
    {
        var profile = ProfileService.GetCachedProfile();
        foreach (var taskItem in tasks)
        {
            var taskItemObj = Instantiate(taskPrefab, taskListContainer);
            taskItemObj.SetActive(false);

            var textComponent = taskItemObj.GetComponentInChildren<TextMeshProUGUI>(true);
            var customLocalizedText = taskItemObj.GetComponentInChildren<CustomLocalizedText>(true);

            if (textComponent != null)
            {
                var progressStr = GetTaskProgressString(taskItem, profile);
                customLocalizedText.SetLocalizationKey(taskItem.taskText);
                textComponent.text = LocalizationManager.Instance.GetLocalizedValue(taskItem.taskText);
                var isCompleted = CheckTaskCompletion(taskItem, profile);
                // Finished tasks show their text and counter in grey, pending ones in white.
                textComponent.color = isCompleted ? new Color(0.5686275f, 0.5686275f, 0.5686275f) : Color.white;
                var progressText = taskItemObj.transform.Find("Counter").GetComponentInChildren<TextMeshProUGUI>(true);
                if (progressText != null && !string.IsNullOrEmpty(progressStr))
                {
                    progressText.text = progressStr;
                    progressText.color = isCompleted ? new Color(0.5686275f, 0.5686275f, 0.5686275f) : Color.white;
                }
            }

            // The button shows only on tasks flagged showNextButton while viewing the profile's
            // current step. With training and AI matches done the current step is Free, so
            // browsing Agent shows no button.
            var shouldShowButton = taskItem.showNextButton && currentStep == GetCurrentRank(profile);
            SetupButton(taskItemObj.transform.Find("NextButton"), shouldShowButton, OnNextButtonClicked);
            
            var statusIcon = taskItemObj.transform.Find("StatusIcon");
            if (statusIcon != null)
            {
                var statusSpriteRenderer = statusIcon.GetComponent<SpriteRenderer>();
                if (statusSpriteRenderer != null)
                {
                    var isCompleted = CheckTaskCompletion(taskItem, profile);
                    statusSpriteRenderer.sprite = isCompleted ? statusCompleted : statusNotComplete;
                }
            }

            _spawnedTasks.Add(taskItemObj);
        }

        yield return new WaitForSeconds(0.2f);

        // Rows can be destroyed during the wait, for example by OnDisable, so destroyed entries
        // are skipped.
        foreach (var taskItemObj in _spawnedTasks)
        {
            if (taskItemObj != null)
            {
                taskItemObj.SetActive(true);
                _activeCoroutines.Add(StartCoroutine(FadeIn(taskItemObj)));
            }
        }
    }

    /// <summary>
    /// Reuses or adds a CanvasGroup and raises its alpha from 0 to 1 over one second, stopping
    /// early if the row is destroyed.
    /// </summary>
    private IEnumerator FadeIn(GameObject obj)
    {
        var canvasGroup = obj.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = obj.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = 0f;
        const float duration = 1f;
        var elapsedTime = 0f;

        while (elapsedTime < duration)
        {
            if (obj == null) yield break;
            elapsedTime += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsedTime / duration);
            yield return null;
        }

        if (obj != null)
        {
            canvasGroup.alpha = 1f;
        }
    }

    private void StopAllActiveCoroutines()
    {
        foreach (var coroutine in _activeCoroutines)
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }
        }

        _activeCoroutines.Clear();
    }

    private void SetupButton(Transform buttonTransform, bool isVisible, System.Action onClick)
    {
        if (buttonTransform == null) return;

        var buttonObj = buttonTransform.gameObject;
        buttonObj.SetActive(isVisible);

        if (!isVisible) return;

        var buttonComponent = buttonObj.GetComponent<Button>();
        if (!buttonComponent) return;

        // Removing old listeners first means that setting up the same button twice leaves only one
        // handler.
        buttonComponent.onClick.RemoveAllListeners();
        buttonComponent.onClick.AddListener(() => { onClick.Invoke(); });
    }

    /// <summary>
    /// Turns the cached profile's current step into its server key and sends it to
    /// CompleteStepAsync. On a non-null response the profile is fetched again and ReferralTable
    /// refreshes with animation; on null only an error is logged. The loading panel is hidden on
    /// every path.
    /// </summary>
    private async void OnNextButtonClicked()
    {
        loadingPanel.SetActive(true);

        var profile = ProfileService.GetCachedProfile();
        if (profile == null)
        {
            Debug.LogError("Profile not loaded. Cannot update next step.");
            loadingPanel.SetActive(false);
            return;
        }

        var currentStep = GetCurrentRank(profile);
        var stepString = GetStepString(currentStep);

        if (string.IsNullOrEmpty(stepString))
        {
            Debug.LogError("Invalid step. Cannot proceed.");
            loadingPanel.SetActive(false);
            return;
        }

        var completeResponse = await ProfileService.CompleteStepAsync(stepString);
        if (completeResponse != null)
        {
            await ProfileService.GetProfileAsync();
            var referralUI = FindObjectOfType<ReferralTable>();
            if (referralUI != null)
            {
                referralUI.UpdateReferralUIAsync(animated: true);
            }
            else
            {
                Debug.LogError("ReferralTable instance not found in the scene.");
            }
        }
        else
        {
            Debug.LogError("Failed to complete the step on the server.");
        }

        loadingPanel.SetActive(false);
    }

    /// <summary>
    /// Same order as ReferralTable.GetCurrentRank: the first unset flag among training, AI, free
    /// and crypto, else Nft.
    /// </summary>
    private StepType GetCurrentRank(ProfileResponse profile)
    {
        if (!profile.trainingCompleted)
            return StepType.Basic;
        if (!profile.aiMatchesCompleted)
            return StepType.Agent;
        if (!profile.freeMatchesCompleted)
            return StepType.Free;
        if (!profile.cryptoMatchesCompleted)
            return StepType.Crypto;
        return StepType.Nft;
    }

    /// <summary>
    /// Server keys for each step. An unlisted value gives null, which OnNextButtonClicked treats as
    /// an error.
    /// </summary>
    private string GetStepString(StepType step)
    {
        switch (step)
        {
            case StepType.Basic:
                return "training";
            case StepType.Agent:
                return "aiMatches";
            case StepType.Free:
                return "freeMatches";
            case StepType.Crypto:
                return "cryptoMatches";
            case StepType.Nft:
                return "rareNft";
            default:
                return null;
        }
    }

    /// <summary>
    /// The language and tutorial tasks also count as done from local PlayerPrefs flags, before the
    /// server marks training complete. Agent and free tasks count wins only, while crypto counts
    /// every game: 2 wins, 1 loss and 1 draw make 4, which meets a required value of 4. Unknown
    /// types are never complete.
    /// </summary>
    private bool CheckTaskCompletion(TaskItem taskItem, ProfileResponse profile)
    {
        switch (taskItem.completionType)
        {
            case TaskCompletionType.ChangeLanguage:
                return profile.trainingCompleted || GetLocalChangeLanguageComplete();
            case TaskCompletionType.PlayTutorial:
                return profile.trainingCompleted || GetLocalTrainingComplete();
            case TaskCompletionType.BasicStatus:
                return profile.trainingCompleted;
            case TaskCompletionType.PlayAgentGames:
                return profile.agentGamesWin >= taskItem.requiredValue;
            case TaskCompletionType.AgentGamesStatus:
                return profile.aiMatchesCompleted;
            case TaskCompletionType.PlayFreeGames:
                return profile.freeGamesWin >= taskItem.requiredValue;
            case TaskCompletionType.FreeGamesStatus:
                return profile.freeMatchesCompleted;
            case TaskCompletionType.PlayCryptoGames:
                return (profile.cryptoGamesWin + profile.cryptoGamesLose + profile.cryptoGamesDraw) >= taskItem.requiredValue;
            case TaskCompletionType.CryptoGamesStatus:
                return profile.cryptoMatchesCompleted;
            case TaskCompletionType.NftReceivedStatus:
                return profile.rareNftReceived;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only counting tasks with a positive requiredValue get a counter, and the shown value is
    /// capped: 7 free wins against 5 required prints (5/5). Any other case returns null, which
    /// leaves the prefab's counter text untouched.
    /// </summary>
    private string GetTaskProgressString(TaskItem taskItem, ProfileResponse profile)
    {
        var requiredValue = taskItem.requiredValue;
        if (requiredValue <= 0)
        {
            return null;
        }

        int currentValue;
        switch (taskItem.completionType)
        {
            case TaskCompletionType.PlayAgentGames:
                currentValue = profile.agentGamesWin;
                break;
            case TaskCompletionType.PlayFreeGames:
                currentValue = profile.freeGamesWin;
                break;
            case TaskCompletionType.PlayCryptoGames:
                currentValue = profile.cryptoGamesWin + profile.cryptoGamesLose + profile.cryptoGamesDraw;
                break;
            default:
                return null;
        }

        currentValue = Mathf.Min(currentValue, requiredValue);
        return $"({currentValue}/{requiredValue})";
    }

    /// <summary>
    /// Unlisted steps fall back to the Basic logo. The sprite swaps at once, then its alpha is set
    /// to 0 and tweened back to 1 over one second, keeping its RGB.
    /// </summary>
    public void UpdateLogoForStepAnimated(StepType step)
    {
        Sprite logoSprite;
        switch (step)
        {
            case StepType.Basic:
                logoSprite = basicLogo;
                break;
            case StepType.Agent:
                logoSprite = agentLogo;
                break;
            case StepType.Free:
                logoSprite = freeLogo;
                break;
            case StepType.Crypto:
                logoSprite = cryptoLogo;
                break;
            case StepType.Nft:
                logoSprite = nftLogo;
                break;
            default:
                logoSprite = basicLogo;
                break;
        }

        stepLogo.sprite = logoSprite;

        var initialColor = stepLogo.color;
        stepLogo.color = new Color(initialColor.r, initialColor.g, initialColor.b, 0f);
        DOTween.To(() => stepLogo.color.a, x =>
        {
            var color = stepLogo.color;
            color.a = x;
            stepLogo.color = color;
        }, 1f, 1f);
    }

    /// <summary>
    /// Stored as ints where 1 means done; a missing key reads as 0.
    /// </summary>
    private bool GetLocalTrainingComplete() => PlayerPrefs.GetInt("localTrainingCompleted", 0) == 1;
    private bool GetLocalChangeLanguageComplete() => PlayerPrefs.GetInt("localChangeLanguageCompleted", 0) == 1;

    /// <summary>
    /// Turns on every highlight entry tagged with the given step and turns off all others, so
    /// several entries can light up for one step.
    /// </summary>
    public void UpdateHighlightForStep(StepType currentStep)
    {
        foreach (var stepHighlight in stepHighlights)
        {
            var shouldHighlight = stepHighlight.stepType == currentStep;
            stepHighlight.highlightObject.SetActive(shouldHighlight);
        }
    }
}
