using TMPro;
using UnityEngine;

/// <summary>
/// Sits beside a TMP text and shows the localized value of its key. Static labels carry the key
/// in the inspector; code sets it with SetLocalizationKey. It refreshes on a language change and
/// when it is enabled again (LocalizationManager skips inactive components).
/// </summary>
public class CustomLocalizedText : MonoBehaviour, ILocalizable
{
    [SerializeField] private string localizationKey;

    private TMP_Text _text;

    private void Awake()
    {
        LocalizationManager.Instance.RegisterLocalizedComponent(this);
    }

    private void OnEnable()
    {
        UpdateText();
    }

    private void OnDestroy()
    {
        if (LocalizationManager.Instance != null) LocalizationManager.Instance.UnregisterLocalizedComponent(this);
    }

    public void SetLocalizationKey(string key)
    {
        localizationKey = key;
        UpdateText();
    }

    public void UpdateText()
    {
        if (string.IsNullOrEmpty(localizationKey))
        {
            return;
        }

        if (_text == null)
        {
            _text = GetComponent<TMP_Text>();
        }

        if (_text != null)
        {
            _text.text = LocalizationManager.Instance.GetLocalizedValue(localizationKey);
        }
    }
}
