/*
 * Controls the create-match button panel as a single shared instance, with separate disabled and
 * searching states. CheckCreateOrCancelFreeMatch handles a click. It does nothing while disabled
 * and cancels while searching. Otherwise it opens a dialog or sends a player command, depending on
 * the mode. Only StartFindOrCreateFreeMatch enters the searching state, so the next click becomes
 * a cancel.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreateMatchLogic : MonoBehaviour
{
    [SerializeField]Button createGameButton;

    public GameObject normalMode;
    public GameObject disabledMode;
    public GameObject searchingObject;
    public GameObject searchingNotificationObject;

    /// <summary>
    /// Set only by StartFindOrCreateFreeMatch, and cleared by a cancel or a session clear.
    /// </summary>
    private bool searching = false;
    /// <summary>
    /// While true, every click, cancel and start request returns early.
    /// </summary>
    private bool disable = false;

    public static CreateMatchLogic Instance { get; private set; }

    /// <summary>
    /// The first instance claims the static slot, and any later duplicate destroys its whole
    /// GameObject.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // The owner check keeps a destroyed duplicate from clearing the live instance.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SetupEnable()
    {
        disable = false;
        disabledMode.SetActive(false);
        normalMode.SetActive(true);
    }

    public void SetupDisable()
    {
        disable = true;
        disabledMode.SetActive(true);
        normalMode.SetActive(false);
        searchingNotificationObject.SetActive(false);
    }

    /// <summary>
    /// Unlike SetupDisable, this also drops the searching state and hides the searching object.
    /// </summary>
    public void ClearSessionForCurrentUser()
    {
        disable = true;
        searching = false;
        disabledMode.SetActive(true);
        normalMode.SetActive(false);
        searchingObject.SetActive(false);
        searchingNotificationObject.SetActive(false);
    }

    public void CheckCreateOrCancelFreeMatch(Mode mode)
    {
        if (disable)
            return;

        if (searching)
        {
            CancelFindOrCreateFreeMatch();
            return;
        }

        switch (mode)
        {
            case Mode.Crypto:
                DialogManager.Instance.ShowCreateGamePanel();
                break;

            case Mode.Free:
                Player.LocalPlayer.CmdFindOrCreateFreeMatch();
                break;

            case Mode.Agent:
                // Nothing in this class makes the button interactable again.
                createGameButton.interactable = false;
                Player.LocalPlayer.CmdCreateAgentMatch();
                break;

            default:
                // Any mode other than the three handled ones throws.
                throw new System.ArgumentOutOfRangeException(nameof(mode), mode, null);
        }
    }

    private void CancelFindOrCreateFreeMatch()
    {
        if (disable)
            return;

        Player.LocalPlayer.CmdCancelFreeMatch();
        searching = false;
        normalMode.SetActive(true);
        searchingObject.SetActive(false);
        searchingNotificationObject.SetActive(false);
    }

    public void StartFindOrCreateFreeMatch()
    {
        if (disable)
            return;

        searching = true;
        normalMode.SetActive(false);
        searchingObject.SetActive(true);
        searchingNotificationObject.SetActive(true);
    }
}
