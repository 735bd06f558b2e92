/*
 * Keeps an integer input field within [minValue, maxValue] as the user types, rewriting the text
 * whenever it parses outside the range or fails to parse.
 */
using TMPro;
using UnityEngine;

public class NumericInputRangeValidator : MonoBehaviour
{
    [SerializeField] private TMP_InputField inputField;
    [SerializeField] private int minValue = 0;
    [SerializeField] private int maxValue = 250000;

    private void Start()
    {
        // Falls back to a TMP_InputField on the same object when none is assigned.
        if (inputField == null)
        {
            inputField = GetComponent<TMP_InputField>();
        }

        inputField.onValueChanged.AddListener(ValidateInput);
    }

    private void ValidateInput(string input)
    {
        if (int.TryParse(input, out var value))
        {
            if (value < minValue)
            {
                inputField.text = minValue.ToString();
            }
            else if (value > maxValue)
            {
                inputField.text = maxValue.ToString();
            }
        }
        else
        {
            // Empty or non-numeric text, including a lone "-", is replaced with minValue, so the
            // field can never stay blank.
            inputField.text = minValue.ToString();
        }
    }

    private void OnDestroy()
    {
        inputField.onValueChanged.RemoveListener(ValidateInput);
    }
}
