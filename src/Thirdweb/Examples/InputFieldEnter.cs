/*
 * Makes submitting the attached TMP input field, for example by pressing Enter, run the same
 * listeners as clicking SubmitButton; the submitted text itself is ignored.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thirdweb.Examples
{
    [RequireComponent(typeof(TMP_InputField))]
    public class InputFieldEnter : MonoBehaviour
    {
        public Button SubmitButton;
        TMP_InputField _inputField;

        void Awake()
        {
            _inputField = GetComponent<TMP_InputField>();
            _inputField.onSubmit.AddListener(s => { SubmitButton.onClick.Invoke(); });
        }
    }
}
