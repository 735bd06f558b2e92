/*
 * Shows a download fraction as an image fill clamped to 0..1 and as a rounded percentage label,
 * e.g. 0.456 fills 45.6% and reads 46%.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ProgressBarUI : MonoBehaviour
{
    [SerializeField] private Image fillImage;
    [SerializeField] private TMP_Text progressText;

    public void SetProgress(float value)
    {
        fillImage.fillAmount = Mathf.Clamp01(value);
        int percent = Mathf.RoundToInt(value * 100f);
        progressText.text = $"Downloading... {percent}%";
    }

    public void SetVisible(bool visible)
    {
        gameObject.SetActive(visible);
    }
}
