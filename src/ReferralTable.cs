/*
 * Shows referral progress as five step cards. Each card is coloured or grey from its completion
 * flag in the fetched profile, and the first unfinished step is treated as current.
 * UpdateReferralUIAsync fetches the profile and then either updates everything at once or first
 * dissolves the card of the step before the current one, updating once the effect ends. Both that
 * refresh and a manual card pick drive the TaskListManager singleton for the chosen step and start
 * the particle effect on that step's card.
 */
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Model;

public class ReferralTable : MonoBehaviour
{
    [Header("Main Card Images")]
    public SpriteRenderer basicStepImage;
    public SpriteRenderer agentStepImage;
    public SpriteRenderer freeStepImage;
    public SpriteRenderer cryptoStepImage;
    public SpriteRenderer nftStepImage;

    [Header("Basic Step Sprites")]
    public Sprite basicColored;
    public Sprite basicGray;

    [Header("Agent Step Sprites")]
    public Sprite agentColored;
    public Sprite agentGray;

    [Header("Free Step Sprites")]
    public Sprite freeColored;
    public Sprite freeGray;

    [Header("Crypto Step Sprites")]
    public Sprite cryptoColored;
    public Sprite cryptoGray;

    [Header("NFT Step Sprites")]
    public Sprite nftColored;
    public Sprite nftGray;

    [Header("Sound Effect")]
    [SerializeField] private AudioClip changeStep;

    [Header("UI Panels")]
    [SerializeField] private GameObject mainPanel;
    [SerializeField] private GameObject loaderPanel;

    /// <summary>
    /// The dissolve drives the _DissolveAmount float on changeReferralStep from 0 to 1 over one
    /// second. The material is shared, so it is reset to 0 after each run.
    /// </summary>
    private const float DissolveDuration = 1f;
    private const string DissolveProperty = "_DissolveAmount";
    private const float StartDissolve = 0f;
    private const float EndDissolve = 1f;

    public Material changeReferralStep;
    public Material spriteLit;

    /// <summary>
    /// The effect object whose particles are playing, kept so the next selection can stop them;
    /// null when nothing matched.
    /// </summary>
    private Transform _lastEffectTransform;
    /// <summary>
    /// Set once a profile with referral progress has loaded, so Start skips its own load when a
    /// refresh has already happened.
    /// </summary>
    private bool dataLoaded;

    private async void Start()
    {
        mainPanel.SetActive(false);
        if (!dataLoaded)
        {
            await UpdateReferralUIAsync(animated: false);
        }
    }

    /// <summary>
    /// Shows the loader while the profile is fetched. If the profile is null or referralProgress is
    /// false, an error is logged and the method returns with the loader still showing and the main
    /// panel hidden. Otherwise the panels swap and GetCurrentRank picks the step.
    /// </summary>
    public async Task UpdateReferralUIAsync(bool animated)
    {
        if (loaderPanel)
        {
            loaderPanel.SetActive(true);
        }

        if (mainPanel)
        {
            mainPanel.SetActive(false);
        }

        var profile = await ProfileService.GetProfileAsync();
        if (profile == null)
        {
            Debug.LogError("Profile is null.");
            return;
        }

        if (!profile.referralProgress)
        {
            Debug.LogError("Profile has no referral.");
            return;
        }

        dataLoaded = true;
        if (loaderPanel)
        {
            loaderPanel.SetActive(false);
        }

        if (mainPanel)
        {
            mainPanel.SetActive(true);
        }

        var nextStep = GetCurrentRank(profile);

        // Animated mode dissolves the card before the new current step, which is the one just
        // completed; for Basic it is the Basic card itself. The rest of the refresh waits in the
        // coroutine.
        if (animated)
        {
            var previousStep = GetPreviousStep(nextStep);
            var targetImage = GetImageForStep(previousStep);
            targetImage.material = changeReferralStep;
            StartCoroutine(DissolveAndDeactivate(targetImage, nextStep, profile));
        }
        else
        {
            TaskListManager.Instance.UpdateTaskListForStep(nextStep);
            TaskListManager.Instance.UpdateLogoForStepAnimated(nextStep);
            TaskListManager.Instance.UpdateHighlightForStep(nextStep);
            StartAnimationOnCard(nextStep);
            // A card is coloured when its own profile flag is set and grey otherwise, whichever
            // step is current.
            basicStepImage.sprite = profile.trainingCompleted ? basicColored : basicGray;
            agentStepImage.sprite = profile.aiMatchesCompleted ? agentColored : agentGray;
            freeStepImage.sprite = profile.freeMatchesCompleted ? freeColored : freeGray;
            cryptoStepImage.sprite = profile.cryptoMatchesCompleted ? cryptoColored : cryptoGray;
            nftStepImage.sprite = profile.rareNftReceived ? nftColored : nftGray;
        }
    }

    /// <summary>
    /// Elapsed time grows by Time.deltaTime each frame. At 60 fps that is about 0.0167 per frame,
    /// so the value reaches 1 after roughly 60 frames, and Mathf.Lerp clamps any overshoot to 1.
    /// </summary>
    private IEnumerator DissolveAndDeactivate(SpriteRenderer targetImage, StepType newStep, ProfileResponse profile)
    {
        float elapsedTime = 0f;
        SoundManager.Instance.SetFXSound(changeStep);
        while (elapsedTime < DissolveDuration)
        {
            elapsedTime += Time.deltaTime;
            float normalizedTime = elapsedTime / DissolveDuration;
            float dissolveValue = Mathf.Lerp(StartDissolve, EndDissolve, normalizedTime);
            changeReferralStep.SetFloat(DissolveProperty, dissolveValue);

            yield return null;
        }

        // Resetting the float before restoring spriteLit leaves the shared material ready for the
        // next transition.
        changeReferralStep.SetFloat(DissolveProperty, StartDissolve);
        targetImage.material = spriteLit;
        TaskListManager.Instance.UpdateTaskListForStep(newStep);
        TaskListManager.Instance.UpdateLogoForStepAnimated(newStep);
        TaskListManager.Instance.UpdateHighlightForStep(newStep);
        StartAnimationOnCard(newStep);
        basicStepImage.sprite = profile.trainingCompleted ? basicColored : basicGray;
        agentStepImage.sprite = profile.aiMatchesCompleted ? agentColored : agentGray;
        freeStepImage.sprite = profile.freeMatchesCompleted ? freeColored : freeGray;
        cryptoStepImage.sprite = profile.cryptoMatchesCompleted ? cryptoColored : cryptoGray;
        nftStepImage.sprite = profile.rareNftReceived ? nftColored : nftGray;
    }

    /// <summary>
    /// Returns the first step whose flag is still false, in the order training, AI, free, crypto,
    /// and Nft when all four are set. For example, training done with AI matches not done gives
    /// Agent; rareNftReceived never affects the result.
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
    /// Basic maps to itself; any other step goes one enum value back, so the result relies on
    /// StepType values being declared in step order.
    /// </summary>
    private StepType GetPreviousStep(StepType currentStep)
    {
        if (currentStep == StepType.Basic)
            return StepType.Basic;

        return currentStep - 1;
    }

    /// <summary>
    /// Unlisted values fall back to the Basic card.
    /// </summary>
    private SpriteRenderer GetImageForStep(StepType step)
    {
        switch (step)
        {
            case StepType.Basic:
                return basicStepImage;
            case StepType.Agent:
                return agentStepImage;
            case StepType.Free:
                return freeStepImage;
            case StepType.Crypto:
                return cryptoStepImage;
            case StepType.Nft:
                return nftStepImage;
            default:
                return basicStepImage;
        }
    }
    
    /// <summary>
    /// Handles a manual card pick. The int is cast without a range check; a value with no enum name
    /// formats as a number, so no effect child matches. Card sprites are left unchanged.
    /// </summary>
    public void OnStepSelected(int stepIndex)
    {
        var stepTypeEnum = (StepType)stepIndex; 
        StartAnimationOnCard(stepTypeEnum);
        TaskListManager.Instance.UpdateTaskListForStep(stepTypeEnum);
        TaskListManager.Instance.UpdateLogoForStepAnimated(stepTypeEnum);
        TaskListManager.Instance.UpdateHighlightForStep(stepTypeEnum);
    }
    
    /// <summary>
    /// Searches all children, inactive ones included, for one named VFXHoverEffectCard plus the
    /// step name, such as VFXHoverEffectCardCrypto. The previous effect is stopped only when it
    /// differs, so picking the same card again just replays it.
    /// </summary>
    private void StartAnimationOnCard(StepType selectedStep)
    {
        var selectedTransform = GetComponentsInChildren<Transform>(true)
                                      .FirstOrDefault(t => t.name == $"VFXHoverEffectCard{selectedStep}");
        if (_lastEffectTransform != null && _lastEffectTransform != selectedTransform)
        {
            var particleSystems = _lastEffectTransform.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in particleSystems)
            {
                ps.Stop();
            }
        }
        if (selectedTransform != null)
        {
            var particleSystems = selectedTransform.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in particleSystems)
            {
                ps.Play();
            }
        }
        _lastEffectTransform = selectedTransform;
    }
}
