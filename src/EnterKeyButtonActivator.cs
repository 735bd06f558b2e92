using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Pressing Enter clicks the target button, but only while the button is assigned and interactable,
/// the same as a pointer click.
/// </summary>
public class EnterKeyButtonActivator : MonoBehaviour
{
    [SerializeField] private Button targetButton;
    private InputAction _enterKeyAction;

    private void OnEnable()
    {
        // A new action is created on every enable (the last one disposed), and it binds only the main Enter key.
        _enterKeyAction?.Dispose();
        _enterKeyAction = new InputAction("EnterKey", binding: "<Keyboard>/enter");
        _enterKeyAction.performed += OnEnterKey;
        _enterKeyAction.Enable();
    }

    private void OnDisable()
    {
        _enterKeyAction.Disable();
    }

    private void OnDestroy()
    {
        _enterKeyAction.Dispose();
    }

    private void OnEnterKey(InputAction.CallbackContext ctx)
    {
        ActivateButton();
    }

    private void ActivateButton()
    {
        if (targetButton == null || !targetButton.interactable)
        {
            return;
        }

        targetButton.onClick.Invoke();
    }
}
